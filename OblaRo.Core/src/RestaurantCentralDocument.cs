namespace OblaRo.Core;

/// <summary>The restaurant floor configuration published centrally for a store.</summary>
public sealed record RestaurantCentralDocument(
    int Format, string OrganizationId, string StoreId, string Revision, int TaxMask,
    RestaurantCentralArea[] Areas, RestaurantCentralTable[] Tables, RestaurantCentralLayout Layout);

/// <summary>A station's own floor configuration reported as the starting point for central editing.</summary>
public sealed record RestaurantCentralBaseline(
    int Format, int Station, string LocalRevision, int TaxMask,
    RestaurantCentralArea[] Areas, RestaurantCentralTable[] Tables, RestaurantCentralLayout Layout);

/// <summary>Floor geometry per active area id.</summary>
public sealed record RestaurantCentralLayout(IReadOnlyDictionary<string, RestaurantCentralAreaGeometry> Areas);

/// <summary>One floor, 1000 units wide and Height tall.</summary>
public sealed record RestaurantCentralAreaGeometry(double Height, RestaurantCentralTableGeometry[] Tables, RestaurantCentralObject[] Objects);

public sealed record RestaurantCentralTableGeometry(string Id, double X, double Y, bool Round, bool Rectangle, double Scale, RestaurantCentralChair[] Chairs);

/// <summary>A chair placed relative to its table's centre.</summary>
public sealed record RestaurantCentralChair(double X, double Y, int Angle, double Scale);

/// <summary>A decorative floor object (rectangle, square, circle, capsule or wall).</summary>
public sealed record RestaurantCentralObject(string Id, string Shape, string Label, double X, double Y, double Width, double Height, int Angle, double Scale);
