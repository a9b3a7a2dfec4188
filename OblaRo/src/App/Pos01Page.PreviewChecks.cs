namespace OblaRo.App;

// Shared steps of the Pos01Page preview checks (--cash-panel-preview and its kin): a failed condition stops
// the check with its description, and a press goes through the button's own click path.
public sealed partial class Pos01Page
{
    static void Require(bool condition, string text)
    {
        if (!condition) throw new InvalidOperationException(text);
    }

    static void Press(View view) =>
        ((IButtonController)(view as Button ?? DescendantViews(view).OfType<Button>().Single())).SendClicked();
}
