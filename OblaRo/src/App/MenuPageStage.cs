/*
 * Absolute layout that measures its children but reports the given constraint as its own size, so
 * content never enlarges it.
 */
namespace OblaRo.App;

internal sealed class MenuPageStage : AbsoluteLayout
{
    protected override Microsoft.Maui.Layouts.ILayoutManager CreateLayoutManager() => new ViewportManager(this);

    private sealed class ViewportManager : Microsoft.Maui.Layouts.AbsoluteLayoutManager
    {
        public ViewportManager(IAbsoluteLayout layout) : base(layout) { }

        public override Size Measure(double widthConstraint, double heightConstraint)
        {
            base.Measure(widthConstraint, heightConstraint);
            // An infinite side reports 0 and a negative one is clamped to 0; for example, a width
            // of 800 with unbounded height measures as 800x0.
            return new Size(double.IsFinite(widthConstraint) ? Math.Max(0, widthConstraint) : 0,
                double.IsFinite(heightConstraint) ? Math.Max(0, heightConstraint) : 0);
        }
    }
}
