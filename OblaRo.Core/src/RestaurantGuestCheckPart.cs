/*
 * Holds an original kitchen order's identity, validated on request, and pairs a Guest number with
 * a sale snapshot.
 */
using System.Linq;
using System.IO;

namespace OblaRo.Core;

/// <summary>
/// Immutable identity of the original kitchen order.
/// </summary>
public sealed record RestaurantKitchenOrigin(
    string OrderId,
    string OrderNumber,
    string CheckName,
    DateTimeOffset CreatedAt)
{
    public void Validate()
    {
        if (!Text(OrderId, 256, false) || !Text(OrderNumber, 256, false) ||
            !Text(CheckName, 40, true) || CreatedAt == default)
        {
            throw new InvalidDataException("The original kitchen order identity is invalid.");
        }
    }

    /// <summary>
    /// Null fails; blank passes only when empty is allowed, so OrderId and OrderNumber need content
    /// while CheckName may be empty.
    /// </summary>
    private static bool Text(string text, int max, bool empty) =>
        text != null && text.Length <= max &&
        (empty || !string.IsNullOrWhiteSpace(text)) &&
        !text.Any(char.IsControl);
}

public sealed record RestaurantGuestCheckPart(int Guest, SaleSnapshot Sale);
