/*
 * Immutable value record pairing a thumbnail's path and preview string with widths.
 */
using Microsoft.Maui.Controls;

namespace OblaRo.App;

/// <summary>
/// Omitted small path and widths default to empty and zero; equality compares all five fields.
/// </summary>
internal sealed record CompactProductThumbnail(string Path, string Preview, string SmallPath = "", int Width = 0, int SmallWidth = 0);
