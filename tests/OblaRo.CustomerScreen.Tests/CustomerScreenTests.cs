using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaRo.App;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.CustomerScreen;

namespace OblaRo.CustomerScreen.Tests;

/// <summary>
/// Each test works in its own temporary folder, which Dispose deletes with everything in it.
/// </summary>
public sealed class CustomerScreenTests : IDisposable
{
    /// <summary>
    /// The refresh in these tests accepts these bytes as a .png picture and writes them unchanged
    /// to the image folder.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
    private readonly string folder = Directory.CreateTempSubdirectory("customer-screen-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task TillStartsScreenMirrorsFrameAndReadsCheckout()
    {
        var request = new CustomerScreenCheckoutRequest(Guid.NewGuid(), Guid.NewGuid(), 4, TenderKind.Credit, 40m, 42.50m, false);
        // The answer must equal this record field for field, so the client has to return the
        // RESULT payload exactly as the script sends it.
        var result = new CustomerScreenCheckoutResult(request.RequestId, request.SaleId, 4, TenderKind.Credit, true, false, 6m, "");
        // The only stage the script reports before its RESULT line, so the progress must receive
        // exactly this one.
        var stage = new CustomerScreenCheckoutProgress(request.RequestId, CustomerScreenCheckoutStage.TipSelection, 0m);
        var screen = Path.Combine(folder, "screen.sh");
        // A stand-in for the WPF screen process: it answers the same lines MainWindow answers.
        File.WriteAllText(screen, $"""
            #!/bin/sh
            printf '%s\n' "$@" > '{folder}/args'
            echo "READY	stand-in"
            while IFS= read -r line; do
              set -- $line
              case "$1" in
                PING) echo PONG ;;
                FRAME) echo "$3" >> '{folder}/frames'; echo "OK	$2" ;;
                CHECKOUT) echo "STAGE	$2	{B64(stage)}"; echo "RESULT	$2	{B64(result)}" ;;
              esac
            done
            """.Replace("\r", ""));
        // The client starts the script as a process, so it must be executable; SetUnixFileMode is
        // not supported on Windows, so this test needs a Unix host.
        File.SetUnixFileMode(screen, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The 2 and the MSI.DAT path reach the process as "--layout 2 --msi-path <path>", as the
        // argument check below asserts.
        var client = new CustomerScreenClient(screen, 2, Path.Combine(folder, "MSI.DAT"));
        try
        {
            await Until(() => client.State == "Active");
            Assert.Equal(["--layout", "2", "--msi-path", Path.Combine(folder, "MSI.DAT")], File.ReadAllLines(Path.Combine(folder, "args")));
            // The frame is sent as base64 of its JSON on a FRAME line; the script appends the
            // third field of that line to the frames file.
            client.Publish(new CustomerScreenFrame("Corner Shop", "", "", [], [], 1, 0, 0, 0, 1, 1, 0, 1, 0, false, false, ""));
            await Until(() => File.Exists(Path.Combine(folder, "frames")));
            var shown = JsonSerializer.Deserialize<CustomerScreenFrame>(Convert.FromBase64String(File.ReadAllLines(Path.Combine(folder, "frames"))[0]));
            Assert.Equal("Corner Shop", shown!.Store);

            var stages = new List<CustomerScreenCheckoutStage>();
            // WaitAsync bounds the wait at 20 seconds, so a RESULT line that never comes fails the
            // test instead of hanging it.
            var answer = await client.RequestCheckoutAsync(request, default, new Stages(x => stages.Add(x.Stage))).WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(result, answer);
            Assert.Equal([CustomerScreenCheckoutStage.TipSelection], stages);
        }
        finally { await client.DisposeAsync(); }
        // After DisposeAsync the state has to settle on "Stopped".
        await Until(() => client.State == "Stopped");
    }

    [Fact]
    public async Task SlideshowFetchesMissingPictureOnceAndMapsSpecialsToLocalFiles()
    {
        var fetched = new List<string>();
        // "../B.png" points outside the folder: ResolveFile throws, the mapping gives "", and the
        // name is never fetched.
        var refresh = Refresh([Special("A.png"), Special("../B.png")], name => { fetched.Add(name); return Png; });

        var first = await refresh.RefreshAsync(default);
        // A.png is already on disk, so the second refresh fetches nothing and reports no change.
        var second = await refresh.RefreshAsync(default);

        Assert.True(first.ImagesChanged);
        Assert.False(second.ImagesChanged);
        Assert.Equal(["A.png"], fetched);
        Assert.Equal(Png, File.ReadAllBytes(Path.Combine(folder, "A.png")));
        // Specials keep their order; one whose name cannot be mapped to a file gets an empty image
        // path.
        Assert.Equal([Path.Combine(folder, "A.png"), ""], second.Specials.Select(x => x.ImagePath));
    }

    [Fact]
    public async Task PictureWhoseBytesDoNotMatchItsTypeIsNotSavedAndWaitsBeforeRetry()
    {
        var fetched = 0;
        // These bytes do not match the .png type, so nothing is written.
        var refresh = Refresh([Special("A.png")], _ => { fetched++; return [0xFF, 0xD8, 0xFF]; });

        var first = await refresh.RefreshAsync(default);
        // Still inside the wait, so the second refresh does not fetch again and the count stays at
        // 1.
        await refresh.RefreshAsync(default);

        Assert.False(first.ImagesChanged);
        Assert.False(File.Exists(Path.Combine(folder, "A.png")));
        Assert.Equal(1, fetched);
    }

    [Fact]
    public void CredentialKeyIsTheOneTheTillSavesUnder()
    {
        var source = new MsiInstallation(Path.Combine(folder, "MSI.DAT"), "AB12", new MsiConfiguration("", "", 1, "", "", "", false));
        // Given out of order, with spaces, lower case and forward slashes; the key trims and
        // upper-cases them, turns "/" into "\" and sorts targets by name (DB before RDB).
        FirebirdTarget[] targets = [new("RDB", new(" server ", 3051, "d:/data/remote.fdb"), false), new("DB", new("localhost", 3050, "c:/data/pos.fdb"), true)];
        // The till (015 ConnectionCredentialIdentity) serializes these property names in this order.
        var json = "{\"Source\":" + JsonSerializer.Serialize(Path.GetFullPath(source.FilePath).ToUpperInvariant()) + ",\"Fingerprint\":\"AB12\",\"Targets\":["
            + "{\"Name\":\"DB\",\"Host\":\"LOCALHOST\",\"Port\":3050,\"Database\":\"C:\\\\DATA\\\\POS.FDB\",\"Required\":true},"
            + "{\"Name\":\"RDB\",\"Host\":\"SERVER\",\"Port\":3051,\"Database\":\"D:\\\\DATA\\\\REMOTE.FDB\",\"Required\":false}]}";

        // Key = "firebird-v2-" + the upper-case hex of SHA-256 over the UTF-8 JSON. Any change to
        // the normalization or the property order gives a different key, and credentials saved by
        // the till are no longer found.
        Assert.Equal("firebird-v2-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))), ConnectionCredentialIdentity.Key(source, targets));
    }

    /// <summary>
    /// Worked rows: price 2.00 against regular 2.50 saves 0.50. "3 for 5" against regular 2.00
    /// shows 3 × 2.00 = 6.00 regular and 6.00 − 5.00 = 1.00 saved. By weight, neither regular price
    /// nor saving amount is shown. Quantity 0 shows no price.
    /// </summary>
    [Theory]
    [InlineData(1, null, 2.00, 2.50, false, "", 0, 0, "$2.00", "SAVE $0.50", "REG. $2.50", "EACH", "", "")]
    [InlineData(3, 5.00, 0, 2.00, false, "3 FOR 5", 0, 0, "$5.00", "SAVE $1.00", "REG. $6.00", "FOR 3 ITEMS", "3 FOR 5", "")]
    [InlineData(2, 5.00, 0, 4.00, true, "", 0, 0, "$5.00", "PROMO PRICE", "", "FOR 2 ITEMS", "", "")]
    [InlineData(1, null, 3.00, null, true, "3.00", 10, 2, "$3.00", "PROMO PRICE", "", "PER LB", "SPECIAL PRICE", "MIN. PURCHASE $10.00 · LIMIT 2")]
    [InlineData(0, 5.00, 5.00, 9.00, false, "", 0, 0, "", "PROMO PRICE", "", "EACH", "", "")]
    public void PromotionLabel(int quantity, double? total, double price, double? regular, bool byWeight, string offer,
        double minimum, int limit, string shownPrice, string saving, string shownRegular, string unit, string shownOffer, string terms)
    {
        // Attribute arguments cannot be decimal, so the rows carry doubles and they are cast here.
        var label = PromotionPhotoLabel.Create(new CustomerScreenSpecial("Apples", offer, (decimal)price, "", "")
        {
            OfferQuantity = quantity, OfferTotal = (decimal?)total, RegularUnitPrice = (decimal?)regular,
            ByWeight = byWeight, MinimumPurchase = (decimal)minimum, PurchaseLimit = limit
        });

        Assert.Equal((shownPrice, saving, shownRegular, unit, shownOffer, terms),
            (label.Price, label.Saving, label.Regular, label.Quantity, label.Offer, label.Terms));
    }

    /// <summary>
    /// The specials list is fixed and the fetch calls photo with each name, so a test can count
    /// fetches.
    /// </summary>
    private CustomerScreenPhotoRefresh Refresh(CustomerScreenSpecial[] specials, Func<string, byte[]?> photo) =>
        new(folder, _ => Task.FromResult<IReadOnlyList<CustomerScreenSpecial>>(specials), (name, _) => Task.FromResult(photo(name)),
            // As MainWindow maps a picture name to its file in the image folder.
            name => { try { return CatalogItemImageRules.ResolveFile(folder, name); } catch (ArgumentException) { return ""; } });

    private static CustomerScreenSpecial Special(string image) => new("Item", "", 1m, image, "SPECIAL");

    /// <summary>
    /// The form the screen lines carry: base64 of UTF-8 JSON.
    /// </summary>
    private static string B64<T>(T value) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value));

    /// <summary>
    /// Polls every 100 ms, up to 200 times (about 20 s), then asserts once more so that a timeout
    /// fails the test.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>
    /// Reports synchronously. Progress&lt;T&gt; would post to a context or the thread pool, so
    /// stages could arrive after the await returns.
    /// </summary>
    private sealed class Stages(Action<CustomerScreenCheckoutProgress> report) : IProgress<CustomerScreenCheckoutProgress>
    {
        public void Report(CustomerScreenCheckoutProgress value) => report(value);
    }
}
