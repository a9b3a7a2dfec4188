/*
 * Maps each tender kind to one of the hide flags set on the record.
 */
namespace OblaRo.Core;

public sealed record PosTenderVisibility(bool HideCredit = false, bool HideDebit = false,
    bool HideWic = false, bool HideEbtFood = false, bool HideEbtCash = false,
    bool HideGift = false, bool HideCheck = false, bool HideAccount = false,
    bool HideCustom = false, bool EwicEnabled = false) {
    /// <summary>
    /// Ewic and Wic share HideWic, and any kind not listed here is never hidden.
    /// </summary>
    public bool Hidden(TenderKind kind) => kind switch {
        TenderKind.Credit => HideCredit,
        TenderKind.Debit => HideDebit,
        TenderKind.EbtCash => HideEbtCash,
        TenderKind.EbtFood => HideEbtFood,
        TenderKind.Gift => HideGift,
        TenderKind.Check => HideCheck,
        TenderKind.Account => HideAccount,
        TenderKind.Ewic or TenderKind.Wic => HideWic,
        TenderKind.Custom => HideCustom,
        _ => false
    };
}
