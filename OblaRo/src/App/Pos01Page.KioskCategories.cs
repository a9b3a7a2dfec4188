/*
 * Replaces each kiosk category's image with the catalog's configured image resolved through
 * KioskImage, or with an empty string when none is configured. Catalogs without category images
 * leave the list untouched.
 */
using OblaRo.Core;
namespace OblaRo.App;
public sealed partial class Pos01Page : ModalHostPage
{
    async Task LoadKioskCategoriesAsync(CancellationToken ct)
    {
        if (catalog is not IPosKioskCategoryImages categoryImages)
        {
            return;
        }

        var resolved = new List<KioskCategory>(kioskCategories.Count);

        foreach (var category in kioskCategories)
        {
            string image;

            var configured = await categoryImages.KioskCategoryImageAsync(posInstallation, category.Id, ct);
            image = string.IsNullOrWhiteSpace(configured)
                ? ""
                : await KioskImage(configured, ct, false);

            resolved.Add(category with { Image = image });
        }

        // Assigned only after every category resolves.
        kioskCategories = resolved;
    }
}
