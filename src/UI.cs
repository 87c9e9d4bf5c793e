/*
 * Owner-drawn WinForms controls in a dark theme: a push button, a slider limited to 15–100, a
 * labelled toggle, a card panel and menu colors, all painted through the static Theme helpers.
 * VideoDetector suggests a screen rectangle for a video inside another window. Suggest runs Detect
 * on a worker task under a 1.2-second limit and allows only one scan at a time through a shared
 * static task. Detect walks that window's UI Automation tree for an element named like a video
 * player. On a timeout, an error, a busy scan or no match, the result comes from Fallback's
 * computed rectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Forms;
internal class ActionButton : Control, IButtonControl
{
 /// <summary>
 /// Selects the accent palette in OnPaint; on that background the text and glyph are drawn in
 /// Theme.Bg.
 /// </summary>
 public bool Primary;
 /// <summary>
 /// Paint-only state. A left press or Space sets pressed; release, focus loss and an Enabled change
 /// clear it.
 /// </summary>
 bool hover, pressed;
 /// <summary>
 /// When set, it is drawn in a 20x20 box: centred alone if Text is empty, otherwise placed to the
 /// left of the text.
 /// </summary>
 public string Glyph;
 DialogResult dialogResult;
 /// <summary>
 /// IButtonControl member; OnClick copies it to the owning form unless it is None.
 /// </summary>
 public DialogResult DialogResult { get { return dialogResult; } set { dialogResult = value; } }
 public ActionButton()
 {
  BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Font(9, true);
  Cursor = Cursors.Hand; TabStop = true; AccessibleRole = AccessibleRole.PushButton;
  SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
   ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
   ControlStyles.OptimizedDoubleBuffer, true);
  // With standard clicks off, Control raises no Click on its own, so OnMouseUp's hit test and the
  // key handlers are the only sources and one press fires once.
  SetStyle(ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, false);
 }
 /// <summary>
 /// The default state is not drawn, so the flag is ignored and only a repaint is asked for.
 /// </summary>
 public void NotifyDefault(bool value) { Invalidate(); }
 public void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }
 protected override void OnClick(EventArgs e)
 {
  base.OnClick(e);
  if (DialogResult != System.Windows.Forms.DialogResult.None && FindForm() != null)
   FindForm().DialogResult = DialogResult;
 }
 protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
 protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
 protected override void OnMouseDown(MouseEventArgs e)
 {
  base.OnMouseDown(e);
  // Capture keeps delivering the mouse-up to this control even when the release happens outside
  // it.
  if (e.Button == MouseButtons.Left && Enabled) { Focus(); pressed = true; Capture = true; Invalidate(); }
 }
 protected override void OnMouseUp(MouseEventArgs e)
 {
  base.OnMouseUp(e);
  if (e.Button != MouseButtons.Left) return;
  // A click counts only if the press started here and the release lands inside the client area, so
  // dragging off cancels it.
  bool click = pressed && ClientRectangle.Contains(e.Location);
  pressed = false; Capture = false; Invalidate();
  if (click && Enabled) OnClick(EventArgs.Empty);
 }
 protected override void OnKeyDown(KeyEventArgs e)
 {
  base.OnKeyDown(e);
  // Space only arms the press; the click fires on key up. Return clicks at once.
  if (e.KeyCode == Keys.Space) { pressed = true; Invalidate(); e.Handled = true; }
  if (e.KeyCode == Keys.Return) { PerformClick(); e.Handled = true; }
 }
 protected override void OnKeyUp(KeyEventArgs e)
 {
  base.OnKeyUp(e);
  if (e.KeyCode == Keys.Space && pressed) { pressed = false; Invalidate(); PerformClick(); e.Handled = true; }
 }
 /// <summary>
 /// Dropping focus mid-Space disarms the press, so the later key up clicks nothing.
 /// </summary>
 protected override void OnLostFocus(EventArgs e) { pressed = false; Invalidate(); base.OnLostFocus(e); }
 protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
 protected override void OnEnabledChanged(EventArgs e) { pressed = false; hover = false; Invalidate(); base.OnEnabledChanged(e); }
 /// <summary>
 /// The text is painted here, so a new one (a profile name, a game mode state) repaints at once.
 /// </summary>
 protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
 protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(BackColor); }
 protected override void OnPaint(PaintEventArgs e)
 {
  Graphics g = e.Graphics; g.Clear(BackColor);
  g.SmoothingMode = SmoothingMode.AntiAlias;
  // Pressed wins over hover. A disabled button is then forced to Theme.Card whatever these give.
  Color bg = Primary ? (pressed ? Color.FromArgb(74, 198, 168) : hover ? Color.FromArgb(137, 243, 214) : Theme.Accent)
    : (pressed ? Color.FromArgb(47, 64, 79) : hover ? Color.FromArgb(36, 49, 63) : Theme.Card);
  Color fg = Enabled ? (Primary ? Theme.Bg : Theme.Text) : Theme.Muted;
  if (!Enabled) bg = Theme.Card;
  Theme.Box(g, new Rectangle(0, 0, Width - 1, Height - 1), bg, 9);
  if (Glyph != null && Text.Length == 0) Theme.Glyph(g, Glyph, new Rectangle((Width - 20) / 2, (Height - 20) / 2, 20, 20), fg);
  else if (Glyph != null)
  {
   Size text = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding);
   // 29 is the 20-pixel glyph plus a 9-pixel gap. Width 110 with text 30 wide: content 59, left
   // max(10, 25) = 25, glyph at 25, text at 54 with width 51.
   int content = 20 + 9 + text.Width, left = Math.Max(10, (Width - content) / 2);
   Theme.Glyph(g, Glyph, new Rectangle(left, (Height - 20) / 2, 20, 20), fg);
   Theme.TextAt(g, Text, Font, new Rectangle(left + 29, 0, Math.Max(1, Width - left - 34), Height), fg,
    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
  }
  else Theme.TextAt(g, Text, Font, ClientRectangle, fg,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
  // The focus outline is inset 3 pixels inside the box and shows only when keyboard cues are on.
  if (Focused && ShowFocusCues) using (GraphicsPath gp = Theme.Round(new Rectangle(3, 3, Width - 7, Height - 7), 6))
  using (Pen p = new Pen(Theme.Accent, 1f)) g.DrawPath(p, gp);
 }
 /// <summary>
 /// Checks that one PerformClick counts once, that a disabled button ignores it, and that the
 /// top-left pixel keeps BackColor (Theme.Bg).
 /// </summary>
 public static void Test()
 {
  using (Form f = new Form())
  using (var b = new ActionButton { Text = "이동", Glyph = "move", Size = new Size(110, 44) })
  {
   f.Controls.Add(b); int count = 0;
   b.Click += delegate { count++; };
   b.PerformClick();
   if (count != 1) throw new Exception("Custom button click failed");
   b.Enabled = false; b.PerformClick();
   if (count != 1) throw new Exception("Disabled button clicked");
   using (var bitmap = new Bitmap(110, 44))
   {
    b.DrawToBitmap(bitmap, new Rectangle(0, 0, 110, 44));
    if (bitmap.GetPixel(0, 0).ToArgb() != Theme.Bg.ToArgb())
     throw new Exception("Button corner was not cleared");
   }
  }
 }
}
internal class SlimSlider : Control
{
 public event EventHandler ValueChanged;
 /// <summary>
 /// Opacity-style value, always held within 15..100; starts at 85.
 /// </summary>
 int value = 85;
 /// <summary>
 /// Clamps before comparing, so ValueChanged fires only on a real change; setting 5 stores 15, and
 /// setting 5 again raises nothing.
 /// </summary>
 public int Value { get { return value; } set { int next = Math.Max(15, Math.Min(100, value)); if (this.value != next) { this.value = next; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); } } }
 public SlimSlider()
 {
  DoubleBuffered = true; Height = 28; TabStop = true; Cursor = Cursors.Hand; BackColor = Theme.Card; AccessibleName = "불투명도";
 }
 protected override void OnPaint(PaintEventArgs e)
 {
  Graphics g = e.Graphics;
  g.SmoothingMode = SmoothingMode.AntiAlias;
  int y = Height / 2, left = 10, right = Width - 10;
  // Maps 15..100 onto the track with integer division: Width 200, Value 85 gives 10 + 180*70/85 =
  // 10 + 148 = 158.
  int x = left + (right - left) * (Value - 15) / (100 - 15);
  using (Pen line = new Pen(Theme.Line, 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
   g.DrawLine(line, left, y, right, y);
  using (Pen p = new Pen(Theme.Accent, 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
   g.DrawLine(p, left, y, x, y);
  using (SolidBrush h = new SolidBrush(Theme.Accent)) g.FillEllipse(h, x - 6, y - 6, 12, 12);
  if (Focused) using (Pen p = new Pen(Theme.Text)) g.DrawEllipse(p, x - 8, y - 8, 16, 16);
 }
 /// <summary>
 /// Inverse of the paint mapping: x 158 at Width 200 gives 15 + round(85*148/180) = 85. Max(1, …)
 /// avoids dividing by zero on narrow widths, and the setter clamps points off the track.
 /// </summary>
 void SetFromX(int x) { Value = 15 + (int)Math.Round((100.0 - 15.0) * (x - 10) / Math.Max(1, Width - 20.0)); }
 protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Focus(); Capture = true; SetFromX(e.X); } }
 /// <summary>
 /// Capture from the mouse-down lets a drag keep updating outside the control.
 /// </summary>
 protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (Capture) SetFromX(e.X); }
 protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Capture = false; }
 /// <summary>
 /// Without this, Left and Right would move focus instead of reaching OnKeyDown.
 /// </summary>
 protected override bool IsInputKey(Keys k) { return k == Keys.Left || k == Keys.Right || base.IsInputKey(k); }
 protected override void OnKeyDown(KeyEventArgs e)
 {
  base.OnKeyDown(e);
  // Steps by 1; the setter clamps at both ends.
  if (e.KeyCode == Keys.Left) Value -= 1;
  if (e.KeyCode == Keys.Right) Value += 1;
 }
}
internal class PassSwitch : Control
{
 /// <summary>
 /// Read only while painting; assigning it does not repaint by itself.
 /// </summary>
 public bool Checked;
 bool hover;
 public PassSwitch() { DoubleBuffered = true; Cursor = Cursors.Hand; TabStop = true; BackColor = Theme.Card; AccessibleName = "마우스 통과 전환"; }
 protected override void OnPaint(PaintEventArgs e)
 {
  Graphics g = e.Graphics;
  g.SmoothingMode = SmoothingMode.AntiAlias;
  // The 44x24 track sits against the right edge; the 18-pixel knob sits at offset 23 when checked
  // and 3 when not.
  Theme.Box(g, new Rectangle(Width - 48, 10, 44, 24), Checked ? Theme.Accent : Theme.Line, 12);
  using (SolidBrush b = new SolidBrush(Checked ? Theme.Bg : Theme.Muted)) g.FillEllipse(b, Width - 48 + (Checked ? 23 : 3), 13, 18, 18);
  using (Font f = Theme.Font(9, true)) Theme.TextAt(g, "마우스 통과", f, new Rectangle(0, 0, Width - 60, 26), Enabled ? Theme.Text : Theme.Muted, TextFormatFlags.VerticalCenter);
  using (Font f = Theme.Font(8, false)) Theme.TextAt(g, Checked ? "게임에 클릭을 전달하고 있어요" : "켜면 뒤에 있는 게임을 조작할 수 있어요", f, new Rectangle(0, 25, Width - 52, 22), Theme.Muted, TextFormatFlags.VerticalCenter);
  if (hover || Focused) using (Pen p = new Pen(Theme.Line)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
 }
 protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
 protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
 /// <summary>
 /// Space raises Click the same way a mouse click does; OnKeyDown does not change Checked.
 /// </summary>
 protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; } base.OnKeyDown(e); }
}
/// <summary>
/// The rounded card the panel groups its controls on. Children use BackColor Theme.Card.
/// </summary>
internal class Surface : Control
{
 /// <summary>
 /// The page colour fills the area around the card box, and ResizeRedraw repaints the whole box on
 /// resize.
 /// </summary>
 public Surface() { DoubleBuffered = true; BackColor = Theme.Bg; SetStyle(ControlStyles.ResizeRedraw, true); }
 protected override void OnPaint(PaintEventArgs e)
 {
  e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
  Theme.Box(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Theme.Card, 12);
 }
}
/// <summary>
/// Maps the drop-down background and image margin to Theme.Card, and the selection, borders and
/// separators to Theme.Line.
/// </summary>
internal class DarkMenuColors : ProfessionalColorTable
{
 public override Color ToolStripDropDownBackground { get { return Theme.Card; } }
 public override Color ImageMarginGradientBegin { get { return Theme.Card; } }
 public override Color ImageMarginGradientMiddle { get { return Theme.Card; } }
 public override Color ImageMarginGradientEnd { get { return Theme.Card; } }
 public override Color MenuItemSelected { get { return Theme.Line; } }
 public override Color MenuBorder { get { return Theme.Line; } }
 public override Color MenuItemBorder { get { return Theme.Line; } }
 public override Color SeparatorDark { get { return Theme.Line; } }
 public override Color SeparatorLight { get { return Theme.Line; } }
}
/// <summary>
/// Detected is set only by a match in Detect; Fallback leaves it false and returns empty Bounds for
/// windows under 8 pixels.
/// </summary>
internal sealed class VideoCandidate
{
 public Rectangle Bounds;
 public bool Detected;
 public string Reason;
}
internal static class VideoDetector
{
 static readonly object gate = new object();
 /// <summary>
 /// The last scan started. It is shared by all callers and read and replaced only under gate.
 /// </summary>
 static Task<VideoCandidate> active;
 public static async Task<VideoCandidate> Suggest(IntPtr hwnd, Rectangle window)
 {
  Func<VideoCandidate> work = delegate { return Detect(hwnd, window); };
  Task<VideoCandidate> pending;
  lock (gate)
  {
   // While a scan is still running, the caller gets the fallback at once instead of a second scan.
   if (active != null && !active.IsCompleted) return Fallback(window);
   active = Task.Run(work);
   pending = active;
  }
  // After 1200 ms the caller gets the fallback. The scan keeps running and stays in active, so new
  // calls also fall back until it finishes.
  if (await Task.WhenAny(pending, Task.Delay(1200)) != pending) return Fallback(window);
  // A scan that threw also yields the fallback.
  try { return await pending; } catch { return Fallback(window); }
 }
 static VideoCandidate Detect(IntPtr hwnd, Rectangle window)
 {
  try
  {
   AutomationElement root = AutomationElement.FromHandle(hwnd);
   var controls = new OrCondition(
    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Group),
    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Pane),
    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Custom));
   AutomationElementCollection items = root.FindAll(TreeScope.Descendants, controls);
   Rectangle best = Rectangle.Empty; double score = 0;
   // Only the first 700 matches are examined, which bounds the time spent on large trees.
   int limit = Math.Min(items.Count, 700);
   for (int i = 0; i < limit; i++)
   {
    AutomationElement.AutomationElementInformation info = items[i].Current;
    if (info.IsOffscreen) continue;
    string name = (info.Name ?? "").ToLowerInvariant();
    // Phrases containing "player" may match as substrings; the short names must match exactly.
    bool target = name.Contains("video player") || name.Contains("동영상 플레이어")
      || name.Contains("비디오 플레이어") || name == "동영상"
      || name == "video" || name == "미디어 플레이어";
    if (!target) continue;
    System.Windows.Rect raw = info.BoundingRectangle;
    if (raw.IsEmpty) continue;
    // Rounded and clipped to window, so both must be in screen coordinates, as the test's use of
    // f.Bounds shows.
    Rectangle r = Rectangle.Intersect(Rectangle.Round(new RectangleF((float)raw.X, (float)raw.Y,
     (float)raw.Width, (float)raw.Height)), window);
    // Drops anything smaller than 160x90 after clipping.
    if (r.Width < 160 || r.Height < 90) continue;
    // Skips an element covering almost the whole window, such as a root pane.
    if (r.Width > window.Width * .99 && r.Height > window.Height * .95) continue;
    double ratio = r.Width / (double)r.Height;
    // Keeps shapes from square to 2.7:1.
    if (ratio < 1.0 || ratio > 2.7) continue;
    // Area is penalised by distance from 16:9. 640x360 scores 230400, while 640x480 (ratio 1.33)
    // scores 307200/1.444 ≈ 212677, so the 16:9 one wins.
    double area = r.Width * (double)r.Height / (1 + Math.Abs(ratio - 16.0 / 9));
    if (area > score) { best = r; score = area; }
   }
   if (!best.IsEmpty) return new VideoCandidate { Bounds = best, Detected = true, Reason = "영상 플레이어를 찾았어요" };
  }
  catch { }
  return Fallback(window);
 }
 public static void Test()
 {
  using (Form f = new Form { Size = new Size(800, 600), StartPosition = FormStartPosition.Manual, Location = new Point(100, 100) })
  {
   Panel player = new Panel { Text = "video player", Bounds = new Rectangle(40, 60, 640, 360) };
   f.Controls.Add(player); f.Show(); Application.DoEvents();
   // Expects the found bounds to equal the panel's client area in screen coordinates, and no match
   // once the panel is disposed.
   VideoCandidate found = Detect(f.Handle, f.Bounds);
   if (!found.Detected || found.Bounds != player.RectangleToScreen(player.ClientRectangle)) throw new Exception("Video player detection failed");
   player.Dispose(); Application.DoEvents();
   if (Detect(f.Handle, f.Bounds).Detected) throw new Exception("Detection without a player");
  }
 }
 public static VideoCandidate Fallback(Rectangle w)
 {
  if (w.Width < 8 || w.Height < 8) return new VideoCandidate { Bounds = Rectangle.Empty, Reason = "원본 창의 크기를 확인해주세요" };
  int padX = Math.Min(16, w.Width / 20), top = Math.Min(110, w.Height / 5);
  // Height is limited both by the space left and by a 16:9 shape. A 1280x720 window at the origin
  // gives padX 16, top 110 and width 1248; the space left is 594 against 702 for 16:9, so height
  // is 594.
  int width = Math.Max(8, w.Width - padX * 2), height = Math.Min(Math.Max(8, w.Height - top - 16), Math.Max(8, (int)(width * 9.0 / 16)));
  return new VideoCandidate { Bounds = new Rectangle(w.X + padX, w.Y + top, width, height), Reason = "추천 영역 · 드래그해서 영상에 맞춰주세요" };
 }
}
