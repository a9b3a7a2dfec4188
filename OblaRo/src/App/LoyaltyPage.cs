/*
 * Shows a modal summary of a sale's loyalty member and reports which button the cashier pressed.
 * The constructor reads the member, balance and reward figures from the sale snapshot and builds
 * the card once, so the page does not refresh if the sale changes while it is open. Each button
 * goes through Finish, which dismisses the modal and then completes Answer. Closing the modal any
 * other way completes Answer with Close instead.
 */
using System.Globalization;
using OblaRo.Core;

namespace OblaRo.App;

/// <summary>The choice made on the loyalty page.</summary>
internal enum LoyaltyAction { Close, Redeem, FindMember, RemoveMember, CreateMember, EditMember }

internal sealed class LoyaltyPage : PosModalView
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer does not resume inside
    /// TrySetResult on the caller's stack.
    /// </summary>
    private readonly TaskCompletionSource<LoyaltyAction> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set by whichever of Finish or OnClosed runs first, so only one of them decides the answer.
    /// </summary>
    private bool closing;

    public Task<LoyaltyAction> Answer => answer.Task;

    public LoyaltyPage(SaleSnapshot sale, bool commercial = false)
    {
        var member = sale.Header.Loyalty;
        var earned = PosLoyalty.Calculate(sale);
        var redeemed = PosLoyalty.Redeemed(sale);
        var card = new VerticalStackLayout { Padding = 25, Spacing = 18 };
        card.Add(PosTheme.Text("Point Reward", 28, "#FFFFFF", true));
        card.Add(PosTheme.Text(member?.Member.Name ?? "Choose a loyalty member", 25, "#D9F1FF", true));
        if (member is not null)
        {
            card.Add(PosTheme.Text($"Member #{member.Member.Id}  ·  {member.Member.Phone}\nCard: {member.Member.Card}", 17, "#A8C8DE"));
            card.Add(PosTheme.Text("Available rewards", 16, "#A8C8DE"));
            // The balance shown subtracts what this sale already redeemed and never goes below
            // zero: a balance of 12.50 with 15.00 redeemed shows 0.00.
            card.Add(PosTheme.Text((member.ObservedBalance is { } balance
                ? Math.Max(0m, balance - redeemed).ToString("0.00", CultureInfo.InvariantCulture)
                : "Balance unavailable"), 35, "#FFFFFF", true));
            card.Add(PosTheme.Text("Checked " + member.CheckedAt.ToLocalTime().ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture), 14, "#A8C8DE"));
            card.Add(PosTheme.Text("Estimated rewards to earn: " + PosLoyalty.ReceiptCredit(sale).ToString("0.00", CultureInfo.InvariantCulture), 19, "#69D4B5", true));
            if (redeemed > 0m)
            {
                card.Add(PosTheme.Text("Applied to this sale: " + redeemed.ToString("0.00", CultureInfo.InvariantCulture),
                    17, "#A8C8DE"));
            }
            // Only commercial pages show this note, and only when the sale's calculated earning is
            // negative.
            if (commercial && earned.Earned < 0m)
            {
                card.Add(PosTheme.Text("This return does not deduct rewards from the member's balance.",
                    16, "#A8C8DE"));
            }
        }
        else
        {
            card.Add(PosTheme.Text("Search by name, 10-digit phone number or 12-digit loyalty card.", 19, "#A8C8DE"));
        }
        card.Add(PosTheme.Text(commercial
            ? "Rewards are confirmed when the receipt is saved. A sale that uses rewards does not earn new rewards."
            : "Rewards are not credited or redeemed in this preview.", 16, "#D2B989"));
        // Redeeming is offered only on commercial pages with a member attached and a transaction
        // type of exactly 1.
        if (commercial && member is not null && sale.Header.TransactionType == 1)
        {
            card.Add(new PosButton("Use available rewards", "green", "gift", 19,
                () => _ = Finish(LoyaltyAction.Redeem)) { HeightRequest = 58 });
        }
        // Once rewards are applied to the sale, changing, removing or creating a member is
        // disabled, so the redemption stays tied to the current member.
        card.Add(new PosButton(member is null ? "Find Member" : "Change Member", "blue", null, 19,
            () => _ = Finish(LoyaltyAction.FindMember)) { HeightRequest = 58, IsEnabled = redeemed == 0m });
        if (member is not null)
        {
            card.Add(new PosButton("Remove from this sale", "red", null, 18, () => _ = Finish(LoyaltyAction.RemoveMember)) { HeightRequest = 55, IsEnabled = redeemed == 0m });
        }
        if (commercial)
        {
            card.Add(new PosButton("Create Member", "blue", null, 18, () => _ = Finish(LoyaltyAction.CreateMember)) { HeightRequest = 55, IsEnabled = redeemed == 0m });
            if (member is not null)
            {
                card.Add(new PosButton("Edit Member", "slate", null, 18, () => _ = Finish(LoyaltyAction.EditMember)) { HeightRequest = 55 });
            }
        }
        card.Add(new PosButton("Close", "slate", null, 19, () => _ = Finish(LoyaltyAction.Close)) { HeightRequest = 55 });
        SetCard(card, 600);
    }

    private async Task Finish(LoyaltyAction value)
    {
        // A second tap while the first is still dismissing is ignored, because closing is set
        // before the await.
        if (closing) return;
        closing = true;
        await DismissAsync();
        // The result is set only after DismissAsync finishes, so awaiters resume once the modal is
        // gone.
        answer.TrySetResult(value);
    }

    protected override void OnClosed()
    {
        // A close that did not come through Finish, such as an outside dismissal, resolves the
        // answer as Close.
        if (!closing)
        {
            closing = true;
            answer.TrySetResult(LoyaltyAction.Close);
        }
    }
}
