/*
 * Draws a card-terminal display over a terminal image, showing the operation label, the total,
 * four contactless waves and a status caption. Its own Draw method paints through a GraphicsView,
 * and UpdateState, SetAmount and the pulse timer invalidate that view to repaint. The timer
 * advances a frame counter through 0 to 11 every 110 ms, and Draw highlights wave frame/3, so each
 * wave stays lit for three ticks. RefreshAnimation runs the timer only while the control is
 * loaded, visible and waiting for a card, and never in SuperLite mode; Loaded, Unloaded and
 * UpdateState call it.
 */
using System.Globalization;
using OblaRo.Core;

namespace OblaRo.App;

// Payment terminal artwork with a drawn screen and contactless antenna animation.
internal sealed class KioskPinpadArtwork : Grid, IDrawable
{
    private readonly GraphicsView screen;
    private readonly IDispatcherTimer pulse;
    private readonly string operation;
    private string state;
    private int frame;
    private bool mounted;
    internal string PresentationOperation => operation;
    internal string PresentationState => state;
    internal decimal DisplayAmount { get; private set; }
    internal bool ContactlessActive { get; private set; }
    internal bool AnimationRunning => pulse.IsRunning;

    internal KioskPinpadArtwork(TenderKind kind, decimal amount)
    {
        state = "Connecting";
        // The sign goes into the operation label and the amount is shown unsigned; for example,
        // -12.50 shows $12.50 under "REFUND · …".
        DisplayAmount = Math.Abs(amount);
        operation = $"{(amount < 0 ? "REFUND" : "SALE")} · {TenderCheckout.Caption(kind).ToUpperInvariant()}";
        // The whole artwork ignores touches and passes them through to whatever lies beneath.
        InputTransparent = true;
        Add(new Image
        {
            Source = "jalrera_terminal.png",
            Aspect = Aspect.AspectFit,
            InputTransparent = true,
            AutomationId = "JalreraProcessingTerminal"
        });
        screen = new GraphicsView { Drawable = this, InputTransparent = true };
        Add(screen);
        pulse = Dispatcher.CreateTimer();
        pulse.Interval = TimeSpan.FromMilliseconds(110);
        // Twelve frames means four waves times three ticks each before the cycle repeats.
        pulse.Tick += (_, _) => { frame = (frame + 1) % 12; screen.Invalidate(); };
        Loaded += (_, _) => { mounted = true; RefreshAnimation(); };
        Unloaded += (_, _) => { mounted = false; pulse.Stop(); };
        // The first call sets the accessibility description and leaves the animation stopped,
        // since no card is awaited yet.
        UpdateState("Connecting", false);
    }

    internal void SetAmount(decimal amount)
    {
        DisplayAmount = Math.Abs(amount);
        OnPropertyChanged(nameof(DisplayAmount));
        screen.Invalidate();
    }

    internal void UpdateState(string caption, bool waitingForCard)
    {
        state = caption;
        ContactlessActive = waitingForCard;
        OnPropertyChanged(nameof(PresentationState));
        OnPropertyChanged(nameof(ContactlessActive));
        // A fixed culture keeps the spoken amount in dollars with two decimals whatever the device
        // culture, matching the drawn "$" amount.
        SemanticProperties.SetDescription(this,
            $"{operation}, {DisplayAmount.ToString("C2",
                CultureInfo.GetCultureInfo("en-US"))}. {state}. Use the physical PINPAD.");
        RefreshAnimation();
        screen.Invalidate();
    }

    internal void Stop()
    {
        ContactlessActive = false;
        OnPropertyChanged(nameof(ContactlessActive));
        pulse.Stop();
    }

    // The animation runs only while the control is mounted, visible and
    // waiting for a card. SuperLite keeps the artwork static.
    private void RefreshAnimation()
    {
        if (mounted && ContactlessActive && IsVisible && !AppAppearance.IsSuperLite)
            pulse.Start();
        else
            pulse.Stop();
    }

    public void Draw(ICanvas canvas, RectF bounds)
    {
        // The artwork is laid out in 1083 by 1452 design units, and the smaller ratio fits it
        // without distortion; bounds of 541.5 by 1452 give a scale of 0.5.
        float scale = Math.Min(bounds.Width / 1083, bounds.Height / 1452);
        canvas.SaveState();

        // 541.5 and 726 are half the design width and height, so this centres the scaled design
        // box within the bounds.
        canvas.Translate(bounds.Center.X - 541.5f * scale, bounds.Center.Y - 726 * scale);
        canvas.Scale(scale, scale);
        canvas.Antialias = true;
        canvas.FillColor = Colors.White;
        canvas.FillRectangle(314, 140, 454, 742);
        canvas.FillColor = Color.FromArgb("#007DA6");
        canvas.FillRectangle(314, 140, 454, 100);
        canvas.FontColor = Colors.White;
        canvas.FontSize = 34;
        canvas.DrawString(operation, 324, 160, 434, 60, HorizontalAlignment.Center, VerticalAlignment.Center);
        canvas.FontColor = Color.FromArgb("#536572");
        canvas.FontSize = 29;
        canvas.DrawString("TOTAL", 324, 280, 434, 45, HorizontalAlignment.Center, VerticalAlignment.Center);
        canvas.FontColor = Color.FromArgb("#162D3A");
        // Amounts of 100000 and up drop to the smaller font so the longer text fits the 442-wide
        // box; 99,999.99 draws at 82 and 100,000.00 at 62.
        canvas.FontSize = DisplayAmount < 100000 ? 82 : 62;
        canvas.DrawString(DisplayAmount.ToString("$#,##0.00", CultureInfo.InvariantCulture),
            320, 335, 442, 108, HorizontalAlignment.Center, VerticalAlignment.Center);
        for (int i = 0; i < 4; i++)
        {
            var wave = new PathF();
            int x = 462 + i * 38;
            int height = 30 + i * 26;
            wave.MoveTo(x, 560 - height);
            // Each wave is a curve centred on y 560 that grows taller and wider to the right; for
            // example, i = 3 starts at x 576 and spans 108 units above and below.
            wave.CurveTo(x + 32 + i * 8, 560 - height / 2, x + 32 + i * 8, 560 + height / 2, x, 560 + height);
            // The wave matching the current frame is teal and the rest are blue while a card is
            // awaited; otherwise all waves are grey.
            canvas.StrokeColor = ContactlessActive && frame / 3 == i
                ? Color.FromArgb("#00BBA0") : ContactlessActive
                ? Color.FromArgb("#007DA6") : Color.FromArgb("#B7C5CB");
            canvas.StrokeSize = 13;
            canvas.DrawPath(wave);
        }
        canvas.FontSize = 30;
        canvas.FontColor = Color.FromArgb("#162D3A");
        canvas.DrawString(state, 324, 695, 434, 65, HorizontalAlignment.Center, VerticalAlignment.Center);
        canvas.FontSize = 25;
        canvas.FontColor = Color.FromArgb("#647581");
        canvas.DrawString("Use the PINPAD", 324, 800, 434, 40, HorizontalAlignment.Center, VerticalAlignment.Center);

        canvas.RestoreState();
    }
}
