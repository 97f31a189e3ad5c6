/*
 * Draws small clock-style tray icons in code: each engine status gets its own shape and colour,
 * and a red count badge is drawn on top when there are unread items. ForStatus clamps the unread
 * count, checks the shared cache and draws only on a miss, so each status and badge pair is drawn
 * at most once per process. All sizes derive from the system small-icon width.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CyleNo.Tray;

/// <summary>Draws the tray icon for each engine status, with an optional unread badge. Icons are cached per status and badge.</summary>
public static class TrayIcons
{
    /// <summary>
    /// Any count above this is drawn as "9+".
    /// </summary>
    private const int BadgeMax = 9;

    /// <summary>
    /// Entries are never removed; the key set is bounded by the statuses times eleven badge values,
    /// 0 to 10.
    /// </summary>
    private static readonly Dictionary<(EngineStatus, int), Icon> Cache = new();

    /// <summary>
    /// Never below 16 pixels; for example, a 24-pixel small icon on a high-DPI screen gives 24.
    /// </summary>
    private static int Size => Math.Max(16, SystemInformation.SmallIconSize.Width);

    public static Icon ForStatus(EngineStatus status, int unread = 0)
    {
        // For example, unread 0 or less gives 0, 4 stays 4, and 25 becomes 10, so every count
        // above nine shares one cached icon.
        var badge = unread <= 0 ? 0 : Math.Min(unread, BadgeMax + 1);

        if (Cache.TryGetValue((status, badge), out var cached))
        {
            return cached;
        }

        var icon = Draw(status, badge);
        Cache[(status, badge)] = icon;
        return icon;
    }

    private static Icon Draw(EngineStatus status, int badge)
    {
        using var bitmap = new Bitmap(Size, Size);

        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);

            // At 16 px: the inset is max(1, round(1.28)) = 1, the box is 13 by 13 at (1, 1), and
            // the stroke is max(1.4, 1.76) = 1.76.
            var inset = Math.Max(1, (int)Math.Round(Size * 0.08));
            var box = new Rectangle(inset, inset, Size - inset * 2 - 1, Size - inset * 2 - 1);
            var stroke = Math.Max(1.4f, Size * 0.11f);

            switch (status)
            {
                // Working is the only status drawn as a filled disc, with white hands on top.
                case EngineStatus.Working:
                    using (var fill = new SolidBrush(Color.FromArgb(22, 163, 74)))
                    {
                        graphics.FillEllipse(fill, box);
                    }
                    DrawHands(graphics, box, Color.White);
                    break;

                case EngineStatus.Away:
                    DrawFace(graphics, box, Color.FromArgb(217, 119, 6), stroke);
                    DrawHands(graphics, box, Color.FromArgb(217, 119, 6));
                    break;

                case EngineStatus.Offline:
                    using (var pen = new Pen(Color.FromArgb(100, 116, 139), stroke))
                    {
                        pen.DashStyle = DashStyle.Dash;
                        graphics.DrawEllipse(pen, box);
                    }
                    DrawHands(graphics, box, Color.FromArgb(100, 116, 139));
                    break;

                // Unpaired draws no clock, only a tall stroke over a very short one, forming an
                // exclamation mark.
                case EngineStatus.Unpaired:
                    using (var pen = new Pen(Color.FromArgb(220, 38, 38), stroke * 1.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        var middle = Size / 2f;
                        graphics.DrawLine(pen, middle, Size * 0.18f, middle, Size * 0.62f);
                        graphics.DrawLine(pen, middle, Size * 0.8f, middle, Size * 0.82f);
                    }
                    break;

                // Covers ClockedOut and any other status: a grey outlined face with grey hands.
                default:
                    DrawFace(graphics, box, Color.FromArgb(100, 116, 139), stroke);
                    DrawHands(graphics, box, Color.FromArgb(100, 116, 139));
                    break;
            }

            if (badge > 0)
            {
                DrawBadge(graphics, badge);
            }
        }

        // The clone is returned because the icon made from a handle is disposed here; the clone
        // holds its own copy, so the handle from GetHicon is destroyed on Windows, which owns it.
        var handle = bitmap.GetHicon();
        using var icon = Icon.FromHandle(handle);
        var clone = (Icon)icon.Clone();
        if (OperatingSystem.IsWindows()) DestroyIcon(handle);
        return clone;
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    private static void DrawFace(Graphics g, Rectangle box, Color colour, float width)
    {
        using var pen = new Pen(colour, width);
        g.DrawEllipse(pen, box);
    }

    /// <summary>
    /// Both hands start at the centre; one points up to 58% of the radius, the other right to 46%.
    /// At 16 px the 13-pixel box gives a centre of (7.5, 7.5) and a radius of 6.5.
    /// </summary>
    private static void DrawHands(Graphics g, Rectangle box, Color colour)
    {
        var centreX = box.X + box.Width / 2f;
        var centreY = box.Y + box.Height / 2f;
        var radius = box.Width / 2f;
        var width = Math.Max(1.6f, box.Width * 0.15f);

        using var pen = new Pen(colour, width) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(pen, centreX, centreY, centreX, centreY - radius * 0.58f);
        g.DrawLine(pen, centreX, centreY, centreX + radius * 0.46f, centreY);
    }

    private static void DrawBadge(Graphics g, int badge)
    {
        // At 16 px: diameter max(8, round(8.48)) = 8, placed at x = 16 - 8 - 1 = 7 in the
        // top-right corner.
        var diameter = Math.Max(8, (int)Math.Round(Size * 0.53));
        var circle = new Rectangle(Size - diameter - 1, 0, diameter, diameter);

        using (var outline = new SolidBrush(Color.White))
        {
            // A white disc one pixel larger on every side sets the badge apart from the clock
            // beneath it.
            g.FillEllipse(outline, circle.X - 1, circle.Y - 1, diameter + 2, diameter + 2);
        }

        using (var fill = new SolidBrush(Color.FromArgb(220, 38, 38)))
        {
            g.FillEllipse(fill, circle);
        }

        var text = badge > BadgeMax ? "9+" : badge.ToString();

        // Two-character text such as "9+" uses a smaller size: at diameter 8 that is 3.76 px
        // instead of 4.8 px.
        using var font = new Font("Segoe UI", diameter * (text.Length > 1 ? 0.47f : 0.6f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(Color.White);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(text, font, brush, circle, format);
    }
}
