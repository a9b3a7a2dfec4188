/*
 * Picks the Guest for new entries: a payment group's Guest overrides the selection and must lie in
 * 0 to 99.
 */
namespace OblaRo.Core;

public static class RestaurantGuestSelection
{
    public static int ForEntry(SaleSnapshot sale, int selected)
    {
        var guest = sale.Header.GuestPaymentGroup?.Guest ?? selected;
        if (guest is < 0 or > 99)
            throw new InvalidDataException("The selected Guest is invalid.");
        return guest;
    }
}
