/*
 * Holds a product's attributes and five priced presentation levels. Presentation picks which level
 * applies, and Line copies the product, a quantity, a price, a presentation and an optional
 * deposit into a DetailLine.
 */
using System.Collections.Generic;

namespace OblaRo.Core;

// Immutable product with up to five presentations; one level is active when building a sale line.
public sealed record PosProduct(
    int Id, string Barcode, string Name, int Department, int Section, int Category, decimal Cost,
    IReadOnlyList<ItemPresentation> Presentations, int Foodstamp, int Wic, int Deli,
    bool AskQuantity, bool AskPrice, bool Controlled, int Tax1, int Tax2, int Tax3, int Tax4, int Tax5,
    int Mix, int DepositId, int TareId, bool Rename, int MinimumAge, decimal SectionCharge, bool HasOffer,
    int SelectedPresentation = 0, decimal? EmbeddedPrice = null, string Image = "", int PointBonus = 0,
    int Kitchen = 0, int Vendor = 0, int Division = 0, int Family = 0, int NoDiscount = 0)
{
    /// <summary>
    /// Line copies this to CreditPrice and, only when it is set, uses level one's Price as
    /// CreditPriceBase.
    /// </summary>
    public decimal? Fprice1 { get; init; }
    public int Bar { get; init; }
    public bool DepartmentTouchVisible { get; init; }
    public bool SectionTouchVisible { get; init; }
    /// <summary>
    /// A SelectedPresentation of 2 to 5 wins if the product is uncontrolled and that level's Price
    /// is nonzero; otherwise, with no selection and no asked quantity or price, station level 2 to
    /// 5 applies, reverting to level one if its Vprice is zero; otherwise a new presentation is
    /// built from level one's Price.
    /// </summary>
    public ItemPresentation Presentation(int stationLevel) =>
        SelectedPresentation is >= 2 and <= 5 && !Controlled && Presentations[SelectedPresentation - 1].Price != 0m
            ? Presentations[SelectedPresentation - 1]
        : stationLevel is >= 2 and <= 5 && !AskQuantity && !AskPrice && SelectedPresentation == 0
            ? Presentations[stationLevel - 1].Vprice == 0 ? Presentations[0] : Presentations[stationLevel - 1]
            : new ItemPresentation(Presentations[0].Price, Presentations[0].Price, 1, "");

    /// <summary>
    /// Needs at least five presentations. Deli 0 keeps Qty as quantity, otherwise Qty is 1; Totitem
    /// is 1 only for Deli 1, else the truncated quantity, so 2.5 gives 2. A null deposit leaves
    /// deposit units and value at zero.
    /// </summary>
    public DetailLine Line(decimal quantity, decimal price, ItemPresentation presentation, ContainerDeposit? deposit = null) => new()
    {
        Id = Id, Barcode = Barcode, Descrip = $"{presentation.Name} {Name}".Trim(), Depart = Department,
        Section = Section, Category = Category, Cost = Cost, Cant = quantity,
        Qty = Deli == 0 ? quantity : decimal.One, Totitem = Deli == 1 ? 1 : (int)quantity, Price = price,
        Vprice = presentation.Vprice, Price1 = Presentations[0].Price, Price2 = Presentations[1].Price,
        Price3 = Presentations[2].Price, Price4 = Presentations[3].Price, Price5 = Presentations[4].Price,
        Qtymulti = presentation.Units, Fs = Foodstamp, Wic = Wic, Deli = Deli, Tax1 = Tax1, Tax2 = Tax2,
        Tax3 = Tax3, Tax4 = Tax4, Tax5 = Tax5, Icontrol = Controlled ? 1 : 0, Ask_price = AskPrice ? 1 : 0,
        Nosaver = 1, Typetrans = 1, Apladj = quantity, Idcontdep = DepositId, Qtcontdep = deposit?.Units ?? 0,
        Vcontdep = deposit?.Price ?? 0m, Mixmatch = Mix, Imagen = Image, Pointbonus = PointBonus,
        Kitchen = Kitchen, Bar = Bar, Vendor = Vendor, Division = Division, Family = Family,
        Nondisc = NoDiscount, CreditPrice = Fprice1, CreditPriceBase = Fprice1 is null ? null : Presentations[0].Price,
        Addplustax = TareId
    };
}
