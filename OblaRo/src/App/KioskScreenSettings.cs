/*
 * Holds one station's screensaver choices, serialized as its stored settings.
 */
namespace OblaRo.App;

internal sealed record KioskScreenSettings(
    bool Enabled = true, string Image = "", int Width = 0, int Height = 0, int IdleMinutes = 1);
