/*
 * Holds the app's shared palette and Segoe UI fonts as static read-only instances, plus factories
 * that build styled buttons and muted labels from them. The fonts are created once and live for
 * the whole process, and every control built here uses those same instances.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DaldaVik.App;

internal static class Theme
{
    public static readonly Color Ink = Color.FromArgb(22, 32, 29);
    public static readonly Color Muted = Color.FromArgb(90, 104, 98);
    public static readonly Color Paper = Color.FromArgb(243, 240, 232);
    public static readonly Color Card = Color.FromArgb(255, 252, 247);
    public static readonly Color Line = Color.FromArgb(226, 220, 208);
    public static readonly Color Header = Color.FromArgb(16, 40, 35);
    public static readonly Color Accent = Color.FromArgb(14, 107, 79);
    public static readonly Color Danger = Color.FromArgb(140, 47, 39);

    public static readonly Font Body = new("Segoe UI", 9.5f);
    public static readonly Font Title = new("Segoe UI", 18f, FontStyle.Bold);
    public static readonly Font Section = new("Segoe UI", 11f, FontStyle.Bold);
    public static readonly Font Small = new("Segoe UI", 8.5f);

    /// <summary>
    /// Filled accent button. UseVisualStyleBackColor is turned off so that the flat BackColor is
    /// actually painted, and the border is removed so only the accent fill shows.
    /// </summary>
    public static Button Primary(string text)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(120, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Accent,
            ForeColor = Color.White,
            Font = Body,
            Cursor = Cursors.Hand,
            Padding = new Padding(12, 4, 12, 4),
            UseVisualStyleBackColor = false,
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>
    /// Outlined counterpart to Primary: a card background with a one-pixel Line-coloured border,
    /// and a smaller minimum width (88 against 120 px) and padding.
    /// </summary>
    public static Button Secondary(string text)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(88, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Card,
            ForeColor = Ink,
            Font = Body,
            Cursor = Cursors.Hand,
            Padding = new Padding(10, 4, 10, 4),
            UseVisualStyleBackColor = false,
        };
        button.FlatAppearance.BorderColor = Line;
        button.FlatAppearance.BorderSize = 1;
        return button;
    }

    /// <summary>
    /// AutoSize is off so the text wraps inside the given width and a fixed 36 px height. The Card
    /// background lets the label sit on card panels without showing as a separate box.
    /// </summary>
    public static Label Mute(string text, int x, int y, int width)
    {
        return new Label
        {
            Text = text,
            Font = Small,
            ForeColor = Muted,
            BackColor = Card,
            Location = new Point(x, y),
            Size = new Size(width, 36),
            AutoSize = false,
        };
    }
}
