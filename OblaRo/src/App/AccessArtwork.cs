/*
 * Draws a fixed emblem in a view that ignores touch input. The constructor points Drawable at the
 * view itself, so its own Draw method does the painting. Draw fits a 160 by 230 design space into
 * the bounds. It then paints a disc, a shield outline, four nested arcs, a guard stroke, and a dot
 * between two rules.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

internal sealed class AccessArtwork : GraphicsView, IDrawable
{
    public AccessArtwork()
    {
        Drawable = this;
        InputTransparent = true;
        HeightRequest = 260;
    }

    public void Draw(ICanvas canvas, RectF bounds)
    {
        canvas.Antialias = true;
        // Taking the smaller ratio fits the whole design with its aspect kept; for example, bounds
        // of 320 by 260 give min(2, 1.13) = 1.13.
        float scale = MathF.Min(bounds.Width / 160f, bounds.Height / 230f);
        canvas.SaveState();
        // Translating before scaling centres the design, because the offset is the bounds centre
        // minus half the scaled design size.
        canvas.Translate(bounds.Center.X - (80f * scale), bounds.Center.Y - (115f * scale));
        canvas.Scale(scale, scale);

        // Access emblem: shield and identity strokes.
        canvas.FillColor = Color.FromArgb(AppAppearance.Current.PanelTop);
        canvas.FillCircle(80, 100, 72);
        canvas.StrokeColor = Color.FromArgb(AppAppearance.Current.Border);
        canvas.StrokeSize = 1;
        canvas.DrawCircle(80, 100, 72);

        PathF shield = new();
        shield.MoveTo(80, 33);
        shield.LineTo(128, 53);
        shield.LineTo(124, 105);
        shield.CurveTo(119, 135, 98, 155, 80, 165);
        shield.CurveTo(62, 155, 41, 135, 36, 105);
        shield.LineTo(32, 53);
        shield.Close();
        canvas.StrokeColor = AppAppearance.Accent;
        canvas.StrokeSize = 2.6f;
        canvas.DrawPath(shield);

        for (int i = 0; i < 4; i++)
        {
            // Each step moves both arc ends 7 units inward, so the arcs nest, and the colours
            // alternate by parity.
            int offset = i * 7;
            PathF arc = new();
            arc.MoveTo(51 + offset, 118 - i * 2);
            arc.CurveTo(46 + offset, 92, 48 + offset, 66 + offset, 80, 64 + offset);
            arc.CurveTo(110 - offset, 66 + offset, 114 - offset, 92, 105 - offset, 122 + i * 3);
            canvas.StrokeColor = i % 2 == 0 ? AppAppearance.Accent : AppAppearance.Muted;
            canvas.StrokeSize = 2.8f;
            canvas.DrawPath(arc);
        }

        PathF guard = new();
        guard.MoveTo(80, 91);
        guard.CurveTo(87, 114, 74, 131, 67, 139);
        canvas.StrokeColor = AppAppearance.Accent;
        canvas.DrawPath(guard);
        canvas.FillColor = AppAppearance.Accent;
        canvas.FillCircle(80, 195, 3);
        canvas.StrokeColor = Color.FromArgb(AppAppearance.Current.Border);
        canvas.StrokeSize = 1;
        canvas.DrawLine(40, 195, 69, 195);
        canvas.DrawLine(91, 195, 120, 195);
        // Pairs with SaveState, dropping the translate, scale and colour settings.
        canvas.RestoreState();
    }
}
