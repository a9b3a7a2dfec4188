/*
 * Holds small state objects for Pos01Page. Each keeps the values a caller puts in its public
 * fields and offers methods that pass those values on to the page, its store or a SqliteSaleStore.
 * Some chain to one another. OpenRegisterScope and OpeningChangeScope reach the page and disk
 * through a shared CloseoutScope. QueuedCloseScope goes through CloseCountScope to
 * RegisterCloseScope, and StoreCreditScope goes through TenderScope. The fields have to be set
 * before any method runs, because each method reads them at call time with no null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Sync;

namespace OblaRo.App
{
    public sealed partial class Pos01Page : ModalHostPage
    {
        private sealed partial class zp
        {
            /// <summary>
            /// Passes change and the ClientId of pairedQueue's peer to the disk's
            /// RecordCatalogItemSave, so jfv and pairedQueue must both be set first.
            /// </summary>
            internal OblaRo.Core.CatalogItemSave RecordSave() => jfv.disk.RecordCatalogItemSave(change, pairedQueue.Peer.ClientId);
        }
        private sealed class CheckoutCleanupScope
        {
            public Guid saleId; public string invoice; public Task panelShowing; public Task showing;
            /// <summary>
            /// The cleanup's exception is reported and not rethrown, so the caller carries on. The
            /// component name is appended to the tag: component "Panel" gives
            /// "Kiosk.CheckoutPresentation.Panel", reported with saleId and invoice.
            /// </summary>
            internal async Task RunCleanup(Func<Task> cleanup, string component) { try { await cleanup(); } catch (Exception exception) { OblaRo.Core.PaidSaleDiagnostics.Report("Kiosk.CheckoutPresentation." + component, saleId, invoice, "Review", exception); } }
            /// <summary>
            /// Returns the field as it is when called, so a delegate made from this method sees a
            /// task assigned later.
            /// </summary>
            internal Task GetPanelShowing() => panelShowing;
            internal Task GetShowing() => showing;
        }
        /// <summary>
        /// One instance is shared through the closeout field of OpenRegisterScope and
        /// OpeningChangeScope, so page, disk, seed and amount are set once for both.
        /// </summary>
        private sealed class CloseoutScope
        {
            public Pos01Page page;
            public OblaRo.Core.CommercialNumberSeed seed;
            public OblaRo.Storage.SqliteSaleStore disk;
            public decimal amount;
            /// <summary>
            /// A new Guid is made on each call, so two calls reserve with different ids even when
            /// the seed is the same.
            /// </summary>
            internal OblaRo.Core.CommercialCloseoutNumber ReserveCloseout() => page.commercialNumbers.ReserveCloseout(System.Guid.NewGuid(), seed);
        }
        private sealed class OpenRegisterScope
        {
            public System.Threading.CancellationTokenSource timeout;
            public OblaRo.Core.CommercialCloseoutNumber number; public CloseoutScope closeout;
            /// <summary>
            /// Reads the seed with the token of timeout, so cancelling that source stops the read.
            /// </summary>
            internal System.Threading.Tasks.Task<OblaRo.Core.CommercialNumberSeed> ReadSeed() => closeout.page.ReadSaleNumberSeed(timeout.Token);
            /// <summary>
            /// number must already be assigned, for example from ReserveCloseout. The cashier id
            /// and opening amount come from the shared closeout.
            /// </summary>
            internal OblaRo.Core.CommercialRegister OpenRegister() => closeout.disk.OpenCommercialRegister(number, closeout.page.cashier.Id, closeout.amount);
        }
        private sealed class OpeningChangeScope
        {
            public OblaRo.Core.OpeningCashCommand request; public CloseoutScope closeout;
            internal OblaRo.Core.CommercialRegister ChangeOpening() => closeout.disk.ChangeCommercialOpening(request);
        }
        private sealed class TenderScope
        {
            public Pos01Page page; public OblaRo.Core.TenderKind kind; public string customName;
            /// <summary>
            /// Matches entries of the same kind whose Description differs from customName. With
            /// kind Cash and customName "Voucher", an entry Cash/"Bills" matches and an entry
            /// Cash/"Voucher" does not.
            /// </summary>
            internal bool Matches(OblaRo.Core.TenderEntry x) => x.Kind == kind && x.Description != customName;
        }
        private sealed class StoreCreditScope
        {
            public OblaRo.Core.StoreCreditNumberSeed creditSeed; public TenderScope tender;
            /// <summary>
            /// Uses session! and expects a current sale, since its header is passed along with
            /// creditSeed.
            /// </summary>
            internal OblaRo.Core.StoreCreditVoucher ReserveCredit() => tender.page.commercialNumbers.ReserveStoreCredit(tender.page.session!.Current.Header, creditSeed);
        }
        private sealed class RegisterCloseScope
        {
            public OblaRo.Storage.SqliteSaleStore disk;
            public System.Guid id; public OblaRo.Core.CommercialRegister selected;
            public OblaRo.Core.CommercialRegisterClose closed; public Pos01Page page;
            /// <summary>
            /// All readers use the same register id. ReadClose and RereadClose make the same disk
            /// call, so each one reads fresh state.
            /// </summary>
            internal OblaRo.Core.CommercialRegisterReport ReadReport() => disk.ReadCommercialReport(id);
            internal OblaRo.Core.CommercialRegisterClose ReadClose() => disk.ReadCommercialClose(id);
            internal OblaRo.Core.CommercialRegisterClose RereadClose() => disk.ReadCommercialClose(id);
            /// <summary>
            /// closed must be assigned before this runs, because its OperationId picks the
            /// delivery.
            /// </summary>
            internal OblaRo.Core.CommercialCloseoutDelivery ReadDelivery() => disk.ReadCloseoutDelivery(closed.OperationId);
            internal void CompleteQueuedClose() => disk.CompleteQueuedCloseLocally(id);
            internal void ReleaseDeferredClose() => disk.ReleaseDeferredCloseLocally(id);
        }
        private sealed class CloseCountScope
        {
            public Guid operation; public decimal? counted; public SyncCloseoutClientSettings queueClient; public RegisterCloseScope register;
            /// <summary>
            /// counted!.Value throws if no count was entered. selected.Revision is the revision
            /// sent with the freeze.
            /// </summary>
            internal OblaRo.Core.CommercialRegisterClose FreezeDeferred() => register.disk.FreezeDeferredCommercialClose(operation, register.id, register.selected.Revision, register.page.cashier.Id, counted!.Value);
        }
        private sealed class QueuedCloseScope
        {
            public OblaRo.Core.CloseoutDepartmentNames names; public CloseCountScope count;
            /// <summary>
            /// Same arguments as FreezeDeferred, plus the queue client's peer id, the department
            /// names and a fixed true.
            /// </summary>
            internal OblaRo.Core.CommercialRegisterClose FreezeQueued() => count.register.disk.FreezeQueuedCommercialClose(count.operation, count.register.id, count.register.selected.Revision, count.register.page.cashier.Id, count.counted!.Value, count.queueClient.Peer.ClientId, names, true);
        }
        private sealed class SavedSaleScope
        {
            public Guid saleId; public string invoice; public Pos01Page page;
            internal OblaRo.Core.SaleFinalization ReadFinalization() => page.store.ReadFinalization(saleId);
            /// <summary>
            /// Checks three things: the page is active, the session's current sale id equals
            /// saleId, and its status is "TenderSettled" or "CashSettled". If session is null, ?.
            /// makes the id comparison false before Status is read.
            /// </summary>
            internal bool IsCurrentSettledSale() => page.active && page.session?.Current.Header.SaleId == saleId && page.session.Current.Header.Status is "TenderSettled" or "CashSettled";
            /// <summary>
            /// Throws SaleConflictException instead of returning a message when the settled sale is
            /// no longer current.
            /// </summary>
            internal async Task StartNextSale() { if (!IsCurrentSettledSale()) throw new SaleConflictException("The completed sale changed."); await page.StartNextSavedSale(saleId, invoice); }
            /// <summary>
            /// The sale is checked again after Authorize because authorization awaits, and the
            /// current sale can change meanwhile. Without the second check the drawer could open
            /// for another sale.
            /// </summary>
            internal async Task<string> OpenDrawer() { if (!IsCurrentSettledSale()) return "This receipt is no longer the current sale."; if (!await page.Authorize(PosOperation.OpenCashDrawer)) return "Open drawer cancelled."; return IsCurrentSettledSale() ? await page.SendCashDrawerCommand() : "The sale changed; the drawer command was not sent."; }
            /// <summary>
            /// Uses the same double check as OpenDrawer, so a receipt is printed only if saleId is
            /// still the settled current sale after authorization.
            /// </summary>
            internal async Task<string> PrintReceipt() { if (!IsCurrentSettledSale()) return "This receipt is no longer the current sale."; if (!await page.Authorize(PosOperation.PrintReceipt)) return "Print receipt cancelled."; return IsCurrentSettledSale() ? await page.PrintSavedReceipt(saleId) : "The sale changed; the receipt was not printed."; }
        }
        private sealed class ReceiptScope
        {
            public Guid id; public Pos01Page page;
            internal OblaRo.Core.CommercialReceipt ReadReceipt() => page.store.ReadCommercialReceipt(id);
            internal OblaRo.Core.CommercialSalePosting ReadPosting() => page.store.ReadPosting(id);
            internal bool IsQueued() => page.store.IsCommercialSaleQueued(id);
            /// <summary>
            /// True when either deferred details or a deferred receipt exist for the id.
            /// </summary>
            internal bool HasDeferred() => page.store.HasDeferredDetails(id) || page.store.HasDeferredReceipt(id);
        }
        private sealed class KioskCatalogScope { public CancellationToken ct; public Pos01Page page; }
        private sealed class CategoryScope
        {
            public int? section; public KioskCatalogScope catalog;
            internal bool IsSection(KioskCategory x) => x.Id == section;
            /// <summary>
            /// Uses the caller's token rather than catalog.ct, so each page read can be cancelled
            /// on its own.
            /// </summary>
            internal Task<OblaRo.Core.PosProductSearchPage> ReadPage(int rawPage, System.Threading.CancellationToken token) => catalog.page.KioskCatalogPage(section, rawPage, token);
            /// <summary>
            /// Menus are matched against the negated section: section 5 matches a menu whose Id is
            /// -5.
            /// </summary>
            internal bool IsMenu(OblaRo.Core.PosMenu x) => x.Id == (section is null ? null : -section);
        }
        private sealed class ModifierGroupScope
        {
            public System.Collections.Generic.Dictionary<string, string> images; public System.Collections.Generic.IReadOnlyDictionary<string, decimal> extraPrices; public KioskCatalogScope catalog;
            /// <summary>
            /// Builds an anonymous object tree for one modifier group and awaits nested groups
            /// depth first. The images dictionary is shared across the recursion, so each image
            /// name is loaded once.
            /// </summary>
            internal async System.Threading.Tasks.Task<object> BuildGroup(OblaRo.Core.PosModifierGroup group)
            {
                var options = new List<object>();
                foreach (var option in group.Options)
                {
                    // A null image name is keyed as "". A blank name is cached as "" without a
                    // load, so later options with no image skip KioskImage.
                    if (!images.TryGetValue(option.Image ?? "", out var image))
                    {
                        image = string.IsNullOrWhiteSpace(option.Image) ? "" : await catalog.page.KioskImage(option.Image, catalog.ct, false);
                        images[option.Image ?? ""] = image;
                    }
                    var children = new List<object>();
                    // Recursion depth follows the nesting of option groups.
                    foreach (var child in option.Groups)
                        children.Add(await BuildGroup(child));
                    // Price shows "Included" for zero, otherwise "+" and the money text.
                    // ExtraPrice uses option.Price when it is positive, otherwise the extraPrices
                    // entry. With Price 0 and extra 0.50, Price is "Included" and ExtraPrice is
                    // "+" plus Money(0.50). A key missing from extraPrices gives "Extra price
                    // unavailable".
                    options.Add(new
                    {
                        option.Key,
                        option.Name,
                        option.Default,
                        option.Locked,
                        Image = image,
                        Price = option.Price == decimal.Zero ? "Included" : ("+" + OblaRo.Core.KioskPresentation.Money(option.Price)),
                        HasPrice = extraPrices.ContainsKey(option.Key),
                        ExtraPrice = extraPrices.TryGetValue(option.Key, out var extra) ? ("+" + OblaRo.Core.KioskPresentation.Money(option.Price > decimal.Zero ? option.Price : extra)) : "Extra price unavailable",
                        Groups = children
                    });
                }
                // ReplacesOthers is true only when XtraAdons equals 1.
                return new
                {
                    group.Key,
                    group.Name,
                    group.Minimum,
                    group.Maximum,
                    group.Single,
                    group.AutoAdvance,
                    ReplacesOthers = (group.XtraAdons == 1),
                    Options = options
                };
            }
        }
        private sealed class ReceiptLinesScope
        {
            public OblaRo.Core.DetailLine[] lines;
            /// <summary>
            /// Children are every line with a non-empty ModifierParentId whose ModifierRootId is
            /// this line. Nested modifiers at any depth are listed flat under the root, and the
            /// whole array is scanned for each line described.
            /// </summary>
            internal object Describe(OblaRo.Core.DetailLine x) => new { x.LineId, Image = x.Imagen ?? "", Children = lines.Where(c => c.ModifierParentId != System.Guid.Empty && c.ModifierRootId == x.LineId).Select(c => new { Label = OblaRo.Core.KioskPresentation.ModifierLabel(c), Image = c.Imagen ?? "" }).ToArray() };
        }
        private sealed class ProductScope
        {
            public PosProduct product; public Pos01Page page; public PosModifierCatalog modifiers;
            public IReadOnlyDictionary<string, int> kioskModifierQuantities;
            public IReadOnlyList<string> modifierChoices; public IReadOnlyDictionary<string, decimal> kioskExtraPrices;
            public int? kioskQuantity;
            /// <summary>
            /// The predicates compare against the product's TareId, DepositId and Section for
            /// lookups in the container and surcharge lists.
            /// </summary>
            internal bool IsTare(OblaRo.Core.ContainerTare x) => x.Id == product.TareId;
            internal bool IsDeposit(OblaRo.Core.ContainerDeposit x) => x.Id == product.DepositId;
            internal bool IsSurcharge(OblaRo.Core.SectionSurcharge x) => x.Section == product.Section;
            /// <summary>
            /// Reads the page's gross weight at call time, not when the scope was filled.
            /// </summary>
            internal decimal? CurrentWeight() => page.CurrentDeviceGrossWeight;
            /// <summary>
            /// Compares the product Id, not LineId, so every line of this product matches.
            /// </summary>
            internal bool IsProductLine(OblaRo.Core.DetailLine x) => x.Id == product.Id;
        }
        private sealed partial class abn
        {
            public PosInstallation config; public DetailLine item; public decimal quantity;
            public PosSplitOffer? splitOffer; public PosSplitOffer? configuredOffer;
            public Guid? acceptedId; public int splitUnits; public bool special; public PosMenuNote? note;
            public ProductScope productScope; public bool acceptedLiveWeight; public DetailLine? added; public Func<DetailLine, bool> lineFilter;
            /// <summary>
            /// Resolves the product's image against the installation's ImageRoot.
            /// </summary>
            internal string? ResolveImage() => ProductImages.Resolve(config.ImageRoot, productScope.product.Image);
            /// <summary>
            /// False when acceptedId is null. Otherwise it matches only the line whose LineId
            /// equals it. IsAcceptedLine below tests the same thing.
            /// </summary>
            internal bool IsAccepted(DetailLine x) => acceptedId is { } accepted && x.LineId == accepted;
            internal bool IsAcceptedLine(DetailLine x) => acceptedId is { } accepted && x.LineId == accepted;
        }
    }
}
