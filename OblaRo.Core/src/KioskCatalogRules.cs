/*
 * Non-kiosk installations allow every product, while kiosks allow only touch-visible non-deli
 * products outside the payin, payout and coupon departments.
 */
namespace OblaRo.Core;

public static class KioskCatalogRules
{
    public static bool Allowed(PosProduct product, PosInstallation installation) =>
        !installation.Kiosk || product.DepartmentTouchVisible && product.SectionTouchVisible &&
        product.Deli == 0 &&
        product.Department != installation.PayinDepartment &&
        product.Department != installation.PayoutDepartment &&
        product.Department != installation.CouponDepartment;
}
