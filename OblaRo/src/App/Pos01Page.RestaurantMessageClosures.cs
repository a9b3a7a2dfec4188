/*
 * Holds the small state-carrying helper classes that Pos01Page's restaurant, sale-stress and
 * modal-check code hands to LINQ predicates and async loaders. MessageReader wraps one JSON
 * message and resolves its fields against the page's table and check lists, throwing when a
 * referenced check's id or version no longer matches. The scope classes each keep the values one
 * predicate or loader needs, such as a department, line identity, table id or timeout source.
 * SaleStressRun keeps the counters, samples and output folder for a stress run, and its methods
 * write JSON progress files as stages advance. ModalCheckScope drives dialogs and simulated scale
 * readings through the page's own entry points.
 */
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;
using OblaRo.Storage;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Web.WebView2.Core;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private sealed partial class aky
    {
        /// <summary>
        /// True when the option's text equals this scope's choice; the ordinal string comparison
        /// means case or spacing differences do not match.
        /// </summary>
        internal bool MatchesChoice(ValueTuple<string, int> option)
        {
            return option.Item1 == choice;
        }

        internal bool IsTableArea(RestaurantArea area)
        {
            return area.Id == table.AreaId;
        }
    }

    /// <summary>
    /// Reads typed fields from a single JSON message and resolves them against the owning page's
    /// collections. Missing or unusable fields fall back to "", 0 or -1 rather than throwing.
    /// </summary>
    private sealed class MessageReader
    {
        public JsonElement message;
        public Pos01Page page;

        internal string Text(string key)
        {
            // Only a JSON string counts; an absent key or a JSON null gives "", so a message with
            // "tableId": null matches no table whose id is non-empty.
            return message.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        }

        internal int Number(string key)
        {
            // Gives 0 when the key is absent or the number is not a whole Int32, for example 3.5
            // or 3000000000.
            return message.TryGetProperty(key, out var value) && value.TryGetInt32(out var number) ? number : 0;
        }

        internal long Version()
        {
            // An absent or unreadable version becomes -1, which a caller must then match exactly
            // against a check's stored version.
            return message.TryGetProperty("version", out var value) && value.TryGetInt64(out var version) ? version : -1L;
        }

        internal RestaurantTable SelectedTable()
        {
            // SingleOrDefault also throws if two tables share the id, so table ids are expected to
            // be unique in restaurantTables.
            return page.restaurantTables.SingleOrDefault(x => x.Id == Text("tableId"))
                   ?? throw new InvalidOperationException("Choose an available table.");
        }

        internal NamedOrderLink SelectedCheck()
        {
            // Both the id and the version must match, so a check saved again since the message was
            // built is rejected. Guid "D" formatting is lower-case with hyphens, and the message
            // id is compared ordinally against it.
            NamedOrderLink value = page.restaurantChecks.SingleOrDefault(x => x.Order.Id.ToString("D") == Text("checkId") && x.Order.Version == Version())?.Order;
            if (value == null)
            {
                throw new SaleConflictException("This check changed. Open the refreshed check list.");
            }
            return value;
        }

        /// <summary>
        /// Requires the catalog id and the barcode text to agree. A message without a code gives
        /// "", which matches only products whose Barcode is "".
        /// </summary>
        internal bool MatchesProduct(PosProduct x)
        {
            return x.Id == Number("productId") && x.Barcode == Text("code");
        }

        internal bool MatchesScannedProduct(PosProduct x)
        {
            return x.Id == Number("productId") && x.Barcode == Text("code");
        }

        /// <summary>
        /// Resolves a check reference that may also name the current sale; null means "current", so
        /// callers must treat null as the open sale rather than as a failure.
        /// </summary>
        internal NamedOrderLink CheckOrCurrent(string key, string versionKey)
        {
            string id = Text(key);
            if (id == "current")
            {
                return null;
            }
            // Unlike Version(), a missing version here is an argument error rather than -1, so a
            // check id never resolves without an explicit expected version.
            if (!message.TryGetProperty(versionKey, out var version) || !version.TryGetInt64(out var expected))
            {
                throw new ArgumentException("Select an available check.");
            }
            NamedOrderLink link = page.restaurantChecks.SingleOrDefault(x => x.Order.Id.ToString("D") == id && x.Order.Version == expected)?.Order;
            if (link == null)
            {
                throw new SaleConflictException("This check changed. Select its items again.");
            }
            return link;
        }

        /// <summary>
        /// Absent or JSON null yields null, which callers treat as no guest; otherwise only whole
        /// numbers 0 through 99 pass, so 100 or -1 throw.
        /// </summary>
        internal int? Guest(string key)
        {
            if (!message.TryGetProperty(key, out var property) || property.ValueKind == JsonValueKind.Null)
            {
                return null;
            }
            if (!property.TryGetInt32(out var number) || number < 0 || number > 99)
            {
                throw new ArgumentException("Choose Host or a guest from 1 to 99.");
            }
            return number;
        }

        internal bool IsCurrentTable(RestaurantTable x)
        {
            // When the current sale has no restaurant header, the right side is null and no table
            // with a non-null id matches.
            return x.Id == page.session.Current.Header.Restaurant?.TableId;
        }

        internal bool IsArea(RestaurantArea x)
        {
            return x.Id == Text("areaId");
        }
    }

    /// <summary>
    /// Carries the department, catalog, product choices, line identities, table and chosen check
    /// that item-editing predicates and loaders read after capture.
    /// </summary>
    private sealed class ItemScope
    {
        public int department;
        public IRestaurantCatalog detailCatalog;
        public PosProduct detailChoice;
        public PosProduct selected;
        public Guid itemIdentity;
        public Guid selectedIdentity;
        public Guid lineId;
        public RestaurantTable table;
        public NamedOrderLink chosen;
        public MessageReader message;

        internal bool IsDepartment(RestaurantCatalogGroup x)
        {
            return x.DepartmentId == department;
        }

        internal bool IsEditedLine(DetailLine x)
        {
            // The edited line must match on both line number and identity, so a renumbered line
            // with the same identity is not treated as the edited one.
            return x.Noline == message.Number("line") && x.LineId == itemIdentity && x.Borrador == 0;
        }

        internal bool IsSelectedLine(DetailLine x)
        {
            // Lines removed by a modifier edit are skipped here and in IsLine, while IsEditedLine
            // does not filter them.
            return x.LineId == selectedIdentity && x.Borrador == 0 && !x.ModifierRemovedByEdit;
        }

        internal bool IsLine(DetailLine x)
        {
            return x.LineId == lineId && x.Borrador == 0 && !x.ModifierRemovedByEdit;
        }

        internal bool IsOnTable(RestaurantCheckSummary x)
        {
            return x.Restaurant.TableId == table.Id;
        }

        internal bool IsChosenCheck(RestaurantCheckSummary check)
        {
            return check.Order == chosen;
        }
    }

    private sealed class CheckIdScope
    {
        public Guid checkId;

        internal bool HasCheckId(RestaurantCheckSummary x)
        {
            return x.Order.Id == checkId;
        }
    }

    private sealed class DetailLoadScope
    {
        public CancellationTokenSource detailTimeout;
        public ItemScope item;

        internal Task<PosProduct> LoadDetail()
        {
            // The fetch shares detailTimeout's token, so cancelling or timing out that source
            // aborts the detail load.
            return item.detailCatalog.RestaurantProductAsync(item.detailChoice.Id, detailTimeout.Token);
        }
    }

    private sealed class ProductLoadScope
    {
        public CancellationTokenSource timeout;
        public IRestaurantCatalog rc;
        public ItemScope item;

        internal Task<PosProduct> LoadProduct()
        {
            // Loads the selected product by id through the given catalog; cancelling timeout
            // aborts it.
            return rc.RestaurantProductAsync(item.selected.Id, timeout.Token);
        }
    }

    private sealed class UnusedScope
    {
        public HashSet<int> used;

        internal bool IsUnused(int id)
        {
            // Returns true for ids absent from the set, so the predicate keeps ids that have not
            // yet been taken.
            return !used.Contains(id);
        }
    }

    private sealed class TableChoiceScope
    {
        public string chosenTableId;

        internal bool IsChosenTable(RestaurantTable table)
        {
            return table.Id == chosenTableId;
        }
    }

    private sealed class RenameScope
    {
        public NamedOrderLink renameLink;
        public SaleSnapshot renameSource;
        public SqliteSaleStore renameStore;
        public string renamed;

        /// <summary>
        /// IsRenamed and IsOther split the check list into the renamed check and every other check
        /// by the same comparison.
        /// </summary>
        internal bool IsRenamed(RestaurantCheckSummary check)
        {
            return check.Order == renameLink;
        }

        internal bool IsOther(RestaurantCheckSummary check)
        {
            return check.Order != renameLink;
        }

        internal bool IsSourceTable(RestaurantTable table)
        {
            return table.Id == renameSource.Header.Restaurant.TableId;
        }

        internal void Rename()
        {
            // Writes the new name for the saved check through the captured store, using the source
            // snapshot and link captured alongside it.
            renameStore.RenameSavedRestaurantCheck(renameSource, renameLink, renamed);
        }
    }

    private sealed class DestinationScope
    {
        public NamedOrderLink destinationCheck;

        internal bool IsDestination(RestaurantCheckSummary x)
        {
            // Compares by order id only, so a destination whose version has since changed still
            // matches.
            return x.Order.Id == destinationCheck.Id;
        }
    }

    private sealed class SplitScope
    {
        public RestaurantPaymentSplit split;

        internal bool IsSelectedTicket(RestaurantPaymentTicket x)
        {
            int number = x.Number;
            int? selected = split?.Selected;
            // A null split or an unselected split gives no match; HasValue stops ticket 0 from
            // matching through GetValueOrDefault's 0.
            return number == selected.GetValueOrDefault() && selected.HasValue;
        }
    }

    private sealed class BrowserScope
    {
        public CoreWebView2 browser;

        internal async Task<string> ReadViewportAsync()
        {
            // ExecuteScriptAsync returns the script result JSON-encoded, and since the script
            // already returns a string, the caller receives a quoted JSON string that must be
            // decoded twice.
            return await browser.ExecuteScriptAsync("JSON.stringify({width:innerWidth,height:innerHeight,dpr:devicePixelRatio,readyState:document.readyState,documentWidth:document.documentElement.clientWidth,documentHeight:document.documentElement.clientHeight})");
        }
    }

    /// <summary>
    /// Holds the shared counters, timers, sample lists and output folder for one sale stress run;
    /// stage and count are also read by the background watcher thread.
    /// </summary>
    private sealed class SaleStressRun
    {
        public string database;
        public CancellationTokenSource monitorCancellation;
        public ConcurrentQueue<object> monitorSamples;
        public Stopwatch clock;
        public string output;
        public string stage;
        public int count;
        public JsonSerializerOptions json;
        public double lastHeartbeat;
        public double maximumHeartbeatGap;
        public double phaseMaximumHeartbeatGap;
        public int heartbeatTicks;
        public int phaseHeartbeatTicks;
        public List<object> phaseHeartbeats;
        public string failedAssertion;
        public List<string> checks;
        public Process process;
        public List<object> samples;
        public double lastCpu;
        public double lastCpuAt;
        public Pos01Page page;
        public List<double> inserts;
        public object originalScene;
        public GlossyButton originalCashButton;
        public int productCount;

        internal ValueTuple<SqliteSaleStore, SaleSnapshot> OpenStore()
        {
            // Opens a fresh store on the run's database and loads or creates the sale using zero
            // tax rates, returning both so the caller can keep writing through the same store.
            var store = new SqliteSaleStore(database);
            return (store, store.LoadOrCreate(1, 1, new TaxRates(0m, 0m, 0m, 0m, 0m)));
        }

        /// <summary>
        /// Samples the process about once a second until monitorCancellation fires, writing
        /// resource-watch.json on every fifth sample.
        /// </summary>
        internal async Task WatchResourcesAsync()
        {
            using Process watched = Process.GetCurrentProcess();
            int ticks = 0;
            while (!monitorCancellation.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(1000, monitorCancellation.Token);
                    watched.Refresh();
                    monitorSamples.Enqueue(new
                    {
                        ElapsedMs = clock.Elapsed.TotalMilliseconds,
                        WorkingSetMb = watched.WorkingSet64 / 1048576d,
                        PrivateMb = watched.PrivateMemorySize64 / 1048576d,
                        ManagedMb = GC.GetTotalMemory(false) / 1048576d,
                        Handles = watched.HandleCount,
                        CpuMs = watched.TotalProcessorTime.TotalMilliseconds
                    });
                    // Keeps at most 600 samples, roughly ten minutes at one sample per second, by
                    // dropping the oldest.
                    while (monitorSamples.Count > 600)
                    {
                        monitorSamples.TryDequeue(out _);
                    }
                    // 2147483648 bytes is 2 GiB, and these limits match EnsureWithinBudget. Only
                    // preview runs stop the process here; other runs rely on EnsureWithinBudget
                    // being called.
                    if (watched.PrivateMemorySize64 > 2147483648L || clock.Elapsed > TimeSpan.FromMinutes(8))
                    {
                        if (Environment.GetCommandLineArgs().Contains("--sale-stress-preview"))
                        {
                            try
                            {
                                // Volatile reads pick up stage and count written from the stress
                                // thread.
                                File.WriteAllText(Path.Combine(output, "safety-stop.json"), JsonSerializer.Serialize(new
                                {
                                    Reason = watched.PrivateMemorySize64 > 2147483648L ? "PrivateMemoryLimit" : "FixtureTimeLimit",
                                    Stage = Volatile.Read(in stage),
                                    Count = Volatile.Read(in count),
                                    ElapsedMs = clock.Elapsed.TotalMilliseconds,
                                    PrivateMb = watched.PrivateMemorySize64 / 1048576d,
                                    WorkingSetMb = watched.WorkingSet64 / 1048576d,
                                    ManagedMb = GC.GetTotalMemory(false) / 1048576d,
                                    Handles = watched.HandleCount,
                                    ExitCode = 91,
                                    Passed = false,
                                    Completed = false
                                }, json));
                                File.WriteAllText(Path.Combine(output, "resource-watch.json"), JsonSerializer.Serialize(monitorSamples.ToArray(), json));
                            }
                            finally
                            {
                                // The finally block exits with code 91 even if writing either
                                // safety file throws.
                                Environment.Exit(91);
                            }
                        }
                    }
                    if (++ticks % 5 == 0)
                    {
                        await File.WriteAllTextAsync(Path.Combine(output, "resource-watch.json"), JsonSerializer.Serialize(monitorSamples.ToArray(), json));
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation normally arrives during Task.Delay, which ends the watcher
                    // quietly.
                    return;
                }
            }
        }

        /// <summary>
        /// Tracks the largest gap between timer ticks. For example, ticks at 100 ms and 350 ms
        /// record a 250 ms gap in both the run and phase maxima.
        /// </summary>
        internal void OnHeartbeat(object sender, EventArgs args)
        {
            double now = clock.Elapsed.TotalMilliseconds;
            // The first tick has no predecessor, so it records no gap.
            if (lastHeartbeat > 0d)
            {
                maximumHeartbeatGap = Math.Max(maximumHeartbeatGap, now - lastHeartbeat);
                phaseMaximumHeartbeatGap = Math.Max(phaseMaximumHeartbeatGap, now - lastHeartbeat);
            }
            lastHeartbeat = now;
            heartbeatTicks++;
            phaseHeartbeatTicks++;
        }

        /// <summary>
        /// Closes the current stage's heartbeat record before switching stages, then rewrites the
        /// phase and progress files.
        /// </summary>
        internal async Task EnterStageAsync(string nextStage)
        {
            phaseHeartbeats.Add(new
            {
                Stage = stage,
                MaximumHeartbeatGapMs = phaseMaximumHeartbeatGap,
                HeartbeatTicks = phaseHeartbeatTicks
            });
            phaseMaximumHeartbeatGap = 0d;
            phaseHeartbeatTicks = 0;
            // Resetting lastHeartbeat to now keeps time spent writing the previous stage's data
            // from counting as a gap in the next stage.
            lastHeartbeat = clock.Elapsed.TotalMilliseconds;
            Volatile.Write(ref stage, nextStage);
            await File.WriteAllTextAsync(Path.Combine(output, "phase-heartbeats.json"), JsonSerializer.Serialize(phaseHeartbeats, json));
            await File.WriteAllTextAsync(Path.Combine(output, "progress.json"), JsonSerializer.Serialize(new
            {
                Stage = stage,
                Count = count,
                ElapsedMs = clock.Elapsed.TotalMilliseconds,
                MaximumHeartbeatGapMs = maximumHeartbeatGap,
                Passed = false,
                Completed = false
            }, json));
        }

        /// <summary>
        /// Passing assertions are appended in order. The first failure is stored and thrown, which
        /// ends the run at that assertion.
        /// </summary>
        internal void Check(bool value, string assertion)
        {
            if (!value)
            {
                failedAssertion = assertion;
                throw new InvalidOperationException(assertion);
            }
            checks.Add(assertion);
        }

        internal void EnsureWithinBudget()
        {
            // Refresh is needed because Process caches its memory figures.
            process.Refresh();
            if (process.PrivateMemorySize64 > 2147483648L)
            {
                throw new InvalidOperationException("Fixture stopped at its private-memory safety limit.");
            }
            if (clock.Elapsed > TimeSpan.FromMinutes(8))
            {
                throw new TimeoutException("The isolated sale stress time budget was exceeded.");
            }
        }

        internal async Task SampleAsync(string phase)
        {
            // Checking the budget first means a run over 2 GiB or eight minutes throws instead of
            // recording a sample.
            EnsureWithinBudget();
            double elapsed = clock.Elapsed.TotalMilliseconds;
            double cpu = process.TotalProcessorTime.TotalMilliseconds;
            samples.Add(new
            {
                Phase = phase,
                Count = count,
                ElapsedMs = elapsed,
                WorkingSetMb = process.WorkingSet64 / 1048576d,
                PrivateMb = process.PrivateMemorySize64 / 1048576d,
                ManagedMb = GC.GetTotalMemory(false) / 1048576d,
                Handles = process.HandleCount,
                CpuPercent = (cpu - lastCpu) / Math.Max(1d, elapsed - lastCpuAt) / Environment.ProcessorCount * 100d,
                MaximumHeartbeatGapMs = maximumHeartbeatGap,
                HeartbeatTicks = heartbeatTicks,
                Mounted = hej(page),
                SwipeRows = page.swipeRows.Count,
                PendingThumbnails = ProductThumbnailCache.PendingCount,
                ActiveDecoders = ProductThumbnailCache.ActiveDecoders
            });
            // Stored so the next sample measures only the CPU used since this one.
            lastCpu = cpu;
            lastCpuAt = elapsed;
            await File.WriteAllTextAsync(Path.Combine(output, "samples.json"), JsonSerializer.Serialize(samples, json));
            await File.WriteAllTextAsync(Path.Combine(output, "insert-latency-ms.json"), JsonSerializer.Serialize(inserts, json));
        }

        /// <summary>
        /// Asserts the sale and screen state after the expected number of inserts. Each line is one
        /// unit at 1.25, so 40 lines must total 50.00, be numbered 1 through 40 and show 40 as the
        /// selected line.
        /// </summary>
        internal void VerifyLines(int expected)
        {
            IReadOnlyList<DetailLine> lines = page.session.Current.Lines;
            GlossyButton[] buttons = SaleStressTree(page.normalRight).OfType<GlossyButton>().ToArray();
            // Reference checks confirm that adding items reused the same root scene and Cash
            // button instead of rebuilding them.
            Check(ReferenceEquals(originalScene, page.root) && ReferenceEquals(buttons.Single(button => button.Caption == "Cash"), originalCashButton), "Main screen and Cash action were reused at " + expected);
            Check(!buttons.Any(button => button.Caption == "Exact" || button.Caption.StartsWith("$", StringComparison.Ordinal)), "Main has no suggested amounts or Exact button at " + expected);
            Check(!SaleStressTree(page.normalRight).OfType<CashPanelLayout>().Any(), "Item entry does not allocate or mount a Cash panel at " + expected);
            Check(lines.Count == expected, $"Exact accepted line count {expected}");
            Check(lines.Select(line => line.LineId).Distinct().Count() == expected, $"Unique line identities at {expected}");
            Check(lines.Select(line => line.Id).Distinct().Count() == expected, $"Distinct product identities at {expected}");
            Check(lines.Select(line => line.Noline).SequenceEqual(Enumerable.Range(1, expected)), $"Contiguous sale line numbers at {expected}");
            Check(lines.All(line => line.Cant == 1m && line.Price == 1.25m && line.Borrador == 0), $"Accepted quantities and prices at {expected}");
            Check(Pos01Calculator.UnpaidTotals(lines).Total == expected * 1.25m, $"Exact sale total at {expected}");
            Check(page.selectedLine == expected, $"Accepted item selected at {expected}");
            // The displayed map is keyed by line number, so the newest line must be mounted under
            // key expected and be the same object as the last sale line.
            bool rendered = page.displayed.TryGetValue(expected, out DetailLine shown) && shown == lines[lines.Count - 1];
            Check(rendered, $"Accepted item rendered at {expected}");
            Check(page.balanceLabel?.Text == N(expected * 1.25m, "0.00"), $"Visible balance at {expected}");
            Check(page.pendingWrites == 0 && !page.editing && !page.IsModalOpen, $"Insertion settled at {expected}");
            // Every mounted entry must be the very line object with that number; a stale or
            // rebuilt copy fails even when its values are equal.
            Check(page.displayed.All(pair => lines.Any(line => line.Noline == pair.Key && line == pair.Value)), $"Mounted subset contains only correct accepted data at {expected}");
        }

        internal async Task VerifySearchAsync(int expected)
        {
            // Runs a search preview mid-sale, then proves that it left the sale snapshot, the
            // selection and all line checks untouched.
            await EnterStageAsync("search-with-" + expected + "-lines");
            SaleSnapshot before = page.session.Current;
            int? selected = page.selectedLine;
            string folder = Path.Combine(output, "search-" + expected);
            Directory.CreateDirectory(folder);
            await page.productListPanel.VerifySearchPreview(folder, productCount);
            // Reference equality shows the search did not replace the session's snapshot at all.
            Check(ReferenceEquals(before, page.session.Current), $"Search preserved sale snapshot at {expected}");
            Check(selected == page.selectedLine, $"Search preserved item selection at {expected}");
            VerifyLines(expected);
            await SampleAsync("after-search-" + expected);
        }

        internal SaleSnapshot LoadSnapshot()
        {
            // Reloads the sale from the database file through a new store with zero tax rates, the
            // same way OpenStore does.
            return new SqliteSaleStore(database).LoadOrCreate(1, 1, new TaxRates(0m, 0m, 0m, 0m, 0m));
        }
    }

    private sealed class OwnerScope
    {
        public Window owner;
    }

    /// <summary>
    /// Holds the dialogs, scale mailbox, snapshot and case list used to exercise modal views. Each
    /// case pairs a name and view with a function that reports whether the dialog ended as
    /// expected.
    /// </summary>
    private sealed class ModalCheckScope
    {
        public Pos01Page page;
        public EwicPaymentDialog ewic;
        public PosChoiceDialog options;
        public WeightEntryPage weight;
        public PosSerialWeightMailbox health;
        public SaleSnapshot snapshot;
        public List<(string, PosModalView, Func<Task<bool>>)> cases;
        public OwnerScope owner;
        public Action firstAction;
        public Action secondAction;

        internal void ShowPage()
        {
            owner.owner.Page = page;
        }

        internal async Task<bool> EwicCancelledAsync()
        {
            // Treats a false eWIC answer as the expected cancel outcome.
            return !await ewic.Answer;
        }

        internal async Task<bool> OptionsCancelledAsync()
        {
            return await options.Answer == "Cancel";
        }

        internal void SendUnstableReading()
        {
            // 875 / 1000 is a 0.875 gross reading marked unstable.
            SendReading(875m / 1000m, PosScaleReadingState.Unstable);
        }

        internal void SendRisingReadings()
        {
            for (int a = 0; a < 1000; a++)
            {
                // Sends 1000 stable readings rising by 0.001 from 0.750, so the last one (a = 999)
                // is 1.749.
                SendReading(75m / 100m + (decimal)a / 1000m);
            }
        }

        internal decimal? GrossWeight()
        {
            return page.CurrentDeviceGrossWeight;
        }

        internal Task ShowWeightAsync()
        {
            return page.ShowDialogAsync(weight);
        }

        internal void SendRepeatedReadings()
        {
            for (int a = 0; a < 1000; a++)
            {
                // Sends 1000 identical stable readings of 1.25.
                SendReading(125m / 100m);
            }
        }

        internal void SendSettledReading()
        {
            SendReading(80m / 100m);
        }

        internal void SendReading(decimal gross, PosScaleReadingState state = PosScaleReadingState.Stable, DateTimeOffset? at = null)
        {
            // Feeds the reading through the page's own receive path using its current mailbox,
            // device generation and scale input generation, so it is handled like a live reading.
            // Time defaults to now.
            page.ReceiveDeviceWeight(page.weightMailbox, health, new PosSerialEvent(PosSerialEventKind.Reading, "", gross) { State = state }, at ?? DateTimeOffset.UtcNow, page.deviceGeneration, true, Volatile.Read(in page.scaleInputGeneration));
        }

        internal void AddPaymentCase(string name, TenderKind kind, decimal? amount = null)
        {
            // Each case's dialog is built from the snapshot's due amount for the tender kind, with
            // an optional preset amount.
            var dialog = new PaymentEntryDialog(kind, DualPricing.Due(snapshot, kind), null, false, null, null, false, snapshot, amount, false, null, false, true);
            // A case passes when the dialog's answer is null.
            cases.Add((name, dialog, async () => await dialog.Answer is null));
        }
    }
}
