/*
 * Shows a translucent, topmost overlay over a target window so the user can drag that window to a
 * new place. While the left button is held, a 16 ms timer moves the target to follow the cursor,
 * optionally snapped through DesktopPlacement, and re-fits the overlay to the target after each
 * step. Releasing the button or pressing Enter moves the target to the position
 * DesktopPlacement.Recover returns, reapplies its crop and closes with OK. Escape, right click, or
 * a close that sets no result returns the target to its starting location. Failures are kept in
 * Error and close with Abort.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class DragMover : Form {
    readonly DirectWindow target;
    readonly bool snap;
    readonly Point original;
    Point mouseStart, anchor;
    bool dragging;
    Timer timer;
    public string Error { get; private set; }
    public DragMover(DirectWindow window, bool snapEdges = true) {
        // The location captured here is the single rollback point that every cancel path restores.
        target = window; snap = snapEdges; original = target.VisibleBounds.Location;
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; Bounds = target.VisibleBounds;
        TopMost = true; ShowInTaskbar = false; BackColor = Color.White; Opacity = 0.25; Cursor = Cursors.SizeAll;
        DoubleBuffered = true; KeyPreview = true; Font = Theme.Font(10f, true);
        // The timer ticks for the form's whole life but only acts while dragging. It polls
        // Control.MousePosition instead of relying on MouseMove.
        timer = new Timer { Interval = 16 }; timer.Tick += delegate { if (dragging) ApplyMove(); }; timer.Start();
    }
    protected override void OnShown(EventArgs e) { base.OnShown(e); Activate(); }
    void ApplyMove() {
        try {
            Point now = Control.MousePosition;
            // The offset is measured from the press and is not accumulated per tick. For example,
            // anchor (100,50), press at (300,200) and cursor at (340,230) give (140,80), using the
            // target's current size.
            Rectangle bounds = new Rectangle(anchor.X + now.X - mouseStart.X, anchor.Y + now.Y - mouseStart.Y, target.VisibleBounds.Width, target.VisibleBounds.Height);
            // Holding Shift skips snapping for this step.
            if (snap && (Control.ModifierKeys & Keys.Shift) == 0) bounds = DesktopPlacement.Snap(bounds, DesktopPlacement.Areas(), 16);
            // Re-fitting the overlay to the moved target keeps it under the cursor.
            target.Move(bounds.X, bounds.Y); Bounds = target.VisibleBounds;
        } catch (Exception e) { Error = e.Message; DialogResult = DialogResult.Abort; Close(); }
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Right) { CancelMove(); return; }
        if (e.Button != MouseButtons.Left) return;
        // Both points are in screen coordinates. Capture keeps mouse messages arriving at this
        // form even if the cursor leaves it.
        mouseStart = Control.MousePosition; anchor = target.VisibleBounds.Location; dragging = true; Capture = true;
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || !dragging) return;
        // The last move uses the release position. If that move failed, ApplyMove has already
        // closed with Abort, so the Error check below skips the second close.
        ApplyMove(); dragging = false; Capture = false;
        if (Error == null) {
            try {
                Rectangle r = DesktopPlacement.Recover(target.VisibleBounds, DesktopPlacement.Areas());
                target.Move(r.X, r.Y); target.ReapplyCrop(); DialogResult = DialogResult.OK;
            } catch (Exception ex) { Error = ex.Message; DialogResult = DialogResult.Abort; }
            Close();
        }
    }
    void CancelMove() {
        dragging = false; Capture = false;
        try { target.Move(original.X, original.Y); target.ReapplyCrop(); }
        catch (Exception e) { Error = e.Message; }
        DialogResult = DialogResult.Cancel; Close();
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) CancelMove();
        // Enter confirms the same way a release does, even if no drag happened.
        if (e.KeyCode == Keys.Return) {
            dragging = false; Capture = false;
            try { Rectangle r = DesktopPlacement.Recover(target.VisibleBounds, DesktopPlacement.Areas()); target.Move(r.X, r.Y); target.ReapplyCrop(); DialogResult = DialogResult.OK; }
            catch (Exception ex) { Error = ex.Message; DialogResult = DialogResult.Abort; }
            Close();
        }
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // The Math.Max calls keep the rectangle at least 1 px on a very small overlay.
        using (Pen p = new Pen(Theme.Accent, 3)) e.Graphics.DrawRectangle(p, 1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
        TextRenderer.DrawText(e.Graphics, "여기를 잡고 드래그하세요\n놓으면 완료 · Esc / 오른쪽 클릭: 취소", Font, ClientRectangle, Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
    protected override void OnFormClosing(FormClosingEventArgs e) {
        dragging = false; Capture = false;
        // A close that sets no result, or the Cancel a modal close from the system menu or Alt+F4
        // sets before this runs, is treated as a cancel and moves the window back.
        if (DialogResult == DialogResult.None || DialogResult == DialogResult.Cancel) {
            try {
                // The restore is skipped when the target is no longer alive. The result is still
                // forced to Cancel.
                if (target.IsAlive) {
                    target.Move(original.X, original.Y); target.ReapplyCrop();
                }
            } catch (Exception ex) { Error = ex.Message; }
            // This turns a None result into Cancel, so callers see a cancel. After CancelMove,
            // this block runs once more and repeats the restore.
            DialogResult = DialogResult.Cancel;
        }
        base.OnFormClosing(e);
    }
    public static void Test() {
        // Calls OnFormClosing directly on a form that was never shown. It checks that a moved host
        // window goes back to its start both times.
        using (Form host = new Form { Size = new Size(400, 240) }) using (DirectWindow w = new DirectWindow(host.Handle)) using (DragMover m = new DragMover(w)) {
            Point start = w.VisibleBounds.Location; w.Move(start.X + 60, start.Y + 40); m.OnFormClosing(new FormClosingEventArgs(CloseReason.UserClosing, false));
            if (w.VisibleBounds.Location != start || m.DialogResult != DialogResult.Cancel) throw new Exception("Move close rollback failed");
            // A modal close from the system menu or Alt+F4 has already set Cancel when FormClosing runs.
            w.Move(start.X + 60, start.Y + 40); m.OnFormClosing(new FormClosingEventArgs(CloseReason.UserClosing, false));
            if (w.VisibleBounds.Location != start) throw new Exception("Modal close rollback failed");
        }
    }
    /// <summary>
    /// Stops the polling timer with the form so it cannot tick against a disposed target.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing && timer != null) { timer.Dispose(); timer = null;} base.Dispose(disposing); }
}
