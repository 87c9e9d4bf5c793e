using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Keeps rectangles on the desktop: snapping to the edges of a working area while dragging, and
/// pulling a rectangle back inside one when it has left every screen.
/// </summary>
internal static class DesktopPlacement {
    public static Rectangle[] Areas() { return Array.ConvertAll(Screen.AllScreens, s => s.WorkingArea); }
    /// <summary>
    /// The area r overlaps most, or the nearest one when it overlaps none.
    /// </summary>
    static Rectangle Home(Rectangle r, Rectangle[] areas) {
        Rectangle best = areas[0]; long bestOverlap = -1, bestGap = long.MaxValue;
        foreach (Rectangle a in areas) {
            Rectangle i = Rectangle.Intersect(a, r);
            long overlap = (long)i.Width * i.Height;
            long dx = Math.Max(0, Math.Max(a.Left - r.Right, r.Left - a.Right)), dy = Math.Max(0, Math.Max(a.Top - r.Bottom, r.Top - a.Bottom)), gap = dx * dx + dy * dy;
            if (overlap > bestOverlap || overlap == bestOverlap && gap < bestGap) { best = a; bestOverlap = overlap; bestGap = gap; }
        }
        return best;
    }
    /// <summary>
    /// Each edge within distance of the same edge of its area moves onto it; the size is kept.
    /// </summary>
    public static Rectangle Snap(Rectangle r, Rectangle[] areas, int distance) {
        Rectangle a = Home(r, areas);
        int x = Math.Abs(r.Left - a.Left) <= distance ? a.Left : Math.Abs(r.Right - a.Right) <= distance ? a.Right - r.Width : r.X;
        int y = Math.Abs(r.Top - a.Top) <= distance ? a.Top : Math.Abs(r.Bottom - a.Bottom) <= distance ? a.Bottom - r.Height : r.Y;
        return new Rectangle(x, y, r.Width, r.Height);
    }
    /// <summary>
    /// r as it is when one area holds it whole; otherwise moved, size kept, inside its home area.
    /// On an axis where r is larger than the area it goes to the area's left or top.
    /// </summary>
    public static Rectangle Recover(Rectangle r, Rectangle[] areas) {
        foreach (Rectangle a in areas) if (a.Contains(r)) return r;
        Rectangle h = Home(r, areas);
        return new Rectangle(Math.Max(h.Left, Math.Min(h.Right - r.Width, r.X)), Math.Max(h.Top, Math.Min(h.Bottom - r.Height, r.Y)), r.Width, r.Height);
    }
    public static void Test() {
        Rectangle[] areas = { new Rectangle(0, 0, 1920, 1040), new Rectangle(1920, 0, 1280, 1024) };
        if (Snap(new Rectangle(10, 1040 - 210, 320, 200), areas, 16) != new Rectangle(0, 840, 320, 200)) throw new Exception("Edge snap failed");
        if (Snap(new Rectangle(40, 100, 320, 200), areas, 16) != new Rectangle(40, 100, 320, 200)) throw new Exception("Snap beyond distance moved");
        if (Recover(new Rectangle(2000, 50, 320, 200), areas) != new Rectangle(2000, 50, 320, 200)) throw new Exception("Recover moved a visible rectangle");
        if (Recover(new Rectangle(1700, 950, 320, 200), areas) != new Rectangle(1600, 840, 320, 200)) throw new Exception("Partial recover failed");
        if (Recover(new Rectangle(5000, -900, 320, 200), areas) != new Rectangle(2880, 0, 320, 200)) throw new Exception("Off-screen recover failed");
    }
}
