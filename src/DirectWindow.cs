/*
 * Takes over an existing top-level window by its handle and changes how it is shown: it keeps the
 * window above others, sets its opacity, can let input pass through it and can clip it to a
 * rectangle. The constructor saves the original style bits, placement, window region, layered
 * attributes and process id before changing anything. The public setters first confirm that the
 * same window and process are still present, then change state. Dispose runs the restore steps in
 * a fixed order and collects their errors, not stopping at the first failure. Test runs the whole
 * sequence against a temporary form and checks that its state is restored.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Applies the display options directly to the browser/desktop window: the
/// window is kept above other windows, can be made click-through and
/// transparent, and only a chosen rectangle inside it (the video area) can
/// be shown. Alpha is applied through a layered window.
/// </summary>
internal sealed class DirectWindow : IDisposable {
    /// <summary>
    /// The first two are bits of the style word read and written at index -20. The last three are
    /// SetWindowPos flags, so calls that only change z-order or position keep focus and leave size
    /// or position alone.
    /// </summary>
    private const int Layered = 0x00080000;
    private const int Transparent = 0x20;
    private const uint NoActivate = 0x0010;
    private const uint NoMove = 0x0002;
    private const uint NoSize = 0x0001;
    /// <summary>
    /// Values saved by the first HideDecorations call, so RestoreDecorations can put them back; the
    /// has- flags record whether each read succeeded.
    /// </summary>
    private int originalPolicy;
    private int originalCorner; private int originalBorder;
    private bool hasCorner; private bool hasBorder; private bool decorationChanged;

    /// <summary>
    /// A snapshot taken in the constructor and used by Dispose to undo every change.
    /// </summary>
    private uint originalPid;
    private bool originalVisible;
    private int originalStyle;
    private PLACEMENT placement;
    private IntPtr originalRegion;
    private bool hadRegion;
    private bool hadAlpha;
    private bool hidden;
    public string RestoreError { get; private set; }
    private bool disposed;
    private uint originalKey;
    private uint originalAlphaFlags;
    private byte originalAlpha;
    /// <summary>
    /// Saves the original values only on the first call, so a second crop does not save the already
    /// hidden values as the originals. The three writes happen on every call, and their results are
    /// ignored.
    /// </summary>
    private void HideDecorations() {
        if (!decorationChanged) {
            // If attribute 2 cannot be read, the saved value comes from attribute 1 instead: 0
            // when that read fails or returns nonzero, otherwise 1.
            if (DwmGetWindowAttribute(Handle, 2, out originalPolicy, 4) != 0)
                originalPolicy = DwmGetWindowAttribute(Handle, 1, out int enabled, 4) != 0
                    || enabled != 0 ? 0 : 1;
            hasCorner = DwmGetWindowAttribute(Handle, 33, out originalCorner, 4) == 0;
            if (!hasCorner) originalCorner = 0;
            hasBorder = DwmGetWindowAttribute(Handle, 34, out originalBorder, 4) == 0;
            if (!hasBorder) originalBorder = -1; // default border color
            decorationChanged = true;
        }
        // off is written to attributes 2 and 33, and none (-2) to the border attribute.
        int off = 1, none = -2;
        DwmSetWindowAttribute(Handle, 2, ref off, 4);
        DwmSetWindowAttribute(Handle, 33, ref off, 4);
        DwmSetWindowAttribute(Handle, 34, ref none, 4);
    }
    /// <summary>
    /// Does nothing unless HideDecorations ran, and it clears the flag so that a later crop saves
    /// fresh originals.
    /// </summary>
    private void RestoreDecorations() {
        if (!decorationChanged) return;
        DwmSetWindowAttribute(Handle, 2, ref originalPolicy, 4);
        DwmSetWindowAttribute(Handle, 33, ref originalCorner, 4);
        DwmSetWindowAttribute(Handle, 34, ref originalBorder, 4);
        decorationChanged = false;
    }

    /// <summary>
    /// Crop is window-relative, but SetCrop expects screen coordinates. For example, a window at
    /// (100,100) with Crop (20,40,180,100) passes (120,140,180,100), which SetCrop turns back into
    /// (20,40,180,100).
    /// </summary>
    public void ReapplyCrop() {
        if (Crop.IsEmpty) return;
        Rectangle raw = Bounds;
        // Reapplies the current crop at its window-relative position.
        SetCrop(new Rectangle(raw.X + Crop.X, raw.Y + Crop.Y, Crop.Width, Crop.Height));
    }
    private void WriteStyle(int value) {
        // SetWindowLong legitimately returns zero when the previous style
        // was zero. Clear the error before the call; only a zero return
        // followed by a real error code throws.
        ClearLastError(0);
        int returned = SetWindowLong(Handle, -20, value);
        int error = Marshal.GetLastWin32Error();
        if (returned == 0 && error != 0) throw new System.ComponentModel.Win32Exception(error);
    }

    /// <summary>
    /// True while the source window still exists and belongs to the same
    /// process instance that was adopted, not merely a reused raw HWND.
    /// </summary>
    public bool IsAlive {
        // Comparing the process id guards against a closed window whose handle value has been
        // reused by another process.
        get { uint pid; return !disposed && IsWindow(Handle)
                && GetWindowThreadProcessId(Handle, out pid) != 0u && pid == originalPid; }
    }
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int n);
    [DllImport("user32.dll", SetLastError = true)] private static extern int SetWindowLong(IntPtr h, int n, int value);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(IntPtr h, ref PLACEMENT p);
    [DllImport("user32.dll")] private static extern bool SetWindowPlacement(IntPtr h, ref PLACEMENT p);

    public IntPtr Handle { get; private set; }
    public bool Through { get; private set; }
    public int Alpha { get; private set; }
    public Rectangle Crop { get; private set; }
    public bool Hidden { get { return hidden; } }

    /// <summary>
    /// The two early throws happen before any region is created, so nothing needs freeing. Any
    /// later failure runs Dispose to undo the partial changes and then rethrows.
    /// </summary>
    public DirectWindow(IntPtr hwnd) {
        if (!IsWindow(hwnd)) throw new Exception("원본 창이 닫혔습니다.");
        Handle = hwnd;
        RestoreError = "";
        GetWindowThreadProcessId(hwnd, out originalPid);
        originalVisible = IsWindowVisible(hwnd);
        originalStyle = GetWindowLong(hwnd, -20);
        // GetWindowPlacement requires Length to hold the struct size before the call.
        placement.Length = Marshal.SizeOf(typeof(PLACEMENT));
        if (!GetWindowPlacement(hwnd, ref placement)) throw new Exception("창 상태를 읽을 수 없습니다.");
        // An empty region for GetWindowRgn to copy into; a nonzero return is taken as the window
        // having had its own region. Dispose deletes this region.
        originalRegion = CreateRectRgn(0, 0, 0, 0);
        hadRegion = GetWindowRgn(hwnd, originalRegion) != 0;
        // hadAlpha gates whether the saved key, alpha and flags are ever written back.
        hadAlpha = GetLayeredWindowAttributes(hwnd, out originalKey, out originalAlpha, out originalAlphaFlags);
        Alpha = 100;
        try {
            // SW_RESTORE, then bring the target above other windows once and
            // apply the default alpha.
            ShowWindow(hwnd, 9);
            Top();
            SetAlpha(85);
        } catch { Dispose(); throw; }
    }

    /// <summary>Current full window bounds on the screen.</summary>
    public Rectangle Bounds {
        // The return value of GetWindowRect is not checked, so a failed call gives whatever r
        // holds.
        get { RECT r; GetWindowRect(Handle, out r); return r.Rect; }
    }
    /// <summary>
    /// Screen area actually visible after clipping the source window to a
    /// rectangle (equals Bounds when there is no crop).
    /// </summary>
    public Rectangle VisibleBounds {
        get {
            Rectangle raw = Bounds;
            return Crop.IsEmpty ? raw
                : new Rectangle(raw.X + Crop.X, raw.Y + Crop.Y, Crop.Width, Crop.Height);
        }
    }

    /// <summary>
    /// Each public operation calls this first, so it throws once the window is gone or disposed.
    /// </summary>
    private void Check() {
        if (!IsAlive) throw new Exception("연결된 창이 없습니다. 창을 다시 선택하세요.");
    }
    public void Top() {
        Check();
        // Handle -1 as the insert-after window places the target above other windows; the flags
        // leave position, size and focus unchanged.
        if (!SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, NoActivate | NoMove | NoSize))
            throw new System.ComponentModel.Win32Exception();
    }
    public void SetAlpha(int percent) {
        Check();
        // Clamps the value to 15..100. For example, 5 becomes 15, giving byte 38.
        Alpha = Math.Max(15, Math.Min(100, percent));
        int style = GetWindowLong(Handle, -20);
        // Pass-through keeps the layered bit even at 100%, because SetThrough sets Layered
        // together with Transparent.
        if (Alpha < 100 || Through) {
            WriteStyle(style | Layered);
            // Maps the percentage to 0..255: 85 gives round(216.75) = 217, and 60 gives 153.
            byte value = (byte)Math.Round(Alpha * 255.0 / 100.0);
            if (!SetLayeredWindowAttributes(Handle, 0, value, 0x00000002u))
                throw new System.ComponentModel.Win32Exception();
        } else {
            // 100% and pass-through off returns exactly to the original
            // layered/non-layered state of the adopted window.
            WriteStyle((style & ~Layered) | (originalStyle & Layered));
            // The original attributes are written back only if the window was layered before and
            // they could be read.
            if ((originalStyle & Layered) != 0 && hadAlpha)
                SetLayeredWindowAttributes(Handle, originalKey, originalAlpha, originalAlphaFlags);
        }
    }
    public void SetThrough(bool value) {
        Check();
        Through = value;
        int style = GetWindowLong(Handle, -20);
        // Turning pass-through off clears only Transparent. SetAlpha then decides whether Layered
        // stays, based on Alpha and the original style.
        WriteStyle(value ? (style | Layered | Transparent) : (style & ~Transparent));
        SetAlpha(Alpha);
        // Reapply the crop on every pass transition so the visible area
        // stays the same.
        ReapplyCrop();
    }
    public void SetVisible(bool value) {
        // hidden mirrors the last call; the window is raised again each time it is shown.
        Check(); ShowWindow(Handle, value ? 4 : 0); hidden = !value;
        if (value) Top();
    }
    /*
      Clips the window to the given screen rectangle. The rectangle is
      intersected with the result of GetWindowRect and offset by the
      window's own location to get window-relative coordinates.
     */
    public void SetCrop(Rectangle screen) {
        Check();
        Rectangle raw = Bounds;
        // A selection that reaches past the window is cut to the window bounds. If the overlap is
        // less than 8 pixels in either direction, the call throws before anything changes.
        Rectangle window = Rectangle.Intersect(screen, raw);
        if (window.Width < 8 || window.Height < 8) throw new Exception("창 안의 영역을 선택하세요.");
        // Converts to window-relative coordinates. For example, a window at (100,100) and a screen
        // rect (120,140,180,100) give (20,40,180,100).
        Rectangle client = new Rectangle(window.X - raw.X, window.Y - raw.Y, window.Width, window.Height);
        // Decorations are hidden before the region is set, so the clipped area does not show
        // border or corner effects.
        HideDecorations();
        IntPtr region = CreateRectRgn(client.Left, client.Top, client.Right, client.Bottom);
        // On failure with no earlier crop, the decorations are put back; with an earlier crop they
        // stay hidden, because that crop is still in place.
        if (region == IntPtr.Zero) { if (Crop.IsEmpty) RestoreDecorations(); throw new System.ComponentModel.Win32Exception(); }
        // After a successful call the region belongs to the window and is not deleted here. It is
        // deleted only when the call fails.
        if (SetWindowRgn(Handle, region, true) == 0) {
            int error = Marshal.GetLastWin32Error(); DeleteObject(region);
            if (Crop.IsEmpty) RestoreDecorations();
            throw new System.ComponentModel.Win32Exception(error);
        }
        Crop = client;
    }
    /// <summary>
    /// A copy of the saved region is handed to the window so that originalRegion stays owned by
    /// this object. A zero handle removes any clipping.
    /// </summary>
    public void ClearCrop() {
        Check();
        IntPtr region = IntPtr.Zero;
        if (hadRegion) {
            region = CreateRectRgn(0, 0, 0, 0);
            CombineRgn(region, originalRegion, IntPtr.Zero, 5); // RGN_COPY
        }
        if (SetWindowRgn(Handle, region, true) == 0) {
            if (region != IntPtr.Zero) DeleteObject(region);
            throw new System.ComponentModel.Win32Exception();
        }
        Crop = Rectangle.Empty;
        // Decorations are restored only after the region change succeeds.
        RestoreDecorations();
    }
    /// <summary>
    /// Moves the VISIBLE (cropped) area to the given screen position. The
    /// hidden rest of the window is moved along at the same offset, so a
    /// crop located in the middle of the window can still be moved.
    /// </summary>
    public void Move(int x, int y) {
        Check();
        // Offsets by the crop position, so the visible area lands at (x,y). For example, with Crop
        // at (20,40), Move(300,250) places the window at (280,210).
        Point cropAt = Crop.IsEmpty ? Point.Empty : Crop.Location;
        if (!SetWindowPos(Handle, new IntPtr(-1), x - cropAt.X, y - cropAt.Y, 0, 0,
            NoActivate | NoSize))
            throw new System.ComponentModel.Win32Exception();
    }
    public void Resize(int width, int height) {
        Check();
        // A crop is relative to the old window size, so it is cleared
        // before resizing.
        if (!Crop.IsEmpty) ClearCrop();
        // Passing -1 again also keeps the window above others while it is resized.
        if (!SetWindowPos(Handle, new IntPtr(-1), 0, 0, width, height, NoMove | NoActivate))
            throw new System.ComponentModel.Win32Exception();
    }
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);

    /// <summary>
    /// Appends a "name: message" line to RestoreError in place of throwing, so one failed step does
    /// not skip the rest.
    /// </summary>
    private void RestoreStep(Action action, string name) {
        try { action(); }
        catch (Exception ex) { RestoreError += name + ": " + ex.Message + "\n"; }
    }
    private static void Ensure(bool success) {
        if (!success) throw new System.ComponentModel.Win32Exception();
    }
    /// <summary>
    /// Puts the window back to its state when it was selected, including
    /// its "always above" state.
    /// </summary>
    public void Dispose() {
        // disposed is set only in the finally block, because Check inside ClearCrop would fail if
        // IsAlive already saw it as true.
        if (disposed) return;
        try {
            // A vanished or reused window is not touched; only the saved region is freed.
            if (IsAlive) {
                RestoreStep(delegate { ClearCrop(); }, "영역");
                RestoreStep(delegate { RestoreDecorations(); }, "테두리");
                RestoreStep(delegate {
                    // Only the Layered and Transparent bits go back to their original values; the
                    // other style bits are kept as they are now.
                    int current = GetWindowLong(Handle, -20);
                    WriteStyle((current & ~(Layered | Transparent))
                        | (originalStyle & (Layered | Transparent)));
                }, "입력 스타일");
                RestoreStep(delegate {
                    if ((originalStyle & Layered) != 0 && hadAlpha)
                        Ensure(SetLayeredWindowAttributes(Handle, originalKey,
                            originalAlpha, originalAlphaFlags));
                }, "투명도");
                // Restores the saved position, size and show state.
                RestoreStep(delegate { Ensure(SetWindowPlacement(Handle, ref placement)); }, "위치 및 크기");
                RestoreStep(delegate {
                    // Bit 0x8 of the saved style chooses between the two insert-after handles, so
                    // the window's original always-above state is restored.
                    Ensure(SetWindowPos(Handle, (originalStyle & 0x00000008) != 0
                        ? new IntPtr(-1) : new IntPtr(-2), 0, 0, 0, 0,
                        NoActivate | NoMove | NoSize));
                }, "항상 위");
                RestoreStep(delegate {
                    // Hides the window again if it started hidden; otherwise it is shown with the
                    // saved show command only if it is currently not visible.
                    if (!originalVisible) ShowWindow(Handle, 0);
                    else if (!IsWindowVisible(Handle)) ShowWindow(Handle, placement.Show);
                }, "표시 상태");
            }
        } finally {
            disposed = true;
            // Runs even when the window is gone, so the region handle is never leaked.
            if (originalRegion != IntPtr.Zero) { DeleteObject(originalRegion); originalRegion = IntPtr.Zero; }
        }
    }
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] private static extern bool GetLayeredWindowAttributes(IntPtr h, out uint key, out byte alpha, out uint flags);

    [DllImport("user32.dll")] private static extern int GetWindowRgn(IntPtr h, IntPtr r);
    [DllImport("user32.dll", SetLastError = true)] private static extern int SetWindowRgn(IntPtr h, IntPtr r, bool redraw);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateRectRgn(int l, int t, int r, int b);
    [DllImport("gdi32.dll")] private static extern int CombineRgn(IntPtr dst, IntPtr a, IntPtr b, int mode);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int value, int size);
    [DllImport("kernel32.dll", EntryPoint = "SetLastError")] private static extern void ClearLastError(uint error);

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT {
        /// <summary>
        /// The four ints in native order (left, top, right, bottom); Rect converts them with
        /// FromLTRB.
        /// </summary>
        public int L, T, R, B;
        public Rectangle Rect { get { return Rectangle.FromLTRB(L, T, R, B); } }
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct PLACEMENT {
        /// <summary>
        /// Sequential layout matching the native placement structure; Length is filled in before
        /// the read, and Show is reused when restoring visibility.
        /// </summary>
        public int Length, Flags, Show;
        public Point Min, Max;
        public RECT Normal;
    }
    // Regression test.
    public static void Test() {
        // Drives a real form through each operation and then checks that style bits, visibility
        // and bounds match their values from before.
        using (Form f = new Form { Size = new Size(500, 320), Location = new Point(200, 180) }) {
            IntPtr hwnd = f.Handle; Rectangle before = f.Bounds;
            bool wasVisible = IsWindowVisible(hwnd);
            int beforeStyle = GetWindowLong(hwnd, -20);
            using (DirectWindow win = new DirectWindow(hwnd)) {
                byte alpha; uint key, flags;
                // The constructor's default of 85% must read back as byte 217.
                if (win.Alpha != 85 || !GetLayeredWindowAttributes(hwnd, out key, out alpha, out flags) || alpha != 217)
                    throw new Exception("Default alpha 85 failed");
                win.SetAlpha(60);
                if (!GetLayeredWindowAttributes(hwnd, out key, out alpha, out flags) || alpha != 153)
                    throw new Exception("Alpha failed");
                win.SetThrough(true);
                if ((GetWindowLong(hwnd, -20) & Transparent) == 0) throw new Exception("Through on failed");
                win.SetThrough(false);
                if ((GetWindowLong(hwnd, -20) & Transparent) != 0) throw new Exception("Through off failed");
                Rectangle raw = win.Bounds;
                // A crop 20,40 into the window with size 180x100 must leave VisibleBounds at
                // exactly that size.
                win.SetCrop(new Rectangle(raw.X + 20, raw.Y + 40, 180, 100));
                if (win.VisibleBounds.Size != new Size(180, 100)) throw new Exception("Crop failed");
                win.Move(300, 250);
                if (win.VisibleBounds.Location != new Point(300, 250)) throw new Exception("Move failed");
                win.SetThrough(true); win.SetThrough(false);
                if (win.Crop.IsEmpty) throw new Exception("Crop lost after pass toggle");
                win.ClearCrop(); win.Resize(420, 280);
                if (win.Bounds.Size != new Size(420, 280)) throw new Exception("Size failed");
                win.SetVisible(false);
                if (!win.Hidden) throw new Exception("Hide failed");
                win.SetVisible(true);
            }
            if ((GetWindowLong(hwnd, -20) & (Layered | Transparent)) != (beforeStyle & (Layered | Transparent)))
                throw new Exception("Restore style failed");
            if (IsWindowVisible(hwnd) != wasVisible) throw new Exception("Restore visibility failed");
            // Lets pending window messages be processed before Form.Bounds is compared with the
            // original.
            Application.DoEvents();
            if (f.Bounds != before) throw new Exception("Restore bounds failed: " + f.Bounds + " vs " + before);
        }
    }
}
