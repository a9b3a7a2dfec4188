/*
 * Checks lottery ticket data, expands a received book into one ticket record per number, and
 * builds a plain-text inventory report. Expand passes every ticket it creates through Validate.
 * Report groups the stored tickets by game, book, description and value, and counts the sales that
 * fall in a date range.
 */
using System.Globalization;
using System.Text;

namespace OblaRo.Core;

public sealed record LotteryBatch(
    Guid Id,
    int Station,
    int Cashier,
    DateTimeOffset OpenedAt,
    IReadOnlyList<LotteryTicket> Tickets,
    bool Closed = false)
{
    /// <summary>
    /// Sums every ticket's value on each read, and an empty batch totals 0.
    /// </summary>
    public decimal Total => Tickets.Sum(x => x.Value);
}

public sealed record LotteryStock(IReadOnlyList<LotteryTicket> Tickets);

public static class LotteryInventory
{
    public static string Barcode(string value)
    {
        string text = value.Trim();
        // Accepts only 14 to 17 ASCII digits after trimming, so a 13-digit scan or one with a
        // space inside throws.
        if (text.Length is < 14 or > 17 || text.Any(c => c is < '0' or > '9')) {
            throw new ArgumentException("Scan the ticket's 14 to 17 digit barcode.");
        }
        // Keeps only the first 14 digits, so a 17-digit scan such as 12345678901234567 becomes
        // 12345678901234.
        return text[..14];
    }

    private static bool Digits(string value, int length)
        => value.Length == length && value.All(c => c is >= '0' and <= '9');

    public static void Validate(LotteryTicket ticket)
    {
        // Availability and sale date must agree: an available ticket has no SoldOn, and a sold
        // ticket has one. Values may have at most two decimals, so 1.005 fails because rounding
        // changes it.
        if (!Digits(ticket.Game, 4) || !Digits(ticket.Book, 7) || !Digits(ticket.Number, 3) ||
            string.IsNullOrWhiteSpace(ticket.Description) || ticket.Description.Length > 40 ||
            ticket.Description.Any(char.IsControl) || ticket.Value <= 0 || ticket.Value > 100000000.00m ||
            ticket.Value != decimal.Round(ticket.Value, 2) || ticket.Available && ticket.SoldOn is not null ||
            !ticket.Available && ticket.SoldOn is null) {
            throw new ArgumentException("The ticket number, value or inventory status is invalid.");
        }
    }

    public static IReadOnlyList<LotteryTicket> Expand(LotteryBook book)
    {
        if (book.First is < 0 or > 999 || book.Last < book.First || book.Last > 999 ||
            book.ReceivedOn == default) {
            throw new ArgumentException("Enter a ticket range from 000 to 999, with the last ticket after the first.");
        }
        // Ticket numbers are zero-padded to three digits, so First 5 and Last 7 give 005, 006 and
        // 007, all available and unsold.
        var tickets = Enumerable.Range(book.First, book.Last - book.First + 1)
            .Select(number => new LotteryTicket(
                book.Game,
                book.Book,
                number.ToString("000", CultureInfo.InvariantCulture),
                book.Description.Trim(),
                book.Value,
                book.ReceivedOn.Date,
                null,
                true))
            .ToArray();
        // Any invalid ticket throws here, so the caller gets either the whole book or nothing.
        foreach (LotteryTicket ticket in tickets) {
            Validate(ticket);
        }
        return tickets;
    }

    public static string Report(LotteryStock stock, DateTime from, DateTime through)
    {
        if (through.Date < from.Date) {
            throw new ArgumentException("The report dates are invalid.");
        }
        var text = new StringBuilder("LOTTERY INVENTORY\n");
        text.AppendLine(
            from.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + " - " +
            through.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
        text.AppendLine("Ticket tracking. Review POS cash separately.\n");
        decimal value = 0m;
        int sold = 0;
        foreach (var group in stock.Tickets
            .GroupBy(x => new { x.Game, x.Book, x.Description, x.Value })
            .OrderBy(x => x.Key.Game)
            .ThenBy(x => x.Key.Book)) {
            // Sold counts only tickets whose sale date falls inside the inclusive range, while
            // Available counts every unsold ticket regardless of dates.
            int groupSold = group.Count(x => !x.Available && x.SoldOn?.Date >= from.Date &&
                x.SoldOn?.Date <= through.Date);
            int available = group.Count(x => x.Available);
            // A group with no sales in range and nothing on hand is left out of the report.
            if (groupSold == 0 && available == 0) {
                continue;
            }
            text.AppendLine(group.Key.Description);
            text.AppendLine($"{group.Key.Game}-{group.Key.Book}  ${group.Key.Value.ToString("0.00", CultureInfo.InvariantCulture)}");
            text.AppendLine($"Sold: {groupSold}  Available: {available}  Value: ${(groupSold * group.Key.Value).ToString("0.00", CultureInfo.InvariantCulture)}");
            sold += groupSold;
            // The totals cover sold tickets only, so three tickets sold at 5.00 add 15.00.
            value += groupSold * group.Key.Value;
        }
        text.AppendLine($"\nSold tickets: {sold}\nTicket value: ${value.ToString("0.00", CultureInfo.InvariantCulture)}");
        return text.ToString();
    }
}
