/*
 * Immutable records for a saved floor layout, where a document maps area keys to an area height,
 * its tables with their chairs, and extra floor objects.
 */
namespace OblaRo.Wpf;

internal sealed record RestaurantChairPosition(double X, double Y, int Angle)
{
    /// <summary>
    /// Scale is 1 unless an initializer sets it, whereas a floor object's Scale must be passed.
    /// </summary>
    public double Scale { get; init; } = 1d;
}

internal sealed record RestaurantTablePosition(
    string Id,
    double X,
    double Y,
    bool Round,
    RestaurantChairPosition[] Chairs)
{
    public double Scale { get; init; } = 1d;
    public bool Rectangle { get; init; }
}

internal sealed record RestaurantFloorObject(
    string Id,
    string Shape,
    string Label,
    double X,
    double Y,
    double Width,
    double Height,
    int Angle,
    double Scale);

internal sealed record RestaurantAreaLayout(double Height, RestaurantTablePosition[] Tables)
{
    /// <summary>
    /// If no initializer sets it, this is an empty array rather than null.
    /// </summary>
    public RestaurantFloorObject[] Objects { get; init; } = [];
}

internal sealed record RestaurantLayoutDocument(
    int Format,
    string Revision,
    Dictionary<string, RestaurantAreaLayout> Areas);
