using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;

/// <summary>
/// Everything kept between runs in settings.xml: the profiles, which one is active, edge snapping
/// and the panel's position. Public so XmlSerializer can write it.
/// </summary>
public sealed class ViewSettings {
    [XmlIgnore] public List<ViewProfile> Profiles = new List<ViewProfile> { new ViewProfile { Name = "기본" } };
    /// <summary>
    /// XmlSerializer adds to a list the constructor already filled, so the profiles are written
    /// as an array, which it hands over whole.
    /// </summary>
    [XmlArray("Profiles")] public ViewProfile[] SavedProfiles { get { return Profiles.ToArray(); } set { Profiles = new List<ViewProfile>(value ?? new ViewProfile[0]); } }
    public string ActiveName = "기본";
    public bool SnapEdges = true;
    public bool PanelSaved;
    public int PanelX, PanelY;
    /// <summary>The profile named ActiveName, else the first.</summary>
    public ViewProfile Active() { return Profiles.Find(p => p.Name == ActiveName) ?? Profiles[0]; }
}
/// <summary>
/// A named pair of layouts: one for a PIP video window, one for any other window.
/// </summary>
public sealed class ViewProfile {
    public string Name;
    public SavedLayout Pip = new SavedLayout();
    public SavedLayout Window = new SavedLayout();
}
/// <summary>
/// What is kept of an adopted window: its bounds, its window-relative crop, alpha and
/// click-through. HasValue is false until something was captured.
/// </summary>
public sealed class SavedLayout {
    public bool HasValue;
    public int WindowX, WindowY, WindowWidth, WindowHeight;
    public int CropX, CropY, CropWidth, CropHeight;
    public int Alpha;
    public bool Through;
    internal static SavedLayout Capture(DirectWindow w) {
        Rectangle b = w.Bounds, c = w.Crop;
        return new SavedLayout { HasValue = true, WindowX = b.X, WindowY = b.Y, WindowWidth = b.Width, WindowHeight = b.Height,
            CropX = c.X, CropY = c.Y, CropWidth = c.Width, CropHeight = c.Height, Alpha = w.Alpha, Through = w.Through };
    }
    /// <summary>One string of every value, so two layouts compare by their keys.</summary>
    public string Key() { return string.Join(",", HasValue, WindowX, WindowY, WindowWidth, WindowHeight, CropX, CropY, CropWidth, CropHeight, Alpha, Through); }
    public SavedLayout Copy() { return (SavedLayout)MemberwiseClone(); }
    /// <summary>
    /// Resize clears any crop and keeps the top-left, so the Move after it places the whole
    /// window. A PIP window is never cropped, so videoMode skips the crop.
    /// </summary>
    internal void Apply(DirectWindow target, bool videoMode) {
        target.Resize(WindowWidth, WindowHeight); target.Move(WindowX, WindowY);
        if (!videoMode && CropWidth > 0 && CropHeight > 0) { Rectangle b = target.Bounds; target.SetCrop(new Rectangle(b.X + CropX, b.Y + CropY, CropWidth, CropHeight)); }
        target.SetAlpha(Alpha); target.SetThrough(Through);
    }
}
/// <summary>
/// Reads and writes ViewSettings as XML. Error is empty while the last load or save went well,
/// else its reason.
/// </summary>
internal sealed class SettingsStore {
    static readonly XmlSerializer serializer = new XmlSerializer(typeof(ViewSettings));
    readonly string path;
    public string Error { get; private set; }
    public SettingsStore(string path) { this.path = path; Error = ""; }
    /// <summary>
    /// A missing file gives the defaults; an unreadable one gives the defaults and sets Error.
    /// </summary>
    public ViewSettings Load() {
        Error = "";
        if (!File.Exists(path)) return new ViewSettings();
        try {
            ViewSettings s;
            using (FileStream f = File.OpenRead(path)) s = (ViewSettings)serializer.Deserialize(f);
            if (s.Profiles.Count == 0) s.Profiles.Add(new ViewProfile { Name = "기본" });
            if (!s.Profiles.Exists(p => p.Name == s.ActiveName)) s.ActiveName = s.Profiles[0].Name;
            return s;
        } catch (Exception e) { Error = e.Message + (e.InnerException != null ? " " + e.InnerException.Message : ""); return new ViewSettings(); }
    }
    public bool Save(ViewSettings s) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (FileStream f = File.Create(path)) serializer.Serialize(f, s);
            Error = ""; return true;
        } catch (Exception e) { Error = e.Message; return false; }
    }
    public static void Test() {
        ViewSettings s = new ViewSettings { ActiveName = "작업", PanelSaved = true, PanelX = 40, PanelY = 60 };
        s.Profiles[0].Pip = new SavedLayout { HasValue = true, WindowWidth = 480, WindowHeight = 270, Alpha = 70, Through = true };
        s.Profiles.Add(new ViewProfile { Name = "작업", Window = new SavedLayout { HasValue = true, WindowX = 10, WindowY = 20, WindowWidth = 640, WindowHeight = 400, CropX = 8, CropY = 9, CropWidth = 320, CropHeight = 180, Alpha = 60 } });
        SettingsStore store = new SettingsStore("work/settings-test.xml");
        if (!store.Save(s)) throw new Exception("Settings save failed: " + store.Error);
        ViewSettings back = store.Load();
        if (store.Error.Length > 0 || back.Profiles.Count != 2 || back.ActiveName != "작업" || back.PanelX != 40 || back.Profiles[0].Pip.Key() != s.Profiles[0].Pip.Key() || back.Active().Window.Key() != s.Profiles[1].Window.Key())
            throw new Exception("Settings round trip failed");
        File.Delete("work/settings-missing.xml"); store = new SettingsStore("work/settings-missing.xml");
        if (store.Load().Active().Name != "기본" || store.Error.Length > 0) throw new Exception("Missing settings failed");
        File.WriteAllText("work/settings-corrupt.xml", "<ViewSettings><Profiles>"); store = new SettingsStore("work/settings-corrupt.xml");
        if (store.Load().Profiles.Count != 1 || store.Error.Length == 0) throw new Exception("Corrupt settings failed");
    }
}
