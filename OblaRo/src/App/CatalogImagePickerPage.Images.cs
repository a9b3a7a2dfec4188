using System.IO;
using OblaRo.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
#if WINDOWS
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Clipboard = Windows.ApplicationModel.DataTransfer.Clipboard;
#endif

namespace OblaRo.App;

internal sealed partial class CatalogItemImagePickerPage
{
    /// <summary>
    /// Case-insensitive substring filter over the library names. With no library, it returns an
    /// empty array.
    /// </summary>
    private string[] Matches()
    {
        return library?.Images
            .Where(name => name.Contains(search.Text?.Trim() ?? "", StringComparison.OrdinalIgnoreCase))
            .ToArray() ?? [];
    }

    /// <summary>
    /// Rebuilds the whole grid for the current page and selection. It is called after any change to
    /// search, page, columns, selection or busy state.
    /// </summary>
    private void Paint()
    {
        if (closing)
        {
            return;
        }
        thumbnails?.Cancel();
        thumbnails?.Dispose();
        thumbnails = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var names = Matches();
        // Clamps page to the last existing page. With 0 or 1–10 matches this gives 0, and with 11
        // matches it gives 1.
        page = Math.Clamp(page, 0, Math.Max(0, (names.Length - 1) / 10));
        // Example for 23 matches on page 2: "Page 3 of 3 · 21–23 of 23". With no matches it shows
        // "Page 1 of 1 · 0–0 of 0".
        pages.Text = $"Page {page + 1} of {Math.Max(1, (names.Length + 9) / 10)} · " +
            $"{(names.Length == 0 ? 0 : page * 10 + 1)}–{Math.Min((page + 1) * 10, names.Length)} of {names.Length}";
        pictures.Clear();
        pictures.ColumnDefinitions.Clear();
        pictures.RowDefinitions.Clear();
        for (var column = 0; column < columns; column++)
        {
            pictures.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }
        var loaded = new List<(string Name, Image Image, Label Label)>();
        var visible = names.Skip(page * 10).Take(10).ToArray();
        for (var index = 0; index < visible.Length; index++)
        {
            var name = visible[index];
            // Starts a new row at every multiple of columns, so 10 tiles in 3 columns make 4 rows.
            if (index % columns == 0)
            {
                pictures.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }
            var image = new Image
            {
                HeightRequest = 90,
                Aspect = Aspect.AspectFit,
            };
            var label = CatalogItemVisuals.Label(name, 13);
            label.LineBreakMode = LineBreakMode.TailTruncation;
            var content = new VerticalStackLayout { Spacing = 5, Children = { image, label } };
            var card = CatalogItemVisuals.Card(content, new Thickness(8));
            card.BackgroundColor = selected == name
                ? CatalogItemVisuals.AccentSoft
                : CatalogItemVisuals.Panel;
            label.TextColor = selected == name
                ? CatalogItemVisuals.SelectionText
                : CatalogItemVisuals.Ink;
            card.Stroke = selected == name
                ? CatalogItemVisuals.Accent
                : CatalogItemVisuals.Stroke;
            var tap = new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    if (!busy)
                    {
                        selected = name;
                        Paint();
                        _ = LoadPreview();
                    }
                }),
            };
            card.GestureRecognizers.Add(tap);
            SemanticProperties.SetDescription(card, "Select picture " + name);
            pictures.Add(card, index % columns, index / columns);
            loaded.Add((name, image, label));
        }
        if (visible.Length == 0)
        {
            pictures.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            pictures.Add(CatalogItemVisuals.Label(
                busy ? "Reading pictures…" : "No matching pictures. Import a picture below.",
                16, false, true));
        }
        // Re-applies the button states, since the page and match count used by the pager may have
        // just changed.
        SetBusy(busy);
        _ = LoadThumbnails(loaded, thumbnails.Token);
    }

    private async Task LoadThumbnails(
        IReadOnlyList<(string Name, Image Image, Label Label)> tiles,
        CancellationToken cancellation)
    {
        if (library is null)
        {
            return;
        }
        foreach (var tile in tiles)
        {
            try
            {
                var bytes = await gateway.ReadCatalogImageAsync(
                    tile.Name, cancellation, library.ImagePath);
                var source = await CreatePreviewAsync(bytes, cancellation);
                // Checked after both awaits so a superseded paint or a closed dialog never sets a
                // source on a removed tile.
                if (cancellation.IsCancellationRequested || closing)
                {
                    return;
                }
                // Progressive replacement keeps large libraries responsive: the grid is
                // already complete while each thumbnail arrives.
                tile.Image.Source = source;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            /* An unsupported image remains a complete, specific tile rather than failing
               the page. The selected file can still be saved and used for the item. */
            catch (Exception)
            {
                if (!cancellation.IsCancellationRequested && !closing)
                {
                    SemanticProperties.SetDescription(tile.Image, "Preview unavailable");
                }
            }
        }
    }

    private async Task LoadPreview()
    {
        // The number captured here is compared after the awaits. Only the latest call may write
        // the preview.
        var generation = ++previewGeneration;
        preview.Source = null;
        previewName.Text = selected.Length == 0 ? "No picture selected" : selected + " · Loading…";
        if (library is null || selected.Length == 0)
        {
            return;
        }
        try
        {
            var bytes = await gateway.ReadCatalogImageAsync(
                selected, lifetime.Token, library.ImagePath);
            var source = await CreatePreviewAsync(bytes, lifetime.Token);
            if (!closing && generation == previewGeneration)
            {
                preview.Source = source;
                previewName.Text = selected;
            }
        }
        catch (Exception)
        {
            if (!closing && generation == previewGeneration)
            {
                previewName.Text = selected + " · Preview unavailable";
            }
        }
    }

    private async Task Load()
    {
        SetBusy(true);
        message.Text = "Reading the picture library…";
        try
        {
            // Caps the library read at 20 seconds and still cancels it if the dialog closes.
            // Either way the error message is the timeout text.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            library = await gateway.ReadCatalogImageLibraryAsync(timeout.Token);
            if (!closing)
            {
                message.Text = "";
                Paint();
                await LoadPreview();
            }
        }
        catch (Exception error)
        {
            if (!closing)
            {
                message.Text = Describe(error);
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool value)
    {
        busy = value;
        progress.IsVisible = progress.IsRunning = value;
        // Disabling the grid blocks tile taps during work, on top of the busy check in the tap
        // handler.
        search.IsEnabled = pictures.IsEnabled = cancel.IsEnabled = !value;
        import.IsEnabled = paste.IsEnabled = !value && library is not null;
        camera.IsEnabled = !value && library is not null && MediaPicker.Default.IsCaptureSupported;
        SemanticProperties.SetDescription(camera, camera.IsEnabled
            ? "Take a picture with this device's camera"
            : "Camera capture is unavailable on this device");
        choose.IsEnabled = !value && library is not null && selected.Length > 0;
        previous.IsEnabled = !value && page > 0;
        next.IsEnabled = !value && (page + 1) * 10 < Matches().Length;
    }

    private async Task Select()
    {
        if (busy || closing || library is null || selected.Length == 0)
        {
            return;
        }
        SetBusy(true);
        message.Text = "Preparing picture…";
        try
        {
            var saved = await gateway.SelectCatalogImageAsync(
                selected, library.ImagePath, station, cashier, lifetime.Token);
            // Finish runs before the finally block, so SetBusy(false) then touches controls of a
            // closed dialog. This is harmless but happens every time.
            await Finish(saved.Name);
        }
        catch (Exception error)
        {
            if (!closing)
            {
                message.Text = Describe(error);
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task Import()
    {
        if (busy || closing || library is null)
        {
            return;
        }
        SetBusy(true);
        message.Text = "";
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Import item picture",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    [DevicePlatform.WinUI] = [".bmp", ".gif", ".jpg", ".jpeg", ".png", ".webp"],
                }),
            });
            // A null file means the user cancelled the picker. That is not an error, so no message
            // is shown.
            if (file is null || closing)
            {
                return;
            }
            await using var content = await file.OpenReadAsync();
            await SaveUpload(file.FileName, content);
        }
        catch (Exception error)
        {
            if (!closing)
            {
                message.Text = Describe(error);
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task TakePhoto()
    {
        if (busy || closing || library is null || !MediaPicker.Default.IsCaptureSupported)
        {
            return;
        }
        SetBusy(true);
        message.Text = "";
        try
        {
            var file = await MediaPicker.Default.CapturePhotoAsync(new MediaPickerOptions
            {
                Title = "Item picture",
            });
            if (file is null)
            {
                message.Text = "No photo was returned. You can import a picture from this device.";
                return;
            }
            if (closing)
            {
                return;
            }
            await using var content = await file.OpenReadAsync();
            await SaveUpload(file.FileName, content);
        }
        catch (Exception error)
        {
            if (!closing)
            {
                message.Text = Describe(error);
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task Paste()
    {
        if (busy || closing || library is null)
        {
            return;
        }
        SetBusy(true);
        message.Text = "Reading the copied image…";
        try
        {
#if WINDOWS
            var content = Clipboard.GetContent();
            if (!content.Contains(StandardDataFormats.Bitmap))
            {
                throw new InvalidOperationException(
                    "The clipboard has no image. Use Copy image, not Copy link, or import the picture.");
            }
            using var stream = await (await content.GetBitmapAsync()).OpenReadAsync();
            var decoder = await BitmapDecoder.CreateAsync(stream);
#endif
            // Rejects images over 25 megapixels before decoding their pixels. The ulong cast keeps
            // the product from overflowing 32 bits.
#if WINDOWS
            if ((ulong)decoder.PixelWidth * decoder.PixelHeight > 25_000_000)
            {
                throw new InvalidOperationException(
                    "The copied image is too large. Import a smaller picture.");
            }
            using var png = new InMemoryRandomAccessStream();
            var pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Straight,
                new BitmapTransform(),
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.DoNotColorManage);
#endif
            // Re-encodes as PNG so the upload always matches the "clipboard.png" name whatever
            // bitmap format the clipboard held.
#if WINDOWS
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, png);
            encoder.SetPixelData(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Straight,
                decoder.OrientedPixelWidth,
                decoder.OrientedPixelHeight,
                96,
                96,
                pixels.DetachPixelData());
            await encoder.FlushAsync();
            png.Seek(0);
            using var pngStream = png.AsStreamForRead();
#endif
            // Goes through the same size-bounded read as other uploads, so an oversized result
            // fails here rather than in the library save.
#if WINDOWS
            var bytes = await CatalogItemImageRules.ReadBoundedAsync(pngStream, lifetime.Token);
            using var uploadStream = new MemoryStream(bytes, false);
            await SaveUpload("clipboard.png", uploadStream);
#endif
        }
        catch (Exception error)
        {
            if (!closing)
            {
                message.Text = Describe(error);
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task SaveUpload(string name, Stream content)
    {
        if (library is null || closing)
        {
            return;
        }
        message.Text = "Saving picture in the library…";
        var saved = await gateway.ImportCatalogImageAsync(
            name, content, library.ImagePath, station, cashier, lifetime.Token);
        await Finish(saved.Name);
    }

    internal static async Task<ImageSource?> CreatePreviewAsync(
        byte[] bytes,
        CancellationToken cancellation = default)
    {
        using var stream = new MemoryStream(bytes, writable: false);
#if WINDOWS
        using var random = stream.AsRandomAccessStream();
#endif
        /* Reencode each candidate as bounded PNG instead of asking MAUI's platform image
           service to sample arbitrary original JPG/BMP files. Every thumbnail and preview
           gets the same EXIF-oriented pipeline. */
#if WINDOWS
        var decoder = await BitmapDecoder.CreateAsync(random);
#else
        throw new PlatformNotSupportedException("Catalog image previews need Windows imaging.");
#endif
        /* This bounded preview also avoids decoding a very large original for what is only
           a 400-pixel thumbnail. */
#if WINDOWS
        var scale = Math.Min(1.0, 400.0 / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
#endif
        // Output size follows the EXIF-oriented dimensions, while the transform scales the raw
        // stored ones. For a 4000×3000 photo rotated 90°, scale is 0.1, the transform is 400×300
        // and the output is 300×400.
#if WINDOWS
        var width = Math.Max(1u, (uint)(decoder.OrientedPixelWidth * scale));
        var height = Math.Max(1u, (uint)(decoder.OrientedPixelHeight * scale));
        var transform = new BitmapTransform
        {
            ScaledWidth = Math.Max(1u, (uint)(decoder.PixelWidth * scale)),
            ScaledHeight = Math.Max(1u, (uint)(decoder.PixelHeight * scale)),
        };
        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.DoNotColorManage);
#endif
        // Decoding itself ignores the token, so this is the first point where a superseded
        // thumbnail stops.
        cancellation.ThrowIfCancellationRequested();
#if WINDOWS
        using var png = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, png);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            width, height, 96, 96, pixels.DetachPixelData());
        await encoder.FlushAsync();
        png.Seek(0);
        using var pngStream = png.AsStreamForRead();
        var small = await CatalogItemImageRules.ReadBoundedAsync(pngStream, cancellation);
#endif
        // The factory gives a new stream each time, so MAUI can reload the source without reading
        // a consumed stream.
#if WINDOWS
        return ImageSource.FromStream(() => new MemoryStream(small, false));
#endif
    }

    /// <summary>
    /// A cancellation is shown as a timeout. This covers the 20 s library limit as well as dialog
    /// cancellation, though the message is only shown when the dialog is not closing.
    /// </summary>
    private static string Describe(Exception error) => error is OperationCanceledException
        ? "The picture operation timed out. Try again."
        : string.IsNullOrWhiteSpace(error.Message)
            ? "The picture could not be opened. Import a PNG or JPG picture."
            : UserFacingMessages.Text(error.Message);
}
