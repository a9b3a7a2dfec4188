/*
 * Names an image folder and its list of image entries.
 */
namespace OblaRo.Core;

public sealed record CatalogItemImageLibrary(
    string ImagePath, IReadOnlyList<string> Images);
