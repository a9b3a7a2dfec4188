/*
 * Draws three faint ellipses and 24 dots on a flattened ring, all sized from the smaller side.
 * Only Phase moves the dots: even ones turn forward and odd ones backward at 0.6 speed.
 */
using Microsoft.Maui.Graphics;

namespace OblaRo.App;

// Login backdrop: ellipses and a particle ring calculated from the control
// size and the current Phase.
internal sealed class LoginAmbient : IDrawable
{
    public double Phase { get; set; }

    public void Draw(ICanvas canvas, RectF rect)
    {
        canvas.Antialias = true;
        float min = MathF.Min(rect.Width, rect.Height);
        float cx = rect.Center.X, cy = rect.Center.Y;
        canvas.StrokeSize = 1;
        for (int i = 0; i < 3; i++)
        {
            // Radii are 0.30, 0.38 and 0.46 of min, with alpha 20, 16 and 12.
            float r = min * (.30f + i * .08f);
            canvas.StrokeColor = Color.FromRgba(65, 140, 199, 20 - i * 4);
            canvas.DrawEllipse(cx - r, cy - r * .62f, r * 2, r * 1.24f);
        }
        for (int i = 0; i < 24; i++)
        {
            double a = i * 2.39996 + Phase * (i % 2 == 0 ? 1 : -.6);
            double d = min * (.30 + (i % 5) * .036);
            float x = cx + (float)(Math.Cos(a) * d);
            float y = cy + (float)(Math.Sin(a) * d * .65);
            canvas.FillColor = i % 7 == 0
                ? Color.FromRgba(241, 85, 72, 85)
                : Color.FromRgba(68, 166, 219, 95);
            // Dot radius is min/270 held between 1 and 3; for example, min 540 gives 2.
            canvas.FillCircle(x, y, (float)Math.Clamp(min / 270, 1, 3));
        }
    }
}
