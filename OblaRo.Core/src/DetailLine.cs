/*
 * Holds one detail line as an immutable record whose properties are set only at creation, through
 * object initializers, with-expressions or System.Text.Json deserialization. Most properties are
 * always written to JSON. The attributed ones are left out of written JSON when they hold their
 * default or null, and on reading, an absent property keeps its default. Because it is a record,
 * two instances compare equal only when every property matches, LineId included.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Core;

/// <summary>
/// Sealed, so no derived type can change its equality or copying. A with-expression copies every
/// property, LineId too, so a modified copy keeps the same LineId unless it is set again.
/// </summary>
public sealed record DetailLine
{
    /// <summary>
    /// Skipped on write when it holds the enum's default, the member whose underlying value is
    /// zero. Reading JSON without it yields that same value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public DepartmentCashDirection DepartmentCash { get; init; }

    /// <summary>
    /// Written only when true, since false is the default and is skipped.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DepartmentCoupon { get; init; }

    /// <summary>
    /// A null value is not written, and any set value is written with its offset.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? AgeAuthorizedAt { get; init; }
    /// <summary>
    /// Each new instance gets a fresh random Guid, including one deserialized from JSON that lacks
    /// this property. JSON that carries it replaces the generated value, so the id survives a round
    /// trip.
    /// </summary>
    public Guid LineId { get; init; } = Guid.NewGuid();
    public int Noline { get; init; }
    public int Typetrans { get; init; }
    public int Id { get; init; }
    /// <summary>
    /// String properties start as empty text rather than null, so a line built without them holds
    /// empty strings.
    /// </summary>
    public string Barcode { get; init; } = string.Empty;
    public string Descrip { get; init; } = string.Empty;
    public int Totitem { get; init; }
    public decimal Cant { get; init; }
    public decimal Qty { get; init; }
    public decimal Cost { get; init; }
    public decimal Costext { get; init; }
    public decimal Price { get; init; }
    public decimal Priceext { get; init; }
    public decimal Vprice { get; init; }
    public decimal Vpriceext { get; init; }
    public decimal Vpriceext1 { get; init; }
    public decimal Discount { get; init; }
    public decimal Discamt { get; init; }
    public decimal Discountp { get; init; }
    public decimal Coupon { get; init; }
    public string Nte { get; init; } = string.Empty;
    public int Taxable { get; init; }
    public decimal Taxrate { get; init; }
    public decimal Taxvalue { get; init; }
    public decimal Nonvat { get; init; }
    public decimal Vat { get; init; }
    public int Fs { get; init; }
    public int Wic { get; init; }
    public int Deli { get; init; }
    public int Icontrol { get; init; }
    public int Nondisc { get; init; }
    public int Depart { get; init; }
    public int Section { get; init; }
    public int Category { get; init; }
    public int Vendor { get; init; }
    public int Division { get; init; }
    public int Family { get; init; }
    public decimal Fsvalue { get; init; }
    public decimal Wicvalue { get; init; }
    public decimal Price1 { get; init; }
    public decimal Price2 { get; init; }
    public decimal Price3 { get; init; }
    public decimal Price4 { get; init; }
    public decimal Price5 { get; init; }
    public decimal Discount1 { get; init; }
    public decimal Discount2 { get; init; }
    public decimal Discount3 { get; init; }
    public decimal Discount4 { get; init; }
    public decimal Discmngr { get; init; }
    /// <summary>
    /// These nullable dates have no JsonIgnore attribute, so a null is still written to JSON as an
    /// explicit null.
    /// </summary>
    public DateOnly? Dstart3 { get; init; }
    public DateOnly? Dend3 { get; init; }
    public DateOnly? Dstart4 { get; init; }
    public DateOnly? Dend4 { get; init; }
    public decimal Taxvalue1 { get; init; }
    public decimal Taxvalue2 { get; init; }
    public decimal Taxvalue3 { get; init; }
    public decimal Taxvalue4 { get; init; }
    public decimal Taxvalue5 { get; init; }
    public int Borrador { get; init; }
    public int Pointbonus { get; init; }
    public int Kit { get; init; }
    public string Imagen { get; init; } = string.Empty;
    public string Serial { get; init; } = string.Empty;
    public decimal Salecomm { get; init; }
    public string Splitprice { get; init; } = string.Empty;
    public int Mixmatch { get; init; }
    public int Addplustax { get; init; }
    public string Parent { get; init; } = string.Empty;
    public string Cparent { get; init; } = string.Empty;
    public int Nparent { get; init; }
    public int Kitchen { get; init; }
    public int Bar { get; init; }
    public decimal Minpur3 { get; init; }
    public decimal Minpur4 { get; init; }
    public decimal Limpur3 { get; init; }
    public decimal Limpur4 { get; init; }
    public int Deal { get; init; }
    public int Refund { get; init; }
    public decimal Lottery { get; init; }
    public int Qtymulti { get; init; }
    public int Priority { get; init; }
    public int Nosaver { get; init; }
    public int Kds { get; init; }
    public string Kdsdescrip { get; init; } = string.Empty;
    public int Condiment { get; init; }
    public int Ask_price { get; init; }
    public decimal Taxable1 { get; init; }
    public decimal Taxable2 { get; init; }
    public decimal Taxable3 { get; init; }
    public decimal Taxable4 { get; init; }
    public decimal Taxable5 { get; init; }
    public decimal Nonetax { get; init; }
    public int Tax1 { get; init; }
    public int Tax2 { get; init; }
    public int Tax3 { get; init; }
    public int Tax4 { get; init; }
    public int Tax5 { get; init; }
    public decimal Taxrate1 { get; init; }
    public decimal Taxrate2 { get; init; }
    public decimal Taxrate3 { get; init; }
    public decimal Taxrate4 { get; init; }
    public decimal Taxrate5 { get; init; }
    public decimal Tweight { get; init; }
    public int Idcontdep { get; init; }
    public int Qcontdep { get; init; }
    public int Qtcontdep { get; init; }
    public decimal Vcontdep { get; init; }
    public decimal Tcontdep { get; init; }
    public decimal Bogo { get; init; }
    public decimal Bogor { get; init; }
    public string Aplid { get; init; } = string.Empty;
    public string Aplno { get; init; } = string.Empty;
    public string Aplcat { get; init; } = string.Empty;
    public string Aplsub { get; init; } = string.Empty;
    public string Aplunit { get; init; } = string.Empty;
    public string Aplsize { get; init; } = string.Empty;
    public string Aplcatname { get; init; } = string.Empty;
    public string Aplsubname { get; init; } = string.Empty;
    public string Aplname { get; init; } = string.Empty;
    public decimal Aplvalue { get; init; }
    public decimal Aplcant { get; init; }
    public decimal Apladj { get; init; }
    public DateOnly? Apldstart { get; init; }
    public DateOnly? Apldend { get; init; }
    public string Aplind { get; init; } = string.Empty;
    public int Aplnoline { get; init; }
    public string Aplnte { get; init; } = string.Empty;

    /// <summary>
    /// Null is skipped on write but 0 is still written, so null and 0 stay distinguishable after a
    /// round trip.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? KitchenDisplayKitchen { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? KitchenDisplayBar { get; init; }

    /// <summary>
    /// Zero is skipped on write and comes back as zero on reading, so a stored zero and an absent
    /// value cannot be told apart.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int RestaurantGuest { get; init; }

    /// <summary>
    /// Nullable, so an unset value stays distinct from zero. This property and CreditPriceBase are
    /// written only when they hold a value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? CreditPrice { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? CreditPriceBase { get; init; }

    /// <summary>
    /// Guid.Empty is the default and is not written, so a line without a value here serializes
    /// without the property and reads back as Guid.Empty.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Guid ModifierRootId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Guid ModifierParentId { get; init; }

    /// <summary>
    /// Only null is skipped on write, so an empty string is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ModifierOptionKey { get; init; }

    /// <summary>
    /// Written only when true, and a line read from JSON without it is false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ModifierRemovedByEdit { get; init; }
}
