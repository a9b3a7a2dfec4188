using System.Windows;
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class CashierModifierNavigation
{
    internal const int PageSize = 12;
    private readonly HashSet<string> completed;

    internal CashierModifierNavigation(PosModifierSelection selection, IEnumerable<PosModifierStep> completedSteps
        , decimal quantity)
    {
        Selection = selection;
        completed = completedSteps.Select(step => step.Group.Key).ToHashSet();
        // The constructor visits the first group by key, and Visit refuses when the index equals
        // Step (0), so this call normally has no effect; Step and Page both start at 0.
        Visit(Selection.Steps.First().Group.Key);
        // A zero or negative quantity is replaced by 1.
        Quantity = quantity <= 0m ? 1m : quantity;
    }
    internal decimal Quantity { get; private set; }
    internal bool ChangeQuantity(int direction)
    {
        // Quantity steps only when it is a whole number from 1 to 99; a fractional or out-of-range
        // quantity, such as a weighed amount, is left unchanged and false is returned.
        if (Quantity < 1m || Quantity > 99m || decimal.Truncate(Quantity) != Quantity) return false;
        decimal next = Math.Clamp(Quantity + Math.Sign(direction), 1m, 99m);
        if (next == Quantity) return false;
        Quantity = next;
        return true;
    }
    internal PosModifierSelection Selection { get; }
    /// <summary>
    /// A group counts as completed only while it was marked and its current selection still
    /// satisfies Minimum, Single and Maximum, so deselecting later un-completes it.
    /// </summary>
    internal bool Completed(PosModifierGroup group) => completed.Contains(group.Key) && Ready(group);
    internal int Step { get; private set; }
    internal int Page { get; private set; }
    internal IReadOnlyList<PosModifierStep> Steps => Selection.Steps;
    internal PosModifierGroup? Group => Steps.Count == 0 ? null : Steps[Step].Group;
    /// <summary>
    /// Ceiling division with a floor of 1: 25 options at 12 per page give 3 pages, and 0 options
    /// still give 1.
    /// </summary>
    internal int PageCount => Math.Max(1, ((Group?.Options.Count ?? 0) + PageSize - 1) / PageSize);
    internal IEnumerable<PosModifierOption> VisibleOptions => Group?.Options ?? [];
    internal string TransitionKey => Group?.Key ?? "empty";
    internal bool Ready(PosModifierGroup group)
    {
        int count = group.Options.Count(x => Selection.IsSelected(x.Key));
        // A Maximum of 0 means no upper limit; Single caps the count at one regardless of Maximum.
        return count >= group.Minimum && (!group.Single || count <= 1) && (group.Maximum == 0 || count <= group.Maximum);
    }
    /// <summary>
    /// Going back to any earlier or current step is always allowed; going forward requires every
    /// step before the target to be Ready.
    /// </summary>
    internal bool CanVisit(int index) => index >= 0 && index < Steps.Count && (index <= Step || Steps.Take(index).All(x => Ready(x.Group)));
    internal bool Visit(string key)
    {
        int index = Steps.ToList().FindIndex(x => x.Group.Key == key);
        if (!CanVisit(index) || index == Step) return false;
        CompleteThrough(index);
        Step = index;
        Page = 0;
        return true;
    }
    internal bool FocusExistingOption(string? key)
    {
        if (string.IsNullOrEmpty(key) || !Selection.IsSelected(key)) return false;
        int index = Steps.ToList().FindIndex(step => step.Group.Options.Any(option => option.Key == key));
        if (index < 0) return false;
        CompleteThrough(index);
        Step = index;
        Page = 0;
        return true;
    }
    private void CompleteThrough(int next)
    {
        // Only steps that are Ready before the target are marked, so skipping past an invalid
        // group leaves it uncompleted.
        foreach (PosModifierStep step in Steps.Take(next)) if (Ready(step.Group)) completed.Add(step.Group.Key);
    }
    internal bool Move(int direction) => Step + direction >= 0 && Step + direction < Steps.Count && Visit(Steps[Step + direction].Group.Key);
    internal bool MovePage(int page)
    {
        if (page < 0 || page >= PageCount || page == Page) return false;
        Page = page;
        return true;
    }
    internal bool Toggle(string key)
    {
        PosModifierOption? option = VisibleOptions.FirstOrDefault(x => x.Key == key);
        PosModifierGroup? group = option == null ? null : Group;
        if (option == null || group == null || !Selection.Toggle(key)) return false;
        // Toggling can add or remove dependent steps, so completion keys for groups that no longer
        // appear are dropped.
        completed.RemoveWhere(x => !Steps.Any(step => step.Group.Key == x));
        // The step list may have shifted after the toggle, so Step is relocated by group key; it
        // falls back to 0 if the group vanished.
        Step = Math.Max(0, Steps.ToList().FindIndex(x => x.Group.Key == group.Key));
        int child = Selection.IsSelected(key) && option.Groups.Count != 0
            ? Steps.ToList().FindIndex(x => x.Group.Key == option.Groups[0].Key) : -1;
        // Selecting an option that opens child groups jumps straight to its first child group,
        // which takes precedence over auto-advance.
        if (child >= 0) { CompleteThrough(child); Step = child; Page = 0; }
        else if (group.Single && group.AutoAdvance && Selection.IsSelected(key) && Ready(group) && Step + 1 < Steps.Count)
        {
            CompleteThrough(Step + 1);
            Step++;
            Page = 0;
        }
        // The page is clamped again because the current group and its option count may have
        // changed.
        Page = Math.Clamp(Page, 0, PageCount - 1);
        return true;
    }
}

/// <summary>
/// Tracks which photos of one load have finished; each Begin starts a new generation so late
/// callbacks from an earlier load are ignored.
/// </summary>
internal sealed class ModifierPhotoProgress
{
    private readonly HashSet<int> completed = [];
    internal long Generation { get; private set; }
    internal int Total { get; private set; }
    internal int Completed => completed.Count;
    internal bool Loading => Completed < Total;
    internal double Value => Total == 0 ? 0 : (double)Completed / Total;

    internal long Begin(bool photos, int count)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        Generation++;
        completed.Clear();
        // With photos off, Total is 0, so Loading is false immediately and Value is 0.
        Total = photos ? count : 0;
        return Generation;
    }

    internal bool Complete(long generation, int index)
        => generation == Generation && index >= 0 && index < Total && completed.Add(index);

    internal bool Finish(long generation)
    {
        if (generation != Generation || !Loading) return false;
        for (int index = 0; index < Total; index++) completed.Add(index);
        return true;
    }
}

internal readonly record struct PageDotWindow(int First, int Count)
{
    internal static PageDotWindow Create(int page, int pages)
    {
        int count = Math.Min(9, Math.Max(1, pages));
        // Shows at most 9 dots centred on the page, clamped to the ends: page 10 of 20 gives First
        // 6, Count 9; page 1 of 20 gives First 0.
        return new(Math.Clamp(page - count / 2, 0, Math.Max(0, pages - count)), count);
    }
}

/// <summary>
/// Runs product list reads on the thread pool, away from menu construction.
/// </summary>
internal static class ProductListLoading
{
    internal static Task<T> ReadAsync<T>(
        Func<CancellationToken, Task<T>> read,
        CancellationToken cancellation)
    {
        // The token is also passed to Task.Run, so a read cancelled before it starts never runs.
        return Task.Run(() => read(cancellation), cancellation);
    }
}
