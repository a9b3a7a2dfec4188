/*
 * Defines the command that saves an unpaid sale into the original order format, its acknowledged
 * form, and the checks both must pass. LegacyOrderSaves.Validate checks the identity, the unpaid
 * state, the kitchen row list, any new order reservation, and the header and item fields the
 * format can hold. SavedOriginalOrder pairs a command with the acknowledged origin. It rebuilds
 * the sale with that origin and limits kitchen preparation to the requested rows.
 */
namespace OblaRo.Core;

/// <summary>Validated command for saving a current unpaid sale to the original order.</summary>
public sealed record LegacyOrderSaveCommand(Guid Id, SaleSnapshot Sale, DateTimeOffset RequestedAt)
{
    /// <summary>Present only when this acknowledgment may create the original order row.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public LegacyNamedOrderOrigin? NewOrder { get; init; }
    /// <summary>The exact original order that this snapshot updates.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public LegacyNamedOrderOrigin Original =>
        NewOrder ?? Sale.Header.LegacyOrder ?? throw new InvalidOperationException("No original order is open.");
}

/// <summary>A local predecessor whose exact original order head/rows are known.</summary>
public sealed record SavedOriginalOrder(LegacyOrderSaveCommand Command, LegacyNamedOrderOrigin Origin)
{
    /// <summary>
    /// The acknowledged Origin replaces whatever origin the submitted sale carried.
    /// </summary>
    public SaleSnapshot Snapshot => Command.Sale with { Header = Command.Sale.Header with { LegacyOrder = Origin } };
    /// <summary>
    /// Kitchen printing happens for a new order, or when specific kitchen lines were requested, as
    /// Append does.
    /// </summary>
    public bool PrintKitchenOnSave => Command.NewOrder is not null || Command.Sale.Header.OrderKitchenLines is not null;

    /// <summary>Command data exposing only rows explicitly requested for this transmission.</summary>
    public SaleSnapshot PreparationSnapshot
    {
        get
        {
            var requested = Command.Sale.Header.OrderKitchenLines;
            // When no rows are requested, every row is sent as is; otherwise unrequested rows get
            // Kitchen and Bar set to 0.
            return requested is null ? Snapshot : Snapshot with
            {
                Lines = Snapshot.Lines.Select(x => requested.Contains(x.LineId)
                    ? x : x with { Kitchen = 0, Bar = 0 }).ToArray()
            };
        }
    }

    public void Validate()
    {
        LegacyOrderSaves.Validate(Command);
        LegacyNamedOrders.ValidateOrigin(Origin);
        // Apart from SourceHash and Rows, the origin must equal the command's original, and Rows
        // must equal the count of non-draft lines.
        if (Origin with { SourceHash = Command.Original.SourceHash, Rows = Command.Original.Rows } != Command.Original
            || Origin.Rows != Command.Sale.Lines.Count(x => x.Borrador == 0))
            throw new SaleConflictException("The saved order acknowledgment does not match its submitted items.");
    }
}

/// <summary>Validation for the exact unpaid order row and item rows OblaRo can represent.</summary>
public static class LegacyOrderSaves
{
    public static void Validate(LegacyOrderSaveCommand command)
    {
        // An empty id or an unset request time rejects the command before anything else is
        // checked.
        if (command.Id == Guid.Empty || command.RequestedAt == default)
            throw new ArgumentException("The saved order operation is invalid.");
        var sale = command.Sale;
        LegacyNamedOrders.ValidateOrigin(command.Original);
        SuspendedSaleRules.RequireUnpaid(sale);
        // A kitchen line list is only allowed on an open original order, with no repeated ids and
        // each id present among the lines.
        if (sale.Header.OrderKitchenLines is { } requested &&
            (sale.Header.LegacyOrder is null || requested.Distinct().Count() != requested.Count ||
            requested.Any(id => !sale.Lines.Any(x => x.LineId == id))))
            throw new InvalidDataException("The additional kitchen items do not belong to this order.");
        // A new order reservation is only allowed when no original order is open, and its row
        // count must equal the non-draft lines.
        if (command.NewOrder is { } newOrder &&
            (sale.Header.LegacyOrder is not null || newOrder.SourceHash != new string('0', 64) ||
            newOrder.Rows != sale.Lines.Count(x => x.Borrador == 0)))
            throw new InvalidOperationException("The new order reservation does not match these items.");
        if (sale.Header.TransactionType != TransactionType.Sale || sale.Header.Order is not null ||
            sale.Lines.Count(x => x.Borrador == 0) is < 1 or > 10_000)
            throw new InvalidOperationException("An unpaid original order with items is required.");
        // Non-kiosk sales must be Counter sales with no customer, loyalty or store credit. No
        // non-draft row may carry Cparent, coupon, discount, Tcontdep or Tweight values.
        if (!sale.Header.KioskOrder
            && (sale.Header.Service != SaleService.Counter || sale.Header.Customer is not null ||
            sale.Header.Loyalty is not null || sale.Header.StoreCredit is not null
            || sale.Lines.Any(x => x.Borrador == 0 && (x.Cparent.Length > 0 || x.Coupon != 0 || x.Discamt != 0 || x.Tcontdep != 0 || x.Tweight != 0))))
            throw new InvalidOperationException("This order includes notes, selections or adjustments that the saved order format cannot retain. Complete this checkout to preserve them.");
        // The encoded result is not used here.
        if (sale.Header.KioskOrder) KioskOrders.Encode(sale);
        // The length limits are 16 for Barcode and Parent and 50 for Descrip.
        if (sale.Lines.Any(x => x.Borrador == 0 && (x.Id < 1 || x.Cant <= 0 || x.Refund != 0 || x.Barcode.Length > 16 || x.Parent.Length > 16 || x.Descrip.Length > 50)))
            throw new InvalidOperationException("An item cannot be saved in the existing original order fields.");
    }
}
