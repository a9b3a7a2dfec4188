/*
 * Nested helper types for the page. Two ISaleStore implementations: one passes calls to an
 * SqliteSaleStore but can reject one payment commit, and one serves a fixed snapshot while
 * dropping commits. A probe records invariant checks, weak references to retired objects and
 * process memory samples as JSON files in one folder. A drawable paints a pattern of circles, and
 * several plain records carry data. The probe's WriteFailure reports whichever phase and cycle
 * Progress or Sample last set, plus the text of the last failed Check.
 */
using OblaRo.Core;
using OblaRo.Kitchen;
using OblaRo.Storage;
using OblaRo.Sync;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Text.Json;
namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private readonly partial record struct CartScrollPosition
    {
    }
    private sealed partial record SaleProductTile(
        int Id,
        string Name,
        string Code,
        string? Image,
        string? Preview,
        string? ImageSmall,
        int ImageWidth,
        int ImageSmallWidth);
    private sealed record CashMemoryTarget(int Cycle, string Kind, WeakReference<object> Reference);
    private sealed class CashPanelFaultStore(SqliteSaleStore inner) : ISaleStore
    {
        public bool FailNextPayment { get; set; }

        public SaleSnapshot LoadOrCreate(int station, int cashier, TaxRates rates) =>
            inner.LoadOrCreate(station, cashier, rates);

        /// <summary>
        /// A commit counts as a payment when the received tender amount grows, with a missing
        /// previous amount read as 0m; for example, 0 before and 5 after rejects. If the next
        /// snapshot has no tenders, the lifted comparison is false and the commit passes through.
        /// </summary>
        public void Commit(SaleSnapshot previous, SaleSnapshot next, Guid operationId)
        {
            if (FailNextPayment &&
                next.Header.Tenders?.Received > (previous.Header.Tenders?.Received ?? 0m))
            {
                // Clearing the flag before throwing makes the rejection happen once, so a retried
                // commit reaches the inner store.
                FailNextPayment = false;
                // Thrown before inner.Commit, so the rejected snapshot is never handed to the
                // inner store.
                throw new IOException("Synthetic write rejection before persistence.");
            }

            inner.Commit(previous, next, operationId);
        }
    }

    private sealed class LoginReturnProbe
    {
        private readonly string folder;
        private readonly Action<object, string>? track;
        /// <summary>
        /// Weak references let tracked objects be collected; Survivors and Sample count only the
        /// entries whose targets are still alive.
        /// </summary>
        private readonly List<(string Kind, int Cycle, WeakReference Survivor)> retired = [];
        private readonly List<object> samples = [];
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        private readonly JsonSerializerOptions json = new() { WriteIndented = true };
        private int cycle;
        private string phase = "initialize";
        private string? failedCheck;
        public List<string> Checks { get; } = [];
        internal int LocalPhotoFiles { get; set; }
        public LoginReturnProbe(string folder, Action<object, string>? track = null)
        {
            this.folder = folder;
            this.track = track;
            Directory.CreateDirectory(folder);
        }
        /// <summary>
        /// The failed text is kept so WriteFailure can name the check, while the thrown exception
        /// carries only a generic message.
        /// </summary>
        public void Check(bool condition, string text)
        {
            if (!condition)
            {
                failedCheck = text;
                throw new InvalidOperationException("Diagnostic invariant failed.");
            }
            Checks.Add(text);
        }
        public void Track(object target, string kind, int cycle)
        {
            retired.Add((kind, cycle, new WeakReference(target)));
            // Also forwards the target to the optional callback with a label built as kind, cycle
            // and runtime type name, separated by slashes.
            track?.Invoke(target, kind + "/" + cycle + "/" + target.GetType().Name);
        }
        public object[] Survivors() => retired
            .Where(x => x.Survivor.IsAlive)
            .Select(x => (object)new { x.Kind, Cycle = x.Cycle })
            .ToArray();
        public async Task Progress(string next, int current)
        {
            phase = next;
            cycle = current;
            await File.WriteAllTextAsync(Path.Combine(folder, "progress.json"),
                JsonSerializer.Serialize(new { Phase = phase, Cycle = cycle, Elapsed = elapsed.Elapsed.TotalMilliseconds, Finite = false, Recovered = false, Passed = false }, json));
        }
        /// <summary>
        /// These parameters shadow the fields of the same name; Progress stores them into the
        /// fields before any metrics are taken.
        /// </summary>
        public async Task Sample(string phase, int cycle)
        {
            await Progress(phase, cycle);
            using var process = Process.GetCurrentProcess();
            process.Refresh();
            var privateBytes = process.PrivateMemorySize64;
            // Memory figures are divided by 1048576, so they are recorded in MiB.
            samples.Add(new
            {
                Phase = phase,
                Cycle = cycle,
                Elapsed = elapsed.Elapsed.TotalMilliseconds,
                Private = privateBytes / 1048576d,
                WorkingSet = process.WorkingSet64 / 1048576d,
                ManagedHeap = GC.GetTotalMemory(false) / 1048576d,
                Handles = process.HandleCount,
                Cpu = process.TotalProcessorTime.TotalMilliseconds,
                Gen0 = GC.CollectionCount(0),
                Gen1 = GC.CollectionCount(1),
                Gen2 = GC.CollectionCount(2),
                ThumbnailPending = ProductThumbnailCache.PendingCount,
                ThumbnailActive = ProductThumbnailCache.ActiveDecoders,
                RetiredRequested = retired.Count,
                RetiredSurvived = retired.Count(x => x.Survivor.IsAlive)
            });
            // The whole list is rewritten each time, so the file always holds every sample taken
            // so far.
            await File.WriteAllTextAsync(Path.Combine(folder, "samples.json"),
                JsonSerializer.Serialize(samples, json));
            // The check runs after the write, so a sample that crosses the limit is already on
            // disk when Check throws; 2147483648 bytes is 2 GiB.
            Check(privateBytes < 2147483648L, "Isolated preview remains below its 2 GiB diagnostic guard");
        }
        public Task WriteResult(object result) => File.WriteAllTextAsync(Path.Combine(folder, "results.json"),
            JsonSerializer.Serialize(result, json));
        public Task WriteFailure(Exception error) => File.WriteAllTextAsync(Path.Combine(folder, "error.json"),
            JsonSerializer.Serialize(new
            {
                Passed = false,
                Phase = phase,
                Cycle = cycle,
                ExceptionType = error.GetType().Name,
                FailedCheck = failedCheck,
                Elapsed = elapsed.Elapsed.TotalMilliseconds,
                Finite = false,
                Recovered = false,
                Completed = false
            }, json));
    }

    private sealed record SaleRect(double X, double Y, double Width, double Height);
    /// <summary>
    /// Returns the same snapshot for any station, cashier or rates, and discards every commit, so
    /// each load sees the unchanged snapshot.
    /// </summary>
    private sealed class AgePreviewStore(SaleSnapshot snapshot) : ISaleStore
    {
        public SaleSnapshot LoadOrCreate(int station, int cashier, TaxRates rates) => snapshot;
        public void Commit(SaleSnapshot previous, SaleSnapshot next, Guid operationId) { }
    }
    private sealed class Mark : Microsoft.Maui.Graphics.IDrawable
    {
        public void Draw(Microsoft.Maui.Graphics.ICanvas c, Microsoft.Maui.Graphics.RectF r)
        {
            c.Antialias = true;
            // Drawing works in a 100-unit space scaled to the shorter side; a 300 by 200 rect
            // gives a unit of 2.
            var unit = MathF.Min(r.Width, r.Height) / 100;
            for (var ring = 0; ring < 5; ring++)
                for (var section = 0; section < 11; section++)
                {
                    // Rings start 72 degrees apart, and each section turns a further 0.18 radians
                    // while moving from radius 10 out to 45. The circle radius shrinks from 4 to
                    // 1.7 units over the same range, giving 55 circles in all.
                    var angle = ring * Math.PI * 2 / 5 + section * .18;
                    var radius = 10 + section * 3.5;
                    // The first two rings use one color and the other three use the second.
                    c.FillColor = PosTheme.C(ring < 2 ? "#FF392C" : "#00B8FF");
                    c.FillCircle(r.Center.X + (float)(Math.Cos(angle) * radius) * unit,
                        r.Center.Y + (float)(Math.Sin(angle) * radius) * unit,
                        (4 - section * .23f) * unit);
                }
        }
    }
    private sealed record PreparedProductRecords(
        string Key,
        OblaRo.Connection.ProductListWindowResult Window,
        DateTime PreparedAt);
    private sealed record KitchenDisplayConnection(
        string Id,
        string Endpoint,
        string StoreId,
        string AccessKey);
}
