using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Outside directional resize mode. The source window is resized live and
/// the GHView frame follows. Right button or Escape restores the old size;
/// left button or Enter applies the new size.
/// </summary>
internal sealed class VideoSizer : Form {
    private readonly DirectWindow target;
    private readonly Rectangle original;
    private Rectangle startBounds;
    private Point startMouse;
    private int corner;
    private bool dragging;
    private Timer timer;
    public string Error { get; private set; }

    public VideoSizer(DirectWindow window) {
        target = window;
        original = target.Bounds;
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
        Bounds = original; TopMost = true; ShowInTaskbar = false;
        BackColor = Color.White; Opacity = 0.28;
        Cursor = Cursors.Default; DoubleBuffered = true; KeyPreview = true;
        Font = Theme.Font(10f, true);
        // Polls about 30 times a second. Ticks outside a drag do nothing, so the timer can run for
        // the form's whole life.
        timer = new Timer { Interval = 33 };
        timer.Tick += delegate { if (dragging) ApplyResize(); };
        timer.Start();
    }

    /// <summary>
    /// Only the 28-pixel corner squares count as handles. Edges and the middle return 0, which
    /// OnMouseDown ignores.
    /// </summary>
    private int Hit(Point p) {
        bool left = p.X < 28, right = p.X > Width - 28, top = p.Y < 28, bottom = p.Y > Height - 28;
        if (left && top) return 1; if (right && top) return 3;
        if (right && bottom) return 5; if (left && bottom) return 7;
        return 0;
    }
    // 1 NW, 3 NE, 5 SE, 7 SW. The axis with the larger relative distance wins.
    public static Rectangle Compute(Rectangle initial, Point delta, int handle, Rectangle screen) {
        // Left-side handles negate X and top handles negate Y, so moving away from the fixed
        // corner is positive growth. Dividing by the start size makes the two axes comparable. A
        // tie goes to X.
        double x = (handle == 1 || handle == 7 ? -delta.X : delta.X) / (double)initial.Width;
        double y = (handle == 1 || handle == 3 ? -delta.Y : delta.Y) / (double)initial.Height;
        double growth = Math.Abs(x) >= Math.Abs(y) ? x : y;
        // For a 320x180 start on a 1920x1080 screen, minimum is max(0.5, 0.5) = 0.5, giving
        // 160x90, and maximum is min(5.4, 5.4) = 5.4. Growth below -1 would make 1 + growth
        // negative, so this clamp is what keeps the size positive.
        double minimum = Math.Max(160d / initial.Width, 90d / initial.Height);
        double maximum = Math.Min(.9 * screen.Width / initial.Width, .9 * screen.Height / initial.Height);
        // On a working area too small for the 160x90 floor, the floor wins over the screen cap.
        if (maximum < minimum) maximum = minimum;
        double ratio = Math.Max(minimum, Math.Min(maximum, 1 + growth));
        // One ratio for both sides keeps the aspect. Math.Max stops rounding from yielding a zero
        // size.
        int w = Math.Max(1, (int)Math.Round(initial.Width * ratio));
        int h = Math.Max(1, (int)Math.Round(initial.Height * ratio));
        // The corner opposite the handle stays put. For NW, 320x180 at (100,100) scaled 0.75
        // becomes 240x135 at (180,145).
        int left = handle == 1 || handle == 7 ? initial.Right - w : initial.Left;
        int top = handle == 1 || handle == 3 ? initial.Bottom - h : initial.Top;
        return new Rectangle(left, top, w, h);
    }

    private void ApplyResize() {
        try {
            // This uses screen coordinates, like startMouse, so the delta doesn't change as the
            // overlay moves under the pointer.
            Point m = Control.MousePosition;
            Rectangle next = Compute(startBounds,
                new Point(m.X - startMouse.X, m.Y - startMouse.Y), corner,
                Screen.FromRectangle(startBounds).WorkingArea);
            // Skips the native calls on ticks where the pointer movement doesn't change the
            // result.
            if (next == target.Bounds) return;
            // Resize clears any crop, so the Move below positions the full window.
            target.Resize(next.Width, next.Height);
            Rectangle actual = target.Bounds;
            // Anchor the opposite corner exactly; otherwise an application
            // minimum-size adjustment would leave the chosen edge behind.
            int left = (corner == 1 || corner == 7)
                ? startBounds.Right - actual.Width : startBounds.Left;
            int top = (corner == 1 || corner == 3)
                ? startBounds.Bottom - actual.Height : startBounds.Top;
            target.Move(left, top);
            // Keeps the overlay exactly over the source window.
            Bounds = target.Bounds; Invalidate();
        } catch (Exception ex) {
            Error = ex.Message;
            dragging = false;
            // An Abort result makes OnFormClosing skip its rollback, so after a failure
            // the window keeps its last applied size.
            DialogResult = DialogResult.Abort;
            Close();
        }
    }
    /// <summary>
    /// Activation lets KeyPreview deliver Escape and Enter without a click first.
    /// </summary>
    protected override void OnShown(EventArgs e) { base.OnShown(e); Activate(); }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Right) { CancelResize(); return; }
        if (e.Button != MouseButtons.Left) return;
        // e.Location is in client coordinates and only picks the handle. The drag baseline is
        // taken in screen coordinates.
        corner = Hit(e.Location); if (corner == 0) return;
        startBounds = target.Bounds; startMouse = Control.MousePosition;
        // Capture keeps mouse-up coming here even when the pointer leaves the overlay mid-drag.
        dragging = true; Capture = true;
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (!dragging) {
            int h = Hit(e.Location);
            Cursor = h == 1 || h == 5 ? Cursors.SizeNWSE : h == 3 || h == 7 ? Cursors.SizeNESW : Cursors.Default;
        }
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || !dragging) return;
        // A last resize covers any movement since the latest tick.
        ApplyResize(); dragging = false; Capture = false;
        // If that resize failed, ApplyResize already closed with Abort, and OK must not replace
        // it.
        if (Error == null) { DialogResult = DialogResult.OK; Close(); }
    }
    // Escape or a right click is an actual cancellation, so the original
    // source-window geometry is restored.
    private void CancelResize() {
        dragging = false; Capture = false;
        // Size comes first, then position. Resize keeps the current top-left, so only the
        // following Move puts the window back on its original origin.
        try { target.Resize(original.Width, original.Height); target.Move(original.X, original.Y); }
        catch (Exception ex) { Error = ex.Message; }
        // The result is Cancel even when the rollback failed. Error carries the reason.
        DialogResult = DialogResult.Cancel; Close(); }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) CancelResize();
        if (e.KeyCode == Keys.Return) {
            // Enter keeps whatever size the last tick applied, without a final resize.
            dragging = false; Capture = false; DialogResult = DialogResult.OK; Close(); }
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        using (Pen p = new Pen(Theme.Accent, 3)) e.Graphics.DrawRectangle(p, 1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
        using (SolidBrush b = new SolidBrush(Color.Black)) {
            // The black squares sit inside the 28-pixel hit zones and mark the grab points.
            e.Graphics.FillRectangle(b, 2, 2, 13, 13); e.Graphics.FillRectangle(b, Width - 15, 2, 13, 13);
            e.Graphics.FillRectangle(b, 2, Height - 15, 13, 13); e.Graphics.FillRectangle(b, Width - 15, Height - 15, 13, 13);
        }
        TextRenderer.DrawText(e.Graphics, "모서리를 끌어 영상 크기 조절\n놓으면 완료 · Esc 취소\n" + target.Bounds.Width + " × " + target.Bounds.Height, Font, ClientRectangle,
            Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
    protected override void OnFormClosing(FormClosingEventArgs e) {
        dragging = false; Capture = false;
        // None, or the Cancel a modal close sets before this runs, means the form is closing some
        // other way, such as Alt+F4. That is treated as cancel and rolled back.
        if (DialogResult == DialogResult.None || DialogResult == DialogResult.Cancel) {
            try {
                // IsAlive avoids restoring a window that has closed or whose handle was reused.
                if (target.IsAlive) { target.Resize(original.Width, original.Height); target.Move(original.X, original.Y); }
            } catch (Exception ex) { Error = ex.Message; }
            DialogResult = DialogResult.Cancel;
        }
        base.OnFormClosing(e);
    }
    protected override void Dispose(bool disposing) {
        if (disposing && timer != null) { timer.Dispose(); timer = null; }
        base.Dispose(disposing);
    }
    // A close/rollback smoke test.
    public static void Test() {
        using (Form host = new Form { Size = new Size(400, 240) }) {
            using (DirectWindow target = new DirectWindow(host.Handle)) {
                using (VideoSizer sizer = new VideoSizer(target)) {
                    Rectangle original = target.Bounds;
                    target.Resize(500, 300); target.Move(original.X + 20, original.Y + 20);
                    // Called directly while DialogResult is still None, so the rollback path runs.
                    sizer.OnFormClosing(new FormClosingEventArgs(CloseReason.UserClosing, false));
                    if (target.Bounds != original || sizer.DialogResult != DialogResult.Cancel)
                        throw new Exception("Resize close rollback failed");
                    // A modal close from the system menu or Alt+F4 has already set Cancel when FormClosing runs.
                    target.Resize(500, 300); target.Move(original.X + 20, original.Y + 20);
                    sizer.OnFormClosing(new FormClosingEventArgs(CloseReason.UserClosing, false));
                    if (target.Bounds != original) throw new Exception("Modal close resize rollback failed");
                }
            }
        }
        // Locks the scale-from-opposite-anchor contract used by resizing.
        Rectangle rect = new Rectangle(100, 100, 320, 180);
        Rectangle screen = new Rectangle(0, 0, 1920, 1080);
        // Larger x distance scales y in the same direction. NE/SE therefore
        // grow, while SW/NW (left-side handles) shrink for rightward movement.
        Rectangle outward = Compute(rect, new Point(160, 90), 5, screen);
        if (outward != new Rectangle(100, 100, 480, 270)) throw new Exception("Scale up failed");
        Rectangle mainAxis = Compute(rect, new Point(80, 45), 1, screen);
        if (mainAxis != new Rectangle(180, 145, 240, 135)) throw new Exception("Top-left scale failed");
        // -500 on SE makes 1 + growth negative, and the floor ratio 0.5 yields exactly 160x90.
        Rectangle clamped = Compute(rect, new Point(-500, -500), 5, screen);
        if (clamped.Width < 160 || clamped.Height < 90) throw new Exception("Minimum video size failed");
    }
}
