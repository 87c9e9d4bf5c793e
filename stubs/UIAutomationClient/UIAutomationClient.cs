// Stand-in for the parts of Windows UI Automation (UIAutomationClient and UIAutomationTypes) that
// VideoDetector.Detect in src/UI.cs uses, for running GHView under Mono on Linux. It answers from
// the X server through libX11: an element is an X window (under Mono a control's Handle is its X
// window), its descendants are the windows below it, each a Pane, as window-based controls are in
// UI Automation, and its Name is the window's _NET_WM_NAME or WM_NAME, which Mono sets from the
// control's Text. Nothing beyond what Detect calls is here.
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Windows.Automation
{
 public enum TreeScope { Descendants = 4 }

 public sealed class AutomationProperty
 {
  internal AutomationProperty(string name) { ProgrammaticName = name; }
  public string ProgrammaticName { get; private set; }
 }

 public sealed class ControlType
 {
  ControlType(string name) { ProgrammaticName = name; }
  public string ProgrammaticName { get; private set; }
  public static readonly ControlType Custom = new ControlType("ControlType.Custom");
  public static readonly ControlType Group = new ControlType("ControlType.Group");
  public static readonly ControlType Pane = new ControlType("ControlType.Pane");
 }

 public abstract class Condition
 {
  internal Condition() { }
  internal abstract bool Matches(AutomationElement element);
 }

 public sealed class PropertyCondition : Condition
 {
  public PropertyCondition(AutomationProperty property, object value) { Property = property; Value = value; }
  public AutomationProperty Property { get; private set; }
  public object Value { get; private set; }
  internal override bool Matches(AutomationElement element) { return Equals(element.GetValue(Property), Value); }
 }

 public sealed class OrCondition : Condition
 {
  readonly Condition[] conditions;
  public OrCondition(params Condition[] conditions) { this.conditions = conditions; }
  internal override bool Matches(AutomationElement element) { return Array.Exists(conditions, c => c.Matches(element)); }
 }

 public sealed class AutomationElementCollection
 {
  readonly List<AutomationElement> items;
  internal AutomationElementCollection(List<AutomationElement> items) { this.items = items; }
  public int Count { get { return items.Count; } }
  public AutomationElement this[int index] { get { return items[index]; } }
 }

 public sealed class AutomationElement
 {
  public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty("AutomationElementIdentifiers.ControlTypeProperty");
  readonly IntPtr window;
  AutomationElement(IntPtr window) { this.window = window; }

  public static AutomationElement FromHandle(IntPtr hwnd) { return new AutomationElement(hwnd); }

  // Every element that FindAll returns is a child window, so a Pane.
  internal object GetValue(AutomationProperty property) { return property == ControlTypeProperty ? ControlType.Pane : null; }

  // Walks every window below this one, each before its own children, siblings bottom to top as
  // XQueryTree lists them. A window destroyed meanwhile just ends its branch.
  public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
  {
   var found = new List<AutomationElement>();
   X.Run(d => { Walk(d, window, condition, found); return 0; });
   return new AutomationElementCollection(found);
  }

  static void Walk(IntPtr d, IntPtr w, Condition condition, List<AutomationElement> found)
  {
   IntPtr root, parent, list; uint n;
   if (X.XQueryTree(d, w, out root, out parent, out list, out n) == 0) return;
   var children = new IntPtr[n];
   if (n > 0) Marshal.Copy(list, children, 0, (int)n);
   if (list != IntPtr.Zero) X.XFree(list);
   foreach (IntPtr child in children)
   {
    var element = new AutomationElement(child);
    if (condition.Matches(element)) found.Add(element);
    Walk(d, child, condition, found);
   }
  }

  // Read afresh on each call. A window that is gone reads as offscreen, unnamed and empty, rather
  // than throwing as Windows does, so that one vanished control doesn't end Detect's whole scan.
  public AutomationElementInformation Current { get { return X.Run(d => Read(d, window)); } }

  static AutomationElementInformation Read(IntPtr d, IntPtr w)
  {
   var info = new AutomationElementInformation { name = "", offscreen = true, bounds = Rect.Empty };
   X.XWindowAttributes a; int x, y; IntPtr child;
   if (X.XGetWindowAttributes(d, w, out a) == 0 || X.XTranslateCoordinates(d, w, a.root, 0, 0, out x, out y, out child) == 0) return info;
   info.offscreen = a.map_state != 2; // IsViewable: mapped, and so are all its ancestors
   info.bounds = new Rect(x, y, a.width, a.height);
   info.name = X.Text(d, w, X.NetWmName) ?? X.Text(d, w, (IntPtr)39 /* WM_NAME */) ?? "";
   return info;
  }

  public struct AutomationElementInformation
  {
   internal string name; internal bool offscreen; internal Rect bounds;
   public string Name { get { return name; } }
   public bool IsOffscreen { get { return offscreen; } }
   public Rect BoundingRectangle { get { return bounds; } }
  }
 }

 // libX11 on a Display of our own, opened once and used under a lock.
 static class X
 {
  delegate int ErrorHandler(IntPtr display, IntPtr error);
  static readonly object gate = new object();
  static readonly ErrorHandler onError = OnError; // kept alive while libX11 holds it
  static Func<IntPtr, IntPtr, IntPtr, int> callHandler;
  static IntPtr display, previous;
  internal static IntPtr NetWmName;

  // Xlib's error handler is one for the whole process (Mono's own is there), so ours is put in
  // only around our requests and the previous one put back after.
  internal static T Run<T>(Func<IntPtr, T> requests)
  {
   lock (gate)
   {
    if (display == IntPtr.Zero)
    {
     IntPtr d = XOpenDisplay(IntPtr.Zero);
     if (d == IntPtr.Zero) throw new InvalidOperationException("Cannot open the X display.");
     NetWmName = XInternAtom(d, "_NET_WM_NAME", false);
     display = d;
    }
    previous = XSetErrorHandler(onError);
    try { return requests(display); }
    finally { XSync(display, false); XSetErrorHandler(previous); }
   }
  }

  // An error on our Display (a BadWindow from a window gone mid-walk) is dropped: the request
  // that met it returns failure. One on another Display, such as Mono's on the UI thread, goes to
  // the previous handler. That may be a managed delegate of another type, which Mono won't turn
  // into ours, so it is called through a plain native calli.
  static int OnError(IntPtr d, IntPtr error)
  {
   if (d == display || previous == IntPtr.Zero) return 0;
   if (callHandler == null)
   {
    var m = new DynamicMethod("CallErrorHandler", typeof(int), new[] { typeof(IntPtr), typeof(IntPtr), typeof(IntPtr) }, typeof(X).Module);
    ILGenerator il = m.GetILGenerator();
    il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldarg_2); il.Emit(OpCodes.Ldarg_0);
    il.EmitCalli(OpCodes.Calli, CallingConvention.Cdecl, typeof(int), new[] { typeof(IntPtr), typeof(IntPtr) });
    il.Emit(OpCodes.Ret);
    callHandler = (Func<IntPtr, IntPtr, IntPtr, int>)m.CreateDelegate(typeof(Func<IntPtr, IntPtr, IntPtr, int>));
   }
   return callHandler(previous, d, error);
  }

  // A text property: STRING is Latin-1, anything else (UTF8_STRING) is taken as UTF-8.
  internal static string Text(IntPtr d, IntPtr w, IntPtr property)
  {
   IntPtr type, n, after, data; int format;
   if (XGetWindowProperty(d, w, property, IntPtr.Zero, (IntPtr)1024, false, IntPtr.Zero, out type, out format, out n, out after, out data) != 0) return null;
   try
   {
    if (type == IntPtr.Zero || format != 8) return null;
    var bytes = new byte[(long)n];
    Marshal.Copy(data, bytes, 0, bytes.Length);
    return (type == (IntPtr)31 /* STRING */ ? Encoding.GetEncoding(28591) : Encoding.UTF8).GetString(bytes);
   }
   finally { if (data != IntPtr.Zero) XFree(data); }
  }

  [StructLayout(LayoutKind.Sequential)]
  internal struct XWindowAttributes
  {
   public int x, y, width, height, border_width, depth;
   public IntPtr visual, root;
   public int @class, bit_gravity, win_gravity, backing_store;
   public IntPtr backing_planes, backing_pixel;
   public int save_under; public IntPtr colormap; public int map_installed, map_state;
   public IntPtr all_event_masks, your_event_mask, do_not_propagate_mask;
   public int override_redirect; public IntPtr screen;
  }

  [DllImport("libX11")] static extern IntPtr XOpenDisplay(IntPtr name);
  [DllImport("libX11")] static extern IntPtr XInternAtom(IntPtr d, string name, bool onlyIfExists);
  [DllImport("libX11")] static extern IntPtr XSetErrorHandler(ErrorHandler handler);
  [DllImport("libX11")] static extern IntPtr XSetErrorHandler(IntPtr handler);
  [DllImport("libX11")] static extern int XSync(IntPtr d, bool discard);
  [DllImport("libX11")] internal static extern int XFree(IntPtr data);
  [DllImport("libX11")] internal static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out uint n);
  [DllImport("libX11")] internal static extern int XGetWindowAttributes(IntPtr d, IntPtr w, out XWindowAttributes a);
  [DllImport("libX11")] internal static extern int XTranslateCoordinates(IntPtr d, IntPtr src, IntPtr dest, int x, int y, out int destX, out int destY, out IntPtr child);
  [DllImport("libX11")] static extern int XGetWindowProperty(IntPtr d, IntPtr w, IntPtr property, IntPtr offset, IntPtr length, bool delete,
   IntPtr type, out IntPtr actualType, out int format, out IntPtr n, out IntPtr after, out IntPtr data);
 }
}
