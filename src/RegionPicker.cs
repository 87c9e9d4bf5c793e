/*
 * Shows a dimmed, full-virtual-screen overlay on which the user draws, moves or resizes a
 * rectangle, kept inside an allowed area, and then confirms it. All work happens in client
 * coordinates. The constructor subtracts the form's Left/Top from the screen rectangles it
 * receives, and Selection adds them back. A press records the start point, a snapshot of the
 * selection and a hit code. Once the pointer moves past half the system drag size, each move
 * rebuilds the selection from that snapshot through Adjust. A still click inside the selection, or
 * Enter, confirms; Escape or right click cancels; a selection under 8 px on a side is never
 * confirmed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal class RegionPicker : Form {
    /// <summary>
    /// limit is the allowed area clipped to the client area. Adjust clamps every drag to it.
    /// </summary>
    Rectangle selection, limit;
    Point start;
    Rectangle initial;
    /// <summary>
    /// Hit codes: 0 means outside (draw a new rectangle), 1–8 are the handles in Handles() order,
    /// and 9 means inside (move).
    /// </summary>
    int operation;
    bool dragging, moved;
    string hint;
    public Rectangle Selection { get { return new Rectangle(selection.X + Left, selection.Y + Top, selection.Width, selection.Height); } }
    public RegionPicker() : this(Rectangle.Empty, SystemInformation.VirtualScreen, "새 영역을 드래그하세요") {}
    public RegionPicker(Rectangle screen, Rectangle allowed, string message) {
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; Bounds = SystemInformation.VirtualScreen;
        TopMost = true; ShowInTaskbar = false; DoubleBuffered = true; KeyPreview = true; Cursor = Cursors.Cross; Font = Theme.Font(11f, true);
        BackColor = Color.FromArgb(10, 20, 27); Opacity = 0.48;
        // Left and Top are read after Bounds is set, so they are the virtual-screen origin.
        limit = new Rectangle(allowed.X - Left, allowed.Y - Top, allowed.Width, allowed.Height);
        limit = Rectangle.Intersect(limit, ClientRectangle);
        // The constructor throws when less than 8×8 of the allowed area is on screen.
        if (limit.Width < 8 || limit.Height < 8) throw new Exception("원본 창을 화면 안으로 옮긴 후 다시 선택하세요.");
        selection = new Rectangle(screen.X - Left, screen.Y - Top, screen.Width, screen.Height);
        // A zero-size initial selection paints nothing and hit-tests as 0, so the first drag draws
        // a new rectangle.
        selection = Rectangle.Intersect(selection, limit);
        hint = message;
    }
    protected override void OnShown(EventArgs e) { base.OnShown(e); Activate(); }
    void Confirm() { if (selection.Width < 8 || selection.Height < 8) return; DialogResult = DialogResult.OK; Close(); }
    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
        if (e.KeyCode == Keys.Return) Confirm();
        base.OnKeyDown(e);
    }
    /// <summary>
    /// The order is top-left, top-middle, top-right, right-middle, bottom-right, bottom-middle,
    /// bottom-left, left-middle, going clockwise. Hit returns index + 1.
    /// </summary>
    Point[] Handles() { return new Point[]{new Point(selection.Left, selection.Top),new Point(selection.Left+selection.Width/2, selection.Top),new Point(selection.Right, selection.Top),new Point(selection.Right, selection.Top+selection.Height/2),new Point(selection.Right, selection.Bottom),new Point(selection.Left+selection.Width/2, selection.Bottom),new Point(selection.Left, selection.Bottom),new Point(selection.Left, selection.Top+selection.Height/2)}; }
    /// <summary>
    /// Handles are tested before the interior, so corners win near edges. For selection
    /// (100,100,300,200), point (105,96) returns 1 and point (250,200) returns 9.
    /// </summary>
    int Hit(Point p) {
        // Below 8 px on a side, nothing is grabbable, so any press starts a new rectangle.
        if (selection.Width < 8 || selection.Height < 8) return 0;
        Point[] h = Handles();
        for (int i = 0; i < h.Length; i++) if (Math.Abs(p.X - h[i].X) <= 10 && Math.Abs(p.Y - h[i].Y) <= 10) return i + 1;
        return selection.Contains(p) ? 9 : 0;
    }
    /// <summary>
    /// The threshold is half the system drag size per axis, with a strict comparison. With a 4×4
    /// drag size, 3 px counts as a drag and 2 px does not.
    /// </summary>
    static bool BeyondClick(Point a, Point b) { Size s = SystemInformation.DragSize; return Math.Abs(a.X - b.X) > s.Width / 2 || Math.Abs(a.Y - b.Y) > s.Height / 2; }
    protected override void OnMouseDown(MouseEventArgs e) {
        if (e.Button == MouseButtons.Right) { DialogResult = DialogResult.Cancel; Close(); return; }
        if (e.Button != MouseButtons.Left) return;
        // The snapshot in initial lets every move be computed from the press, so rounding never
        // drifts.
        start = e.Location; initial = selection; operation = Hit(start); moved = false; dragging = true; Capture = true;
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        if (!dragging) {
            int h = Hit(e.Location);
            Cursor = h == 9 ? Cursors.SizeAll : h == 2 || h == 6 ? Cursors.SizeNS : h == 4 || h == 8 ? Cursors.SizeWE : h == 1 || h == 5 ? Cursors.SizeNWSE : h == 3 || h == 7 ? Cursors.SizeNESW : Cursors.Cross;
            return;
        }
        // Movement below the threshold leaves the selection untouched, so a slightly shaky click
        // still confirms.
        if (!moved && BeyondClick(start, e.Location)) moved = true;
        if (!moved) return;
        selection = Adjust(initial, start, e.Location, operation, limit);
        Invalidate();
    }
    /// <summary>
    /// Op 9 shifts the rectangle and clamps it inside bounds. Op 0 spans the two points and clips
    /// the result. Ops 1–8 move only the grabbed edges, keeping each side at least 8 px. For
    /// example, r (100,100,300,200), start (200,150) and p (400,350) with op 9 give
    /// (300,300,300,200). X is capped at 1000 − 300 = 700.
    /// </summary>
    public static Rectangle Adjust(Rectangle r, Point start, Point p, int op, Rectangle bounds) {
        int dx = p.X - start.X, dy = p.Y - start.Y;
        if (op == 9) {
            int x = Math.Max(bounds.Left, Math.Min(bounds.Right - r.Width, r.X + dx));
            int y = Math.Max(bounds.Top, Math.Min(bounds.Bottom - r.Height, r.Y + dy));
            return new Rectangle(x, y, r.Width, r.Height);
        }
        if (op == 0) return Rectangle.Intersect(Rectangle.FromLTRB(Math.Min(start.X, p.X), Math.Min(start.Y, p.Y), Math.Max(start.X, p.X), Math.Max(start.Y, p.Y)), bounds);
        int l = r.Left, t = r.Top, right = r.Right, b = r.Bottom;
        // For example, dragging the top-left handle to x=500 while right=400 stops the left edge
        // at 392.
        if (op == 1 || op == 7 || op == 8) l = Math.Max(bounds.Left, Math.Min(right - 8, p.X));
        // The right-edge ops never change l, so l + 8 here is measured from the original left
        // edge.
        if (op == 3 || op == 4 || op == 5) right = Math.Min(bounds.Right, Math.Max(l + 8, p.X));
        if (op == 1 || op == 2 || op == 3) t = Math.Max(bounds.Top, Math.Min(b - 8, p.Y));
        if (op == 5 || op == 6 || op == 7) b = Math.Min(bounds.Bottom, Math.Max(t + 8, p.Y));
        return Rectangle.FromLTRB(l, t, right, b);
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        if (e.Button != MouseButtons.Left || !dragging) return;
        if (BeyondClick(start, e.Location)) moved = true;
        // Only a still click inside the selection confirms. A still click on a handle or outside
        // only repaints.
        bool click = operation == 9 && !moved;
        // The release point gets a final Adjust in case no move event arrived for it.
        if (moved) selection = Adjust(initial, start, e.Location, operation, limit);
        dragging = false; Capture = false;
        if (click) Confirm(); else Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (selection.Width > 0 && selection.Height > 0) {
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, 120, 108))) e.Graphics.FillRectangle(fill, selection);
            using (Pen pen = new Pen(Theme.Accent, 3)) e.Graphics.DrawRectangle(pen, selection);
            using (SolidBrush handle = new SolidBrush(Color.White)) foreach (Point p in Handles()) e.Graphics.FillRectangle(handle, p.X - 4, p.Y - 4, 8, 8);
            TextRenderer.DrawText(e.Graphics, selection.Width + " × " + selection.Height, Font, new Point(selection.Left + 12, selection.Top + 12), Color.White, Color.Black);
        }
        // The hint box stays at least 20 px from the client origin and is 280–720 px wide.
        Rectangle hintBox = new Rectangle(Math.Max(20, limit.Left + 12), Math.Max(20, limit.Top + 12), Math.Max(280, Math.Min(720, limit.Width - 24)), 76);
        TextRenderer.DrawText(e.Graphics, hint + "\n영역 안 클릭: 확정 · 드래그 / 모서리: 조정 · Enter 확정 · Esc 취소", Font, hintBox, Color.White, Color.Black, TextFormatFlags.WordBreak);
    }
    public static void Test() {
        Rectangle window = new Rectangle(100, 100, 300, 200), bounds = new Rectangle(0, 0, 1000, 800);
        // This test expects a 1 px move to count as a click, so the window rectangle comes back
        // unchanged as OK.
        using (RegionPicker p = new RegionPicker(window, bounds, "test")) { Point c = new Point(200 - p.Left, 180 - p.Top); p.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, c.X, c.Y, 0)); p.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, c.X + 1, c.Y, 0)); p.OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, c.X + 1, c.Y, 0)); if (p.DialogResult != DialogResult.OK || p.Selection != window) throw new Exception("Click confirm failed"); }
        // A 40×30 drag inside moves (100,100) to (140,130) and leaves the result None.
        using (RegionPicker p = new RegionPicker(window, bounds, "test")) { Point c = new Point(200 - p.Left, 180 - p.Top); p.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, c.X, c.Y, 0)); p.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, c.X + 40, c.Y + 30, 0)); p.OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, c.X + 40, c.Y + 30, 0)); if (p.DialogResult != DialogResult.None || p.Selection != new Rectangle(140, 130, 300, 200)) throw new Exception("Drag must adjust without confirm"); }
        Rectangle b = new Rectangle(0, 0, 1000, 800), r = new Rectangle(100, 100, 300, 200);
        if (Adjust(r, new Point(200, 150), new Point(400, 350), 9, b) != new Rectangle(300, 300, 300, 200)) throw new Exception("Region move failed");
        // Dragging the bottom-right handle (op 5) to (500,400) moves only the right and bottom
        // edges, giving a 400×300 rectangle.
        if (Adjust(r, Point.Empty, new Point(500, 400), 5, b) != new Rectangle(100, 100, 400, 300)) throw new Exception("Region resize failed");
        // A far negative move is clamped to the bounds' top-left corner.
        if (!b.Contains(Adjust(r, Point.Empty, new Point(-900, -900), 9, b))) throw new Exception("Region bounds failed");
    }
}
