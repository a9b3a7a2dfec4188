/*
 * Groups five color strings for one button: three shades, edge and foreground.
 */
namespace OblaRo.App;

internal sealed record PosButtonColors(
    string Light,
    string Middle,
    string Dark,
    string Edge,
    string Foreground);
