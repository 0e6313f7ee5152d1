using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Progress bar drawn by the code itself, with its text centred on it. The width follows the
/// text, kept between <see cref="MinWidthPx"/> and <see cref="MaxWidthPx"/> (the maximum wins
/// when the two conflict), so the owner re-positions its neighbours on SizeChanged.
/// </summary>
public sealed class TextProgressBar : Control
{
    private const int AnimationIntervalMs = 30;
    // Steps of the sweep across the bar; one pass takes 60 × 30 ms = 1.8 s.
    private const int AnimationSteps = 60;

    private readonly System.Windows.Forms.Timer _timer = new() { Interval = AnimationIntervalMs };
    private int _value;
    private int _maximum = 100;
    private string? _progressText;
    private int _minWidthPx;
    private int _maxWidthPx;
    private int _phase;

    public TextProgressBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        _timer.Tick += (_, _) =>
        {
            _phase = (_phase + 1) % AnimationSteps;
            Invalidate();
        };
    }

    /// <summary>Like ProgressBar.Value: outside 0..Maximum throws.</summary>
    public int Value
    {
        get => _value;
        set
        {
            if (value < 0 || value > _maximum) throw new ArgumentOutOfRangeException(nameof(value), value, null);
            if (_value == value) return;
            _value = value;
            Invalidate();
        }
    }

    /// <summary>A maximum below the current value pulls the value down to it.</summary>
    public int Maximum
    {
        get => _maximum;
        set
        {
            if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), value, null);
            _maximum = value;
            if (_value > value) _value = value;
            Invalidate();
        }
    }

    /// <summary>Text drawn on the bar; null draws none.</summary>
    public string? ProgressText
    {
        get => _progressText;
        set
        {
            _progressText = value;
            FitWidth();
            Invalidate();
        }
    }

    public int MinWidthPx
    {
        get => _minWidthPx;
        set { _minWidthPx = value; FitWidth(); }
    }

    /// <summary>0 means no maximum.</summary>
    public int MaxWidthPx
    {
        get => _maxWidthPx;
        set { _maxWidthPx = value; FitWidth(); }
    }

    /// <summary>While on, a light band sweeps across the bar to show that work is going on.</summary>
    public bool Animating
    {
        get => _timer.Enabled;
        set
        {
            if (_timer.Enabled == value) return;
            _phase = 0;
            _timer.Enabled = value;
            Invalidate();
        }
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        FitWidth();
    }

    private void FitWidth()
    {
        int text = string.IsNullOrEmpty(_progressText) ? 0
            : TextRenderer.MeasureText(_progressText, Font).Width + UiLayout.Px(24);
        int width = Math.Max(text, _minWidthPx);
        if (_maxWidthPx > 0) width = Math.Min(width, _maxWidthPx);
        if (width > 0 && width != Width) Width = width;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var t = ThemeManager.Current;
        var bounds = ClientRectangle;
        using (var track = new SolidBrush(t.Surface)) g.FillRectangle(track, bounds);

        int fillWidth = _maximum > 0 ? (int)((long)bounds.Width * _value / _maximum) : 0;
        var fill = new Rectangle(0, 0, fillWidth, bounds.Height);
        if (fillWidth > 0)
        {
            using var brush = new SolidBrush(t.Accent);
            g.FillRectangle(brush, fill);
        }

        if (Animating && bounds.Width > 0)
        {
            // The band enters from the left edge and leaves at the right one.
            int band = Math.Max(UiLayout.Px(24), bounds.Width / 5);
            int x = -band + (bounds.Width + band) * _phase / AnimationSteps;
            using var sheen = new SolidBrush(Color.FromArgb(70, t.AccentText));
            using var over = new SolidBrush(Color.FromArgb(50, t.Accent));
            var rect = new Rectangle(x, 0, band, bounds.Height);
            g.FillRectangle(fillWidth > x ? sheen : over, rect);
        }

        if (!string.IsNullOrEmpty(_progressText))
        {
            const TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            // Drawn twice, clipped: accent text over the filled part, normal text over the rest.
            var state = g.Save();
            g.SetClip(new Rectangle(fillWidth, 0, bounds.Width - fillWidth, bounds.Height));
            TextRenderer.DrawText(g, _progressText, Font, bounds, t.Text, flags);
            g.Restore(state);
            if (fillWidth > 0)
            {
                state = g.Save();
                g.SetClip(fill);
                TextRenderer.DrawText(g, _progressText, Font, bounds, t.AccentText, flags);
                g.Restore(state);
            }
        }
        UiLayout.PaintRoundedCorners(this, g, t.Border, 1);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
