/*
 * Runs a borderless WinForms control panel that attaches to one other top-level window, usually a
 * browser picture-in-picture video, and drives it through a DirectWindow wrapper: opacity,
 * click-through, hiding, cropping, moving and resizing. Main picks one of four modes: icon export,
 * a self-test run, a screenshot preview, or a normal session limited to one instance per session
 * by a named mutex. The moving flag marks that a modal tool or dialog owns the interaction, and
 * hotkeys, menus, polling and layout capture back off while it is set. Window layouts and the
 * panel position are captured into ViewSettings profiles and written by a 700 ms debounce timer, a
 * one-second monitor timer and Disconnect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// The panel's state lives in the fields below, with target null when nothing is attached;
/// UpdateInfo and UpdateFeatures rebuild every state-dependent control from these fields after a
/// change.
/// </summary>
class GHView : Form {
    /// <summary>
    /// The attached window, or null. AttachPip and PickWindow call Disconnect, which disposes the
    /// previous wrapper, before they assign a new one.
    /// </summary>
    DirectWindow target;
    NotifyIcon tray;
    ContextMenuStrip trayMenu;
    Timer monitor;
    Label info;
    Label opacityValue;
    Label footer;
    SlimSlider alpha;
    PassSwitch pass;
    ActionButton regionButton;
    ActionButton moveButton;
    ActionButton sizeButton;
    ActionButton connectButton;
    /// <summary>
    /// Set while UpdateInfo or Preview writes alpha.Value, so the slider's ValueChanged handler
    /// updates the label but does not send that value back to the target as if the user had changed
    /// it.
    /// </summary>
    bool updating;
    /// <summary>
    /// True while SelectRegion, SizeVideo, MoveTarget, the PIP wait dialog or the profile dialog is
    /// open. Hotkeys, menu opening, PollPreferences, CaptureCurrent and the save timer all hold off
    /// while it is set, and each of those paths clears it in a finally block.
    /// </summary>
    bool moving;
    /// <summary>
    /// Set by Preview and ProfileMenuTest; it blocks hotkey registration, layout capture, polling
    /// and saving, so screenshots and tests leave no trace in the settings.
    /// </summary>
    bool previewMode;
    /// <summary>
    /// True when the target is handled as a picture-in-picture window: cropping is disabled,
    /// SizeVideo is allowed, and layouts are read from and written to the active profile's Pip slot
    /// instead of its Window slot.
    /// </summary>
    bool videoMode;
    Icon brand;
    ToolTip tips;
    /// <summary>
    /// Set first thing in FormClosing so that SelectRegion, which resumes after awaits, and
    /// ConnectPip stop instead of touching a closing form.
    /// </summary>
    bool shuttingDown;
    /// <summary>
    /// Lets FindPipWindows accept any window whose title matches, without the browser-ownership
    /// check; only the self-test sets it.
    /// </summary>
    bool allowTestWindows;
    ViewSettings preferences;
    SettingsStore settingsStore;
    Timer saveTimer;
    /// <summary>
    /// False for test and preview instances: they start from fresh ViewSettings, register no
    /// hotkeys and never write the settings file.
    /// </summary>
    bool persistSettings;
    /// <summary>
    /// Game mode means click-through is on for the target; PollPreferences drops the flag when the
    /// target disappears or click-through is turned off by another path.
    /// </summary>
    bool gameMode;
    ActionButton gameButton;
    ActionButton profileButton;
    /// <summary>
    /// Callback shape for EnumWindows; returning true asks Windows to continue with the next
    /// window.
    /// </summary>
    delegate bool EnumProc(IntPtr h, IntPtr p);
    /// <summary>
    /// A window handle paired with the title read at enumeration time; ToString supplies the text a
    /// ListBox shows.
    /// </summary>
    class Item { public IntPtr H; public string Title; public override string ToString(){return Title;} }
    /// <summary>
    /// Win32 and DWM entry points for window enumeration, global hotkeys, foreground activation,
    /// caption dragging and window attributes.
    /// </summary>
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc p, IntPtr l);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetWindowText(IntPtr h, System.Text.StringBuilder s, int n);
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);

    /// <summary>
    /// WinForms dialogs and the clipboard-style COM features of Windows Forms require a
    /// single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
        // DPI awareness is declared before any window is created, so window coordinates read from
        // and passed to other processes are not rescaled by the system.
        SetProcessDPIAware(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // Exports the application icon to the path given as the second argument and exits without
        // showing any UI.
        if(args.Length>0 && args[0]=="--icon") { Theme.ExportIcon(args[1]); return; }
        // Each Test method throws on failure; the file in work receives PASS or the exception
        // text, and a failure also ends the process with exit code 1.
        if(args.Length>0 && args[0]=="--self-test") {
            Directory.CreateDirectory("work");
            try {
                DesktopPlacement.Test(); SettingsStore.Test(); FeatureTest(); ProfileMenuTest(); DirectWindow.Test(); RegionPicker.Test(); VideoSizer.Test(); DragMover.Test(); ActionButton.Test(); Theme.Test(); VideoDetector.Test(); HotkeyTest();
                // An ordinary browser tab whose title merely mentions PIP ends with a browser
                // suffix and must not count as a PIP window.
                if(IsPipTitle("PIP 모드 켜는 방법 - Google Chrome")) throw new Exception("Normal Chrome tab misidentified as PIP");
                // A non-persistent instance so the real settings file is untouched;
                // allowTestWindows lets a plain form with a PIP title pass discovery without
                // belonging to a browser.
                using(GHView a=new GHView(false){allowTestWindows=true}) {
                    using(Form pipTest=new Form{Text="Picture in picture — GHView test",Size=new Size(320,180)}) {
                        // DoEvents lets the test form's window appear before enumeration, since
                        // FindPipWindows only lists visible windows.
                        pipTest.Show(); Application.DoEvents();
                        var list=a.FindPipWindows();
                        Item found=list.Find(delegate(Item i){ return i.H==pipTest.Handle; });
                        if(found==null) throw new Exception("PIP discovery failed");
                        a.AttachPip(found);
                        // Alpha 85 is the default ApplyPreferences applies when the fresh profile
                        // has no saved Pip layout.
                        if(a.target==null || a.target.Handle!=pipTest.Handle || !a.videoMode || a.target.Alpha!=85) throw new Exception("PIP auto attach failed");
                        a.Disconnect();
                        // The exit button is located by the AccessibleName the constructor gives
                        // it.
                        bool exit=false; foreach(Control cc in a.Controls) if(cc.AccessibleName=="GHView 종료") exit=true; if(!exit) throw new Exception("Exit button missing");
                    }
                }
                // The fallback video candidate for a window area must lie entirely inside that
                // area.
                var fallback=VideoDetector.Fallback(new Rectangle(100,100,1200,800));
                if(!new Rectangle(100,100,1200,800).Contains(fallback.Bounds)) throw new Exception("Candidate bounds failed");
                File.WriteAllText("work/ghview-self-test.txt","PASS");
            } catch(Exception ex) { File.WriteAllText("work/ghview-self-test.txt",ex.ToString()); Environment.Exit(1); }
            return;
        }
        // Writes two screenshots of the panel into the directory given as the second argument.
        if(args.Length>0 && args[0]=="--preview") { using(GHView a=new GHView(false)) a.Preview(args[1]); return; }
        // The Local\ prefix scopes the mutex to the current logon session; created is false when
        // another instance already owns it, and that second instance only shows a message and
        // returns.
        bool created; using(Mutex mutex=new Mutex(true,@"Local\GHView.ScreenController",out created)) {
            if(!created) { MessageBox.Show("GHView가 이미 실행 중입니다. 트레이 아이콘에서 열어주세요.","GHView"); return; }
            try {
                // CatchException routes exceptions on the UI thread to Application.ThreadException
                // instead of ending the process.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                // Exceptions from other threads are only logged here; the handler cannot keep the
                // process alive.
                AppDomain.CurrentDomain.UnhandledException+=delegate(object sender, UnhandledExceptionEventArgs e){WriteError(e.ExceptionObject as Exception);};
                using(var f=new GHView(true)) {
                    // On a UI-thread exception the panel logs it, disconnects so the target window
                    // gets its original state back, and reshows itself; errors during that
                    // recovery are swallowed so the message box still appears.
                    ThreadExceptionEventHandler handler=delegate(object sender, ThreadExceptionEventArgs e) {
                        string path=WriteError(e.Exception); try { f.Disconnect(); f.ShowControls(); } catch {}
                        MessageBox.Show("오류가 발생해 영상 연결을 해제했습니다. 다시 연결할 수 있어요.\n\n오류 기록: "+path,"GHView · 오류");
                    };
                    Application.ThreadException+=handler; Application.Run(f);
                }
            } finally { mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Writes one file per error under LocalApplicationData\GHView\logs, named with a millisecond
    /// timestamp, with the assembly version first. Returns that path for the error dialog, or a
    /// fallback message when writing fails, and never throws.
    /// </summary>
    static string WriteError(Exception e) {
        try {
            string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GHView","logs");
            Directory.CreateDirectory(folder); string path=Path.Combine(folder,"error-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+".txt");
            File.WriteAllText(path,"GHView "+typeof(GHView).Assembly.GetName().Version+Environment.NewLine+(e==null?"Unknown error":e.ToString())); return path;
        } catch { return "오류 기록 저장 실패"; }
    }
    /// <summary>
    /// persist is false for test and preview instances. Preferences are loaded before any control
    /// is built because BuildFeatureUI and UpdateInfo read the active profile.
    /// </summary>
    public GHView(bool persist=true) {
        InitializePreferences(persist);
        // With AutoScaleMode None and a DPI-aware process, every bound below is in fixed physical
        // pixels.
        Text="GHView"; ClientSize=new Size(392,428); FormBorderStyle=FormBorderStyle.None; StartPosition=FormStartPosition.CenterScreen; BackColor=Theme.Bg; ForeColor=Theme.Text; Font=Theme.Font(9); DoubleBuffered=true; AutoScaleMode=AutoScaleMode.None; brand=Theme.MakeIcon(); Icon=brand;
        var logo=new Panel{Bounds=new Rectangle(22,21,30,30)}; logo.Paint+=delegate(object s,PaintEventArgs e){ e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; Theme.Logo(e.Graphics,new Rectangle(2,2,26,26)); }; Controls.Add(logo);
        var title=Label("GHView",60,16,160,27,15,true,Theme.Text); var subtitle=Label("나만의 화면, 가볍게. · ralmelix",61,45,190,19,8,false,Theme.Muted);
        // Releasing capture and sending WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2) makes Windows
        // drag the borderless form as if its title bar were held.
        MouseEventHandler drag=delegate(object sender, MouseEventArgs e) { if(e.Button==MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle,0xA1,(IntPtr)2,IntPtr.Zero); } };
        // Dragging from the form itself works only in the header band above y=75; the title,
        // subtitle and logo always start a drag.
        MouseDown+=delegate(object s, MouseEventArgs e) { if(e.Y<75) drag(s,e); }; title.MouseDown+=drag; subtitle.MouseDown+=drag; logo.MouseDown+=drag;
        // The more button opens the same context menu the form uses, at a fixed point under the
        // header.
        var more=Button("",new Rectangle(260,22,32,30),false,"more",delegate{ContextMenuStrip.Show(this,new Point(210,60));});
        var minimize=Button("",new Rectangle(300,22,32,30),false,"hide",delegate{Hide();});
        // Closing the panel raises FormClosing, which disconnects and so restores the target
        // window.
        var close=Button("",new Rectangle(340,22,32,30),false,"close",delegate{Close();});
        tips=new ToolTip(); tips.SetToolTip(more,"더 보기"); tips.SetToolTip(minimize,"트레이로 숨기기"); tips.SetToolTip(close,"종료 · 원본 창 복원");
        close.AccessibleName="GHView 종료"; minimize.AccessibleName="트레이로 숨기기"; more.AccessibleName="더 보기";
        var card=new Surface {Bounds=new Rectangle(20,82,352,78)}; Controls.Add(card);
        var routeLabel=new Label{Text="연결된 창",Bounds=new Rectangle(16,12,140,18),Font=Theme.Font(8),ForeColor=Theme.Muted,BackColor=Theme.Card}; card.Controls.Add(routeLabel);
        info=new Label{Text="창을 연결해 시작하세요",Bounds=new Rectangle(16,36,226,23),Font=Theme.Font(9,true),ForeColor=Theme.Text,BackColor=Theme.Card,AutoEllipsis=true}; card.Controls.Add(info);
        connectButton=new ActionButton{Text="PIP 연결",Primary=true,Bounds=new Rectangle(264,20,72,38),BackColor=Theme.Card}; connectButton.Click+=delegate{ConnectPip();}; card.Controls.Add(connectButton);
        var pick=new LinkLabel{Text="크롬 / 창 선택",Bounds=new Rectangle(163,10,96,20),BackColor=Theme.Card,LinkColor=Theme.Muted,ActiveLinkColor=Theme.Accent,VisitedLinkColor=Theme.Muted,LinkBehavior=LinkBehavior.HoverUnderline,Font=Theme.Font(8)};pick.LinkClicked+=delegate{Pick();};card.Controls.Add(pick);
        regionButton=Button("영역",new Rectangle(20,172,110,44),false,"crop",SelectRegion); moveButton=Button("이동",new Rectangle(141,172,110,44),false,"move",MoveTarget); sizeButton=Button("크기",new Rectangle(262,172,110,44),false,"resize",SizeVideo);
        var opacity=new Surface {Bounds=new Rectangle(20,228,352,77)}; Controls.Add(opacity);
        opacity.Controls.Add(new Label{Text="불투명도",Bounds=new Rectangle(16,12,160,21),BackColor=Theme.Card,ForeColor=Theme.Text,Font=Theme.Font(9,true)});
        opacityValue=new Label{Text="85%",Bounds=new Rectangle(274,12,60,21),TextAlign=ContentAlignment.MiddleRight,BackColor=Theme.Card,ForeColor=Theme.Accent,Font=Theme.Font(10,true)}; opacity.Controls.Add(opacityValue);
        // The percentage label always follows the slider; the target changes only for user moves,
        // and Act does nothing when no window is attached.
        alpha=new SlimSlider{Bounds=new Rectangle(12,40,328,26)}; alpha.ValueChanged+=delegate{opacityValue.Text=alpha.Value+"%"; if(!updating)Act(delegate{target.SetAlpha(alpha.Value);});}; opacity.Controls.Add(alpha);
        var behavior=new Surface{Bounds=new Rectangle(20,317,352,66)}; Controls.Add(behavior);
        pass=new PassSwitch{Bounds=new Rectangle(16,8,320,48)}; pass.Click+=delegate{TogglePass();}; behavior.Controls.Add(pass);
        // The second label is not kept in a field; BuildFeatureUI later finds it by its text to
        // move it down.
        footer=Label("●  연결 대기",24,395,250,20,8,false,Theme.Muted); Label("Ctrl + Shift + F9",262,395,112,20,8,false,Theme.Muted);
        // Right-clicking the form, the connection card or its title label opens the same menu
        // instance.
        ContextMenuStrip=BuildMenu(); card.ContextMenuStrip=ContextMenuStrip; info.ContextMenuStrip=ContextMenuStrip;
        // The tray gets its own menu from the same builder; each menu's Opening handler syncs its
        // items independently. Double-clicking the tray icon reopens the panel.
        trayMenu=BuildMenu(); tray=new NotifyIcon{Icon=brand,Text="GHView",Visible=true,ContextMenuStrip=trayMenu}; tray.DoubleClick+=delegate{ShowControls();};
        // Runs once the window handle exists; preview and non-persistent instances skip rounded
        // corners and hotkeys.
        Shown+=delegate {
            if(previewMode || !persistSettings) return;
            // DWMWA_WINDOW_CORNER_PREFERENCE (33) with DWMWCP_ROUND (2); the return value is
            // ignored, so systems without the attribute simply keep square corners.
            int rounded=2; DwmSetWindowAttribute(Handle,33,ref rounded,4);
            // 0x4006 combines MOD_NOREPEAT, MOD_SHIFT and MOD_CONTROL, and keys 120 to 122 are F9
            // to F11. The ids 1 to 3 match the cases in WndProc and the loop in Dispose;
            // registration fails when another program already holds the combination.
            bool through=RegisterHotKey(Handle,1,0x4006,120), video=RegisterHotKey(Handle,2,0x4006,121), panel=RegisterHotKey(Handle,3,0x4006,122);
            if(!through||!video||!panel) footer.Text="일부 단축키 사용 중 · 메뉴를 이용하세요";
        };
        // shuttingDown is set before Disconnect so awaiting code sees it; Disconnect saves the
        // layout and restores the target.
        FormClosing+=delegate { shuttingDown=true; Disconnect(); };
        // Once a second, a target whose window was closed elsewhere is released, then layout
        // changes are polled.
        monitor=new Timer{Interval=1000}; monitor.Tick+=delegate {
            if(target!=null && !target.IsAlive) { Disconnect(); footer.Text="원본 창이 닫혔어요"; }
            PollPreferences();
        }; monitor.Start();
        // Runs after the base layout because it enlarges the client area and moves the footer and
        // shortcut label into a new bottom row.
        BuildFeatureUI();
        UpdateInfo();
    }
    /// <summary>
    /// Adds the label to the form itself, not to a card, so it uses the form background.
    /// </summary>
    Label Label(string text,int x,int y,int w,int h,float size,bool bold,Color color) {
        var l=new Label{Text=text,Bounds=new Rectangle(x,y,w,h),Font=Theme.Font(size,bold),ForeColor=color,BackColor=Theme.Bg}; Controls.Add(l); return l;
    }
    /// <summary>
    /// Adds a form-level button whose Click runs action; a null glyph gives a text-only button.
    /// </summary>
    ActionButton Button(string text, Rectangle bounds, bool primary, string glyph, Action action) {
        var b=new ActionButton{Text=text,Bounds=bounds,Primary=primary,Glyph=glyph}; b.Click+=delegate{action();}; Controls.Add(b); return b;
    }
    /// <summary>
    /// Gate for every target operation: with no target it does nothing; otherwise it runs the
    /// action, refreshes the UI and queues a debounced save. If the action throws, the message is
    /// shown and neither refresh nor save runs.
    /// </summary>
    void Act(Action action) {
        if(target==null) return;
        try{ action(); UpdateInfo(); QueueSave(); }
        catch(Exception x){ MessageBox.Show(this,x.Message,"GHView"); }
    }
    /// <summary>
    /// Recomputes every connection-dependent control; called after nearly every state change.
    /// </summary>
    void UpdateInfo() {
        bool connected=target!=null;
        // Region cropping needs a connection outside video mode; the other tools only need a
        // connection.
        moveButton.Enabled=sizeButton.Enabled=alpha.Enabled=pass.Enabled=connected; regionButton.Enabled=connected && !videoMode;
        connectButton.Text=connected ? "PIP 변경" : "PIP 연결";
        // The slider shows the target's alpha, or 85 when disconnected, without triggering a
        // SetAlpha call.
        updating=true; alpha.Value=connected?target.Alpha:85; updating=false;
        opacityValue.Text=alpha.Value+"%";
        pass.Checked=connected && target.Through; pass.Invalidate();
        if(connected) {
            // The title is reread from the live window on each refresh into a 1024-character
            // buffer; an empty title falls back to a generic label.
            System.Text.StringBuilder t=new System.Text.StringBuilder(1024); GetWindowText(target.Handle,t,1024);
            info.Text=t.Length>0?t.ToString():"연결된 창";
            // Footer status has a fixed priority: hidden beats click-through, which beats PIP
            // display, which beats plain display.
            footer.Text=target.Hidden?"●  영상 숨김":target.Through?"●  클릭 통과 중":videoMode?"●  PIP 영상 표시 중":"●  표시 중"; footer.ForeColor=Theme.Accent;
        } else { info.Text="PIP 또는 일반 창을 연결하세요"; footer.Text="●  연결 대기"; footer.ForeColor=Theme.Muted; }
        UpdateFeatures();
    }
    /// <summary>
    /// Captures and saves before releasing, so the active profile keeps the window's last
    /// placement. target is cleared before Dispose so code that runs during disposal sees no
    /// connection. With no target it still saves and resets videoMode and the UI.
    /// </summary>
    void Disconnect() {
        CaptureCurrent(); SaveNow();
        gameMode=false;
        if(target!=null) {
            DirectWindow old=target; target=null; old.Dispose();
            if(old.RestoreError.Length>0) MessageBox.Show(this,old.RestoreError,"GHView · 일부 설정 복원 실패");
        }
        // Disconnect also runs from FormClosing and from the exception handler, when the form may
        // already be disposed.
        videoMode=false; if(!IsDisposed)UpdateInfo();
    }
    /// <summary>
    /// Called twice, for the panel and for the tray. Items keep local references so the Opening
    /// handler can set their enabled and checked states each time the menu opens.
    /// </summary>
    ContextMenuStrip BuildMenu() {
        var menu=new ContextMenuStrip{BackColor=Theme.Card,ForeColor=Theme.Text,Font=Theme.Font(9),ShowImageMargin=false,Renderer=new ToolStripProfessionalRenderer(new DarkMenuColors())};
        menu.Items.Add("제어창 표시 / 조작 복구",null,delegate{RestoreControls();}); menu.Items.Add("창 연결 / 변경",null,delegate{Pick();});
        // SetVisible(target.Hidden) flips visibility: a hidden window is shown and a visible one
        // is hidden.
        var click=menu.Items.Add("마우스 통과",null,delegate{TogglePass();}); var visibility=menu.Items.Add("영상 숨기기 / 표시",null,delegate{Act(delegate{target.SetVisible(target.Hidden);});});
        // In game mode this entry ends game mode instead of merely toggling the panel.
        menu.Items.Add("제어창 숨기기 / 표시",null,delegate{if(gameMode)EndGameMode();else if(Visible)Hide();else ShowControls();});
        var game=menu.Items.Add("게임 모드 시작",null,delegate{ToggleGameMode();});
        var opacity=new ToolStripMenuItem("불투명도");
        // Each iteration's value is captured by its own Click handler, and Tag keeps the same
        // number for the checked mark set in Opening.
        foreach(int value in new int[]{50,70,85,100}) { var item=new ToolStripMenuItem(value+"%"); item.Tag=value; item.Click+=delegate{Act(delegate{target.SetAlpha(value);});}; opacity.DropDownItems.Add(item);
        }
        menu.Items.Add(opacity);
        // A placeholder entry gives the submenu its arrow; the real entries are rebuilt by
        // FillProfileItems every time the submenu opens.
        var profiles=new ToolStripMenuItem("프로필"); profiles.DropDownItems.Add("프로필");
        profiles.DropDownOpening+=delegate{FillProfileItems(profiles.DropDownItems);}; menu.Items.Add(profiles);
        // The snap preference is only stored here; MoveTarget passes it to DragMover.
        var snap=new ToolStripMenuItem("화면 가장자리 맞춤"); snap.Click+=delegate{preferences.SnapEdges=!preferences.SnapEdges;QueueSave();}; menu.Items.Add(snap);
        // Moves the target so its visible bounds fall within the current desktop areas as computed
        // by DesktopPlacement.Recover, then reapplies the crop after the move.
        var recover=menu.Items.Add("영상 화면 안으로 복구",null,delegate{Act(delegate{Rectangle recovered=DesktopPlacement.Recover(target.VisibleBounds,DesktopPlacement.Areas());target.Move(recovered.X,recovered.Y);target.ReapplyCrop();});});
        menu.Items.Add(new ToolStripSeparator());
        var area=menu.Items.Add("영역 자동 선택 / 조정",null,delegate{SelectRegion();}); var move=menu.Items.Add("드래그 이동",null,delegate{MoveTarget();}); var video=menu.Items.Add("영상 크기 조절 (PIP)",null,delegate{SizeVideo();});
        menu.Items.Add("열린 PIP 창 연결",null,delegate{ConnectPip();});
        var extra=new ToolStripMenuItem("세부 설정"); extra.DropDown.BackColor=Theme.Card; extra.DropDown.ForeColor=Theme.Text;
        // The window-size dialog and the crop reset both sit in the details submenu.
        extra.DropDownItems.Add("원본 창 크기",null,delegate{ResizeTarget();}); extra.DropDownItems.Add("전체 영역 복원",null,delegate{Act(delegate{target.ClearCrop();});}); menu.Items.Add(extra);
        var release=menu.Items.Add("연결 해제 · 원래 창 복원",null,delegate{Disconnect();ShowControls();}); menu.Items.Add(new ToolStripSeparator()); menu.Items.Add("단축키 안내",null,delegate{MessageBox.Show(this,"Ctrl+Shift+F9   마우스 통과\nCtrl+Shift+F10   영상 숨김 / 표시\nCtrl+Shift+F11   제어창 숨김 / 표시\n\n영역 선택: 영역 안 클릭 또는 Enter로 확정\nEsc / 오른쪽 클릭으로 취소","GHView · 단축키");});
        menu.Items.Add("GHView 정보 · ralmelix",null,delegate{MessageBox.Show(this,"GHView 0.10.4\n제작: ralmelix\n\nPIP와 창을 원하는 위치에, 가볍게.\n설정: %LOCALAPPDATA%\\GHView\n오류 기록: %LOCALAPPDATA%\\GHView\\logs","GHView 정보");}); menu.Items.Add("GHView 종료",null,delegate{Close();});
        // Opening is cancelled while a modal tool runs. Target-dependent items are enabled only
        // with a connection, and area is assigned again after the shared assignment so it also
        // requires video mode to be off; this order matters.
        menu.Opening+=delegate(object sender,System.ComponentModel.CancelEventArgs e){ if(moving){e.Cancel=true;return;} bool hasTarget=target!=null; game.Enabled=recover.Enabled=opacity.Enabled=hasTarget; game.Text=gameMode?"게임 모드 해제":"게임 모드 시작"; ((ToolStripMenuItem)game).Checked=gameMode; snap.Checked=preferences.SnapEdges; foreach(ToolStripMenuItem menuItem in opacity.DropDownItems) { menuItem.Checked=hasTarget&&target.Alpha==(int)menuItem.Tag; } visibility.Enabled = click.Enabled = area.Enabled = move.Enabled=video.Enabled=extra.Enabled=release.Enabled=hasTarget; area.Enabled = hasTarget && !videoMode; ((ToolStripMenuItem)click).Checked=hasTarget&&target.Through; };
        return menu;
    }
    /// <summary>
    /// Setting TopMost true and then false brings the panel to the front even when another program
    /// has focus, without leaving it always on top.
    /// </summary>
    void ShowControls() { Show(); WindowState=FormWindowState.Normal; TopMost=true; Activate(); TopMost=false; }
    /// <summary>
    /// Shared styling for modal dialogs; once the handle exists, DWMWA_USE_IMMERSIVE_DARK_MODE (20)
    /// set to 1 asks for a dark title bar.
    /// </summary>
    void Prepare(Form d) { d.TopMost=true; d.StartPosition=FormStartPosition.CenterScreen; d.BackColor=Theme.Bg; d.ForeColor=Theme.Text; d.Font=Theme.Font(9); d.FormBorderStyle=FormBorderStyle.FixedDialog; d.MaximizeBox=d.MinimizeBox=false; d.ShowInTaskbar=false; d.Shown+=delegate { int dark=1; DwmSetWindowAttribute(d.Handle,20,ref dark,4); }; d.Icon=brand; }
    /// <summary>
    /// Enumerates visible top-level windows other than the panel, in EnumWindows order, and keeps
    /// those whose title passes IsPipTitle and whose owner WindowCatalog.IsBrowser accepts, unless
    /// the test flag skips that check. Titles longer than 511 characters are cut by the buffer.
    /// </summary>
    List<Item> FindPipWindows() {
        List<Item> found=new List<Item>();
        EnumWindows(delegate(IntPtr h, IntPtr p) { if(h!=Handle && IsWindowVisible(h)) { System.Text.StringBuilder b=new System.Text.StringBuilder(512); GetWindowText(h,b,512); if(IsPipTitle(b.ToString()) && (allowTestWindows || WindowCatalog.IsBrowser(h))) found.Add(new Item{H=h,Title=b.ToString()}); } return true; },IntPtr.Zero);
        return found;
    }
    /// <summary>
    /// If that window is already attached, it is only switched to video mode and made visible.
    /// Otherwise the old connection is saved and released, the new handle is wrapped, and the saved
    /// Pip layout or the defaults are applied; if wrapping throws, target stays null.
    /// </summary>
    void AttachPip(Item item) {
        if(target!=null && target.Handle==item.H) { videoMode=true; Act(delegate{target.SetVisible(true);}); return; }
        Disconnect();
        try { target=new DirectWindow(item.H); videoMode=true; ApplyPreferences(); UpdateInfo(); QueueSave(); footer.Text="●  PIP 연결됨"; } catch(Exception x) { MessageBox.Show(this,x.Message,"GHView"); }
    }
    /// <summary>
    /// One PIP window is attached at once, several open the PIP picker, and none opens a wait
    /// dialog that polls every 500 ms and closes as soon as any PIP window appears.
    /// </summary>
    void ConnectPip() {
        if(moving || shuttingDown) return;
        var pips=FindPipWindows();
        if(pips.Count==1) { AttachPip(pips[0]); return; }
        if(pips.Count>1) { PickWindow(true); return; }
        // While waiting, the current target's click-through is turned off; afterwards it is
        // restored only if that same target is still attached and its window still exists.
        DirectWindow oldTarget=target; bool previousThrough=oldTarget!=null && oldTarget.Through;
        bool detected=false;
        using(var wait=new Form()) {
            Prepare(wait); wait.Text="GHView · PIP 연결 대기"; wait.ClientSize=new Size(416,270);
            var title=new Label{Text="PIP를 켜면 바로 연결돼요",Bounds=new Rectangle(24,22,368,36),ForeColor=Theme.Text,Font=Theme.Font(15,true)};
            var body=new Label{Text="Chrome에서 재생 중인 영상을 PIP 모드로 띄워주세요.\n열리는 즉시 찾아 연결합니다. 창 목록에서 고를 필요 없어요.",Bounds=new Rectangle(24,72,368,65),ForeColor=Theme.Muted,Font=Theme.Font(9)};
            var status=new Label{Text="●  PIP 영상 창을 기다리는 중",Bounds=new Rectangle(24,150,368,26),ForeColor=Theme.Accent,Font=Theme.Font(9,true)};
            var cancel=new ActionButton{Text="취소",Bounds=new Rectangle(264,211,128,38)}; cancel.Click+=delegate{wait.DialogResult=DialogResult.Cancel;wait.Close();};
            wait.Controls.AddRange(new Control[]{title,body,status,cancel}); wait.CancelButton=cancel;
            // The timer closes the dialog with OK as soon as any PIP window shows up; the cancel
            // button closes it with Cancel and leaves detected false.
            Timer watch=new Timer{Interval=500}; watch.Tick+=delegate{ if(FindPipWindows().Count>0) { detected=true; wait.DialogResult=DialogResult.OK; wait.Close(); } };
            using(watch) {
                // moving keeps hotkeys and menus from acting on the target while the wait dialog
                // is open.
                moving=true;
                try { if(oldTarget!=null && DirectWindow.IsWindow(oldTarget.Handle)) oldTarget.SetThrough(false); watch.Start(); wait.ShowDialog(this); }
                finally { watch.Stop(); moving=false; if(oldTarget!=null && target==oldTarget && DirectWindow.IsWindow(oldTarget.Handle)) oldTarget.SetThrough(previousThrough); }
            }
        }
        // Windows are enumerated again after the dialog closes; if the PIP window vanished
        // meanwhile, the count is zero and nothing is attached.
        if(detected) { pips=FindPipWindows(); if(pips.Count==1) AttachPip(pips[0]); else if(pips.Count>1) PickWindow(true); }
        UpdateInfo();
    }
    void Pick() { PickWindow(false); }
    /// <summary>
    /// With pip true only browser-owned PIP windows are listed; with pip false every visible window
    /// with a title is listed, excluding the panel and the picker itself.
    /// </summary>
    void PickWindow(bool pip) {
        if(moving) return;
        using(var picker=new Form()) {
            Prepare(picker); picker.Text=pip?"GHView · PIP 영상 창 선택":"GHView · 창 선택"; picker.ClientSize=new Size(500,430);
            var heading=new Label{Text=pip?"PIP 영상 창을 선택하세요":"어떤 창을 띄울까요?",Bounds=new Rectangle(22,18,450,34),Font=Theme.Font(15,true),ForeColor=Theme.Text};
            var search=new TextBox{Bounds=new Rectangle(22,68,456,28),BackColor=Theme.Card,ForeColor=Theme.Text,BorderStyle=BorderStyle.FixedSingle,Font=Theme.Font(10)};
            var list=new ListBox{Bounds=new Rectangle(22,108,456,250),BackColor=Theme.Card,ForeColor=Theme.Text,BorderStyle=BorderStyle.None,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=46,IntegralHeight=false};
            var all=new List<Item>();
            Action load=delegate {
                all.Clear();
                EnumWindows(delegate(IntPtr h, IntPtr p) { if(h!=Handle && h!=picker.Handle && IsWindowVisible(h)) { System.Text.StringBuilder b=new System.Text.StringBuilder(1024); GetWindowText(h,b,1024); if(b.Length>0) all.Add(new Item{H=h,Title=b.ToString()}); } return true; },IntPtr.Zero);
                // Windows in rank 0 come first, then titles in case-insensitive order. For pip
                // true, rank 0 means a PIP title; otherwise it means a title containing the
                // browser name tested in the code.
                all.Sort(delegate(Item a, Item b){ int ai=pip?(IsPipTitle(a.Title)?0:1):(a.Title.Contains("Chrome")?0:1), bi=pip?(IsPipTitle(b.Title)?0:1):(b.Title.Contains("Chrome")?0:1); return ai!=bi?ai.CompareTo(bi):string.Compare(a.Title,b.Title,StringComparison.CurrentCultureIgnoreCase); });
            };
            Action filter=delegate {
                list.Items.Clear();
                // Search is a case-insensitive substring match; an empty search box matches every
                // title because IndexOf of an empty string returns 0.
                foreach(Item w in all) if((!pip || (IsPipTitle(w.Title) && WindowCatalog.IsBrowser(w.H)))&&w.Title.IndexOf(search.Text,StringComparison.CurrentCultureIgnoreCase)>=0) list.Items.Add(w);
                if(list.Items.Count>0) list.SelectedIndex=0;
                // In PIP mode an empty list changes the heading to ask the user to open a PIP
                // window first.
                heading.Text=pip ? (list.Items.Count==0 ? "Chrome에서 PIP 창을 먼저 열어주세요" : "PIP 영상 창을 선택하세요") : "어떤 창을 띄울까요?";
            };
            // Owner-drawn rows: a highlight fill for the selection, a window glyph, and the title
            // cut with an ellipsis; NoPrefix keeps an ampersand in a title literal.
            list.DrawItem+=delegate(object sender,DrawItemEventArgs e) { if(e.Index<0)return; bool sel=(e.State&DrawItemState.Selected)!=0; using(SolidBrush b=new SolidBrush(sel?Theme.Line:Theme.Card))e.Graphics.FillRectangle(b,e.Bounds); Theme.Glyph(e.Graphics,"window",new Rectangle(e.Bounds.X+12,e.Bounds.Y+13,20,20),sel?Theme.Accent:Theme.Muted); TextRenderer.DrawText(e.Graphics,list.Items[e.Index].ToString(),picker.Font,new Rectangle(e.Bounds.X+44,e.Bounds.Y,e.Bounds.Width-56,e.Bounds.Height),Theme.Text,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter); };
            // The OK button only closes the dialog when a row is selected, so OK always comes with
            // a selection.
            var ok=new ActionButton{Text="이 창 연결하기",Primary=true,Bounds=new Rectangle(254,376,224,38)}; ok.Click+=delegate{if(list.SelectedItem!=null){picker.DialogResult=DialogResult.OK;picker.Close();}};
            var refreshButton=new ActionButton{Text="새로고침",Bounds=new Rectangle(22,376,120,38)}; refreshButton.Click+=delegate{load();filter();};
            search.TextChanged+=delegate{filter();};list.DoubleClick+=delegate{ok.PerformClick();};
            picker.Controls.AddRange(new Control[]{heading,search,list,ok,refreshButton}); picker.AcceptButton=ok; load(); filter();
            // The previous connection is saved and released first. A PIP title from a browser
            // turns on video mode even when the general picker was used.
            if(picker.ShowDialog(this)==DialogResult.OK && list.SelectedItem!=null) {
                Item i=(Item)list.SelectedItem; Disconnect();
                try{ target=new DirectWindow(i.H); videoMode=pip || (IsPipTitle(i.Title) && WindowCatalog.IsBrowser(i.H)); ApplyPreferences(); UpdateInfo(); QueueSave(); }catch(Exception x){ MessageBox.Show(this,x.Message,"GHView"); }
            }
        }
    }
    /// <summary>
    /// Hides the panel and shows the target opaque, uncropped, without click-through and in front,
    /// then waits 250 ms before asking VideoDetector for a suggestion and opening RegionPicker. The
    /// original crop, alpha and click-through are put back in finally.
    /// </summary>
    async void SelectRegion() {
        if(moving || videoMode) return;
        if(target==null) { Pick(); if(target==null) return; }
        moving = true;
        // The original crop, alpha and click-through are read before anything is changed, so
        // finally can restore them.
        var window=target; Rectangle originalCrop=window.Crop; int originalAlpha=window.Alpha; bool originalThrough=window.Through; bool saved=false;
        Hide();
        try {
            window.SetVisible(true);
            window.SetThrough(false);
            window.SetAlpha(100);
            window.ClearCrop();
            SetForegroundWindow(window.Handle);
            await Task.Delay(250);
            // After each await: if the form is closing, another window was attached or the window
            // died, the method quits; finally still runs.
            if(shuttingDown || target!=window || !window.IsAlive) return;
            VideoCandidate first=await VideoDetector.Suggest(window.Handle,window.Bounds);
            if(shuttingDown || target!=window || !window.IsAlive) return;
            // A stored crop is relative to the window and is turned into screen coordinates by
            // adding the window origin; a window at (100,50) with crop (20,30,640,360) starts the
            // picker at (120,80,640,360). With no crop, the detector's suggestion is used.
            Rectangle current=originalCrop.IsEmpty ? first.Bounds : new Rectangle(window.Bounds.X+originalCrop.X,window.Bounds.Y+originalCrop.Y,originalCrop.Width,originalCrop.Height);
            string detection=originalCrop.IsEmpty ? first.Reason : "현재 영역을 조정하세요";
            // SetCrop receives the picker's selection in screen coordinates, the same form the
            // restore in finally builds.
            using(RegionPicker picker=new RegionPicker(current,window.Bounds,detection)) { if(picker.ShowDialog()==DialogResult.OK) { window.SetCrop(picker.Selection); saved=true; } }
        } catch(Exception x) { MessageBox.Show(x.Message,"GHView · 영역 선택"); }
        finally {
            // ClearCrop removed the old crop, so a cancelled pick reapplies it from the new window
            // origin. Alpha and click-through are restored even after a successful pick, and
            // errors here are swallowed so moving is always cleared.
            try { if(window.IsAlive) { if(!saved && !originalCrop.IsEmpty) { Rectangle b=window.Bounds; window.SetCrop(new Rectangle(b.X+originalCrop.X,b.Y+originalCrop.Y,originalCrop.Width,originalCrop.Height)); } window.SetAlpha(originalAlpha); window.SetThrough(originalThrough); } } catch {}
            moving = false;
            if(!shuttingDown && !IsDisposed) { ShowControls(); UpdateInfo(); QueueSave(); }
        }
    }
    /// <summary>
    /// Compares the trimmed, lowercase title. A browser tab suffix rules it out first; otherwise it
    /// must equal one of the fixed names or start with one followed by an em dash. "Picture in
    /// picture — GHView test" matches by prefix, while a title ending in " - google chrome" never
    /// does.
    /// </summary>
    static bool IsPipTitle(string title) {
        string t=(title ?? "").Trim().ToLowerInvariant();
        if(t.EndsWith(" - google chrome") || t.EndsWith(" - chrome") || t.EndsWith(" - microsoft edge") || t.EndsWith(" - brave")) return false;
        return t=="picture in picture" || t=="picture-in-picture" || t=="pip 모드" || t=="화면 속 화면" || t.StartsWith("picture in picture — ") || t.StartsWith("picture-in-picture — ");
    }
    /// <summary>
    /// Needs an attached PIP window; if there is none it runs ConnectPip and gives up when that
    /// still yields no PIP target.
    /// </summary>
    void SizeVideo() {
        if(moving) return;
        if(target==null || !videoMode) { ConnectPip(); if(target==null || !videoMode) return; }
        moving=true;
        Hide();
        try {
            target.SetVisible(true);
            // The sizer reports an error through its Error property after the dialog closes rather
            // than by throwing.
            using(VideoSizer sizer=new VideoSizer(target)) { sizer.ShowDialog(); if(sizer.Error!=null) MessageBox.Show(sizer.Error,"GHView · 크기 조절"); }
        } catch(Exception x) { MessageBox.Show(x.Message,"GHView"); }
        finally { moving=false; if(!shuttingDown && !IsDisposed) { ShowControls(); UpdateInfo(); QueueSave(); } }
    }
    void MoveTarget() {
        if(moving) return;
        if(target==null) { Pick(); if(target==null) return; }
        moving=true;
        Hide();
        try {
            target.SetVisible(true);
            // DragMover receives the snap preference set from the menu.
            using(DragMover mover=new DragMover(target,preferences.SnapEdges)) { mover.ShowDialog(); if(mover.Error!=null) MessageBox.Show(mover.Error,"GHView · 이동"); }
        } catch(Exception x) { MessageBox.Show(x.Message,"GHView"); }
        finally { moving=false; if(!shuttingDown && !IsDisposed) { ShowControls(); UpdateInfo(); QueueSave(); } }
    }
    /// <summary>
    /// Asks for a new size for the attached window; this dialog does not set moving, and the new
    /// size goes through Act.
    /// </summary>
    void ResizeTarget() {
        if(target==null) return;
        Rectangle bounds=target.Bounds;
        using(Form d=new Form()) {
            Prepare(d); d.Text="GHView · 원본 창 크기"; d.ClientSize=new Size(350,190);
            var warn=new Label{Text="크기를 바꾸면 선택 영역이 해제됩니다.",Bounds=new Rectangle(20,18,310,26),ForeColor=Theme.Muted};
            // Width is limited to 240–7680 and height to 160–4320; the window's current size is
            // clamped into those ranges as the starting value.
            var w=Number(d,20,60,240,7680,bounds.Width); var h=Number(d,185,60,160,4320,bounds.Height);
            var ok=new ActionButton{Text="크기 적용",Primary=true,Bounds=new Rectangle(185,124,145,40)}; ok.Click+=delegate{d.DialogResult=DialogResult.OK;d.Close();};
            d.Controls.Add(warn);d.Controls.Add(ok); if(d.ShowDialog(this)==DialogResult.OK) Act(delegate{target.Resize((int)w.Value,(int)h.Value);});
        }
    }
    /// <summary>
    /// The value is clamped before assignment because NumericUpDown throws when Value lies outside
    /// Minimum and Maximum; a width of 100 starts at 240.
    /// </summary>
    NumericUpDown Number(Form d,int x,int y,int min,int max,int value) {
        var n=new NumericUpDown{Left=x,Top=y,Width=145,Minimum=min,Maximum=max,Value=Math.Max(min,Math.Min(max,value)),BackColor=Theme.Card,ForeColor=Theme.Text,BorderStyle=BorderStyle.FixedSingle,Font=Theme.Font(12)};
        d.Controls.Add(n); return n;
    }
    /// <summary>
    /// WM_HOTKEY (0x0312) carries the registration id in WParam. Hotkeys are ignored while a tool
    /// runs and are never passed on to the base handler; all other messages are.
    /// </summary>
    protected override void WndProc(ref Message m) {
        if(m.Msg==0x0312) {
            if(moving) return;
            switch(m.WParam.ToInt32()) {
            case 1: TogglePass(); break;
            // Toggles the target's visibility; without a target Act does nothing.
            case 2: Act(delegate{target.SetVisible(target.Hidden);}); break;
            case 3: if(gameMode)EndGameMode();else if(Visible)Hide();else ShowControls(); break;
            }
        } else base.WndProc(ref m);
    }
    /// <summary>
    /// Feeds synthetic WM_HOTKEY messages to WndProc: id 1 must turn on click-through, and id 2
    /// sent twice must hide and then show the window.
    /// </summary>
    static void HotkeyTest() {
        using(GHView ui=new GHView(false))
        using(Form window=new Form{Size=new Size(400,240)}) {
            window.Show(); Application.DoEvents(); ui.target=new DirectWindow(window.Handle);
            Message m=Message.Create(ui.Handle,0x0312,(IntPtr)1,IntPtr.Zero); ui.WndProc(ref m);
            if(!ui.target.Through) throw new Exception("Hotkey click-through failed");
            m.WParam=(IntPtr)2; ui.WndProc(ref m); if(!ui.target.Hidden || IsWindowVisible(window.Handle)) throw new Exception("Hotkey hide failed");
            ui.WndProc(ref m); if(ui.target.Hidden || !IsWindowVisible(window.Handle)) throw new Exception("Hotkey show failed");
            ui.Disconnect();
        }
    }
    /// <summary>
    /// A one-pixel border stands in for the frame the borderless form lacks.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); using(Pen p=new Pen(Theme.Line)) e.Graphics.DrawRectangle(p,0,0,Width-1,Height-1); }
    /// <summary>
    /// Mono's DrawToBitmap paints the form without its controls, so the shown panel is copied from
    /// the screen after a repaint. Mono's Invalidate(true) reaches only direct children, so each
    /// card invalidates its own.
    /// </summary>
    void Snapshot(Bitmap b) { foreach(Control c in Controls) c.Invalidate(true); Application.DoEvents(); using(Graphics g=Graphics.FromImage(b)) g.CopyFromScreen(Location,Point.Empty,Size); }
    /// <summary>
    /// Saves a screenshot of the disconnected panel, then sets the controls directly to look
    /// connected without any target, and saves a second one. updating keeps the slider change from
    /// reaching Act.
    /// </summary>
    void Preview(string directory) {
        previewMode=true; ShowInTaskbar=false; Directory.CreateDirectory(directory); Show(); Application.DoEvents();
        using(Bitmap b=new Bitmap(Width,Height)) { Snapshot(b); b.Save(Path.Combine(directory,"GHView-preview.png")); }
        info.Text="[LIVE] 오늘의 영상 — YouTube - Chrome"; connectButton.Text="변경";
        regionButton.Enabled=moveButton.Enabled=sizeButton.Enabled=alpha.Enabled=pass.Enabled=gameButton.Enabled=true; updating=true; alpha.Value=72; updating=false; pass.Checked=true; footer.Text="●  클릭 통과 중"; footer.ForeColor=Theme.Accent;
        using(Bitmap b=new Bitmap(Width,Height)) { Snapshot(b); b.Save(Path.Combine(directory,"GHView-connected.png")); }
    }
    /// <summary>
    /// Releases timers, the popup, the target and the tray icon. The tray icon is hidden before
    /// disposal so it does not stay in the notification area, and hotkeys are unregistered only
    /// when a handle exists.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if(disposing) {
            if(saveTimer!=null){saveTimer.Dispose();saveTimer=null;}
            if(profilePopup!=null){profilePopup.Dispose();profilePopup=null;}
            if(tips!=null){tips.Dispose();tips=null;}
            if(monitor!=null)monitor.Dispose();
            if(target != null) { target.Dispose(); target=null; }
            if(tray != null) { tray.Visible=false; tray.Dispose(); tray=null; }
            if(trayMenu!=null) { trayMenu.Dispose(); trayMenu=null; }
            if(IsHandleCreated) for(int i=1;i<=3;i++) UnregisterHotKey(Handle,i);
            if(brand!=null) { brand.Dispose(); brand=null; }
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Persistent sessions load settings.xml from LocalApplicationData\GHView; when that file does
    /// not exist, preferences come from settings.xml in a second folder. settingsStore still points
    /// at the GHView path, so every save goes there. Non-persistent instances start from defaults.
    /// </summary>
    void InitializePreferences(bool persist) {
        persistSettings=persist;
        settingsStore=new SettingsStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GHView","settings.xml"));
        preferences=persist?settingsStore.Load():new ViewSettings();
        if(persist && !File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GHView","settings.xml"))) {
            var oldStore=new SettingsStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ALRITIXView","settings.xml"));
            preferences=oldStore.Load();
        }
    }
    /// <summary>
    /// Grows the form by 40 px, moves the footer and shortcut label down to y=441, and places the
    /// game and profile buttons in the row at y=395.
    /// </summary>
    void BuildFeatureUI() {
        ClientSize=new Size(392,468); footer.Location=new Point(24,441); footer.Width=220; footer.AutoEllipsis=true;
        foreach(Control control in Controls) if(control is Label && control.Text=="Ctrl + Shift + F9") control.Top=441;
        gameButton=Button("게임 모드 시작",new Rectangle(20,395,168,32),true,null,delegate{ToggleGameMode();});
        profileButton=Button("기본 ▾",new Rectangle(200,395,172,32),false,null,delegate{ShowProfileMenu();});
        tips.SetToolTip(gameButton,"한 번 누르면 마우스 통과를 켜고, 다시 누르면 게임 모드를 해제합니다.");
        // Each QueueSave restarts this 700 ms timer, so one save follows a burst of changes. While
        // moving is set the tick returns without stopping, retrying every 700 ms until the tool
        // closes.
        saveTimer=new Timer{Interval=700}; saveTimer.Tick+=delegate{ if(moving) return; saveTimer.Stop(); SaveNow(); };
        // Moving the panel queues a save so its position is captured.
        Move+=delegate{ QueueSave(); };
        Shown+=delegate{
            if(previewMode || !persistSettings) return;
            // A saved panel position is passed through DesktopPlacement.Recover with the current
            // desktop areas before it is used.
            if(preferences.PanelSaved) { StartPosition=FormStartPosition.Manual; Location=DesktopPlacement.Recover(new Rectangle(preferences.PanelX,preferences.PanelY,Width,Height),DesktopPlacement.Areas()).Location; }
            if(settingsStore.Error.Length>0){footer.Text="설정 파일을 확인해주세요";tips.SetToolTip(footer,settingsStore.Error);}
        };
        UpdateFeatures();
    }
    /// <summary>
    /// Skipped until BuildFeatureUI has created the buttons. Names longer than 12 characters are
    /// cut to 11 plus an ellipsis, so a 14-character name shows its first 11.
    /// </summary>
    void UpdateFeatures() {
        if(gameButton==null)return; gameButton.Enabled=target!=null; gameButton.Text=gameMode?"게임 모드 해제":"게임 모드 시작";
        string activeName=preferences.Active().Name; profileButton.Text=(activeName.Length>12?activeName.Substring(0,11)+"…":activeName)+" ▾"; profileButton.AccessibleName="프로필 선택: "+activeName; tips.SetToolTip(profileButton,"현재 프로필: "+activeName);
    }
    /// <summary>
    /// Copies the live target layout into the active profile's Pip or Window slot when its Key
    /// differs, and the panel position when it moved. The panel position is read only in the Normal
    /// state, since a minimized form reports no usable location. Returns whether anything changed.
    /// </summary>
    bool CaptureCurrent() {
        if(moving || previewMode) return false;
        bool changed=false;
        if(target!=null && target.IsAlive) {
            SavedLayout current=SavedLayout.Capture(target); ViewProfile profile=preferences.Active(); SavedLayout compare=videoMode?profile.Pip:profile.Window;
            if(current.Key()!=compare.Key()) { if(videoMode)profile.Pip=current;else profile.Window=current; changed=true; }
        }
        if(WindowState==FormWindowState.Normal && (!preferences.PanelSaved || preferences.PanelX!=Left || preferences.PanelY!=Top)) { preferences.PanelSaved=true; preferences.PanelX=Left; preferences.PanelY=Top; changed=true; }
        return changed;
    }
    /// <summary>
    /// Restarting the timer pushes the save 700 ms past the latest change.
    /// </summary>
    void QueueSave() { if(previewMode || saveTimer==null) return; saveTimer.Stop(); saveTimer.Start(); }
    /// <summary>
    /// Captures again just before writing. A failed write is shown in the footer, with the store's
    /// error as tooltip, and the connection stays.
    /// </summary>
    void SaveNow() {
        if(previewMode || !persistSettings) return; CaptureCurrent();
        if(!settingsStore.Save(preferences)) { footer.Text="설정 저장 실패 · 연결은 유지돼요"; tips.SetToolTip(footer,settingsStore.Error); }
    }
    /// <summary>
    /// Leaving game mode off, it applies the saved layout for the current mode, or alpha 85 with no
    /// click-through when none is stored. If applying throws, the failure is shown in the footer
    /// and the target stays attached.
    /// </summary>
    void ApplyPreferences() {
        if(target==null || !target.IsAlive) return;
        gameMode=false;
        SavedLayout saved=videoMode?preferences.Active().Pip:preferences.Active().Window;
        try { if(saved.HasValue) saved.Apply(target,videoMode); else { target.SetAlpha(85); target.SetThrough(false); } }
        catch(Exception e) { footer.Text="저장 배치 적용 실패 · 수동 조절 가능"; tips.SetToolTip(footer,e.Message); }
        UpdateFeatures();
    }
    /// <summary>
    /// In game mode the click-through toggle ends game mode instead of flipping the setting.
    /// </summary>
    void TogglePass() { if(gameMode) { EndGameMode(); return; } Act(delegate{target.SetThrough(!target.Through);}); }
    /// <summary>
    /// Shows the target and turns on click-through; game mode starts only if click-through really
    /// took effect, and is then saved at once instead of after the debounce.
    /// </summary>
    void ToggleGameMode() {
        if(gameMode) { EndGameMode(); return; }
        if(target==null || !target.IsAlive) return;
        Act(delegate{target.SetVisible(true);target.SetThrough(true);});
        if(!target.Through) return;
        gameMode=true; UpdateFeatures(); CaptureCurrent(); SaveNow();
    }
    /// <summary>
    /// Turns click-through off, shows the target and brings the panel back; RestoreControls below
    /// does the same without queueing a save.
    /// </summary>
    void EndGameMode() { gameMode=false; if(target!=null) Act(delegate{target.SetVisible(true);target.SetThrough(false);}); UpdateFeatures(); ShowControls(); QueueSave(); }
    void RestoreControls() { gameMode=false; if(target!=null) Act(delegate{target.SetThrough(false);target.SetVisible(true);}); UpdateFeatures(); ShowControls(); }
    /// <summary>
    /// Run by the monitor timer: clears a game mode whose target or click-through is gone, and
    /// queues a save when the target or panel moved by any route.
    /// </summary>
    void PollPreferences() {
        if(previewMode || moving) return;
        if(gameMode && (target==null || !target.Through)) { gameMode=false; UpdateFeatures(); }
        if(CaptureCurrent()) QueueSave();
    }
    /// <summary>
    /// The outgoing profile first captures the current layout, then the new profile's layout is
    /// applied. ApplyPreferences clears game mode, so the panel is reshown when game mode was on.
    /// </summary>
    void SwitchProfile(string name) {
        if(preferences.ActiveName==name) return; bool inGame=gameMode;
        CaptureCurrent(); preferences.ActiveName=name; ApplyPreferences(); UpdateInfo(); if(inGame)ShowControls(); QueueSave();
    }
    /// <summary>
    /// Created on first use and refilled on later opens instead of being rebuilt; ProfileMenuTest
    /// checks it survives closing.
    /// </summary>
    ContextMenuStrip profilePopup;
    void ShowProfileMenu() {
        if(moving) return;
        if(profilePopup==null)
            profilePopup=ProfileMenu();
        else
            FillProfileItems(profilePopup.Items);
        // Opens directly below the profile button.
        profilePopup.Show(profileButton,new Point(0,profileButton.Height));
    }
    /// <summary>
    /// Old entries are disposed before the list is rebuilt. Each entry captures its own name, and
    /// the active profile is checked.
    /// </summary>
    void FillProfileItems(ToolStripItemCollection items) {
        while(items.Count>0) { ToolStripItem old=items[0]; items.RemoveAt(0); old.Dispose(); }
        foreach(ViewProfile p in preferences.Profiles) { string name=p.Name; ToolStripMenuItem item=new ToolStripMenuItem(name); item.Checked=name==preferences.ActiveName; item.Click+=delegate{SwitchProfile(name);}; items.Add(item); }
        items.Add(new ToolStripSeparator()); items.Add("프로필 관리…",null,delegate{ManageProfiles();});
    }
    /// <summary>
    /// Opens the popup 20 times, alternating between index 0, the default profile, and index 1, the
    /// added one, and checks the active name follows each click.
    /// </summary>
    static void ProfileMenuTest() {
        using(GHView app=new GHView(false)) {
            app.previewMode=true; app.Show(); Application.DoEvents(); app.preferences.Profiles.Add(new ViewProfile{Name="테스트"});
            for(int attempt=0;attempt<20;attempt++) {
                app.profileButton.PerformClick(); Application.DoEvents(); ContextMenuStrip menu=app.profilePopup;
                if(menu==null || !menu.Visible || menu.IsDisposed) throw new Exception("Profile menu failed to open");
                menu.Close(ToolStripDropDownCloseReason.AppClicked); Application.DoEvents(); if(menu.IsDisposed) throw new Exception("Profile menu disposed during close");
                app.profileButton.PerformClick(); Application.DoEvents(); menu.Items[attempt%2].PerformClick(); menu.Close(ToolStripDropDownCloseReason.ItemClicked); Application.DoEvents();
                if(app.preferences.ActiveName!=(attempt%2==0?"기본":"테스트")) throw new Exception("Profile menu selection failed");
            }
            // Index 7 is the profile submenu in BuildMenu's order. Four items means two profiles,
            // a separator and the manage entry. The tray menu is opened first, as a user does, since
            // Mono places a submenu from its open parent.
            app.trayMenu.Show(app,Point.Empty); ToolStripMenuItem tray=(ToolStripMenuItem)app.trayMenu.Items[7]; tray.ShowDropDown(); Application.DoEvents();
            if(tray.DropDownItems.Count!=4) throw new Exception("Tray profile menu missing"); tray.HideDropDown(); app.trayMenu.Close();
            app.Close();
        }
    }
    /// <summary>
    /// Built with the same dark style as BuildMenu and filled from the current profiles.
    /// </summary>
    ContextMenuStrip ProfileMenu() {
        ContextMenuStrip menu=new ContextMenuStrip{BackColor=Theme.Card,ForeColor=Theme.Text,Font=Theme.Font(9),ShowImageMargin=false,Renderer=new ToolStripProfessionalRenderer(new DarkMenuColors())};
        FillProfileItems(menu.Items); return menu;
    }
    /// <summary>
    /// The dialog is owned by the active form, so it opens above the profile dialog. A blank entry
    /// keeps it open; the result is trimmed, at most 32 characters, or null on cancel.
    /// </summary>
    string PromptName(string title,string initial) {
        Form owner=Form.ActiveForm ?? this;
        using(Form d=new Form()) {
            Prepare(d); d.Text=title; d.ClientSize=new Size(340,136);
            TextBox input=new TextBox{Text=initial,MaxLength=32,Bounds=new Rectangle(20,22,300,28),BackColor=Theme.Card,ForeColor=Theme.Text,Font=Theme.Font(10)};
            ActionButton ok=new ActionButton{Text="저장",Primary=true,Bounds=new Rectangle(190,76,130,38)};
            ok.Click+=delegate{ if(input.Text.Trim().Length==0)return; d.DialogResult=DialogResult.OK; d.Close(); };
            d.Controls.Add(input); d.Controls.Add(ok); d.AcceptButton=ok; d.Shown+=delegate{input.Focus();input.SelectAll();};
            return d.ShowDialog(owner)==DialogResult.OK ? input.Text.Trim() : null;
        }
    }
    /// <summary>
    /// Edits preferences.Profiles in place while moving blocks other actions. The layout is
    /// captured first so a profile added here copies the current placement.
    /// </summary>
    void ManageProfiles() {
        if(moving) return; CaptureCurrent();
        string original=preferences.ActiveName;
        using(Form d=new Form()) {
            Prepare(d); d.Text="GHView · 프로필"; d.ClientSize=new Size(410,330);
            ListBox list=new ListBox{Bounds=new Rectangle(20,20,370,190),BackColor=Theme.Card,ForeColor=Theme.Text,BorderStyle=BorderStyle.FixedSingle,Font=Theme.Font(11)};
            Action reload=delegate{ list.Items.Clear(); foreach(ViewProfile p in preferences.Profiles) list.Items.Add(p.Name); list.SelectedItem=preferences.ActiveName; if(list.SelectedIndex<0&&list.Items.Count>0)list.SelectedIndex=0; };
            ActionButton add=new ActionButton{Text="새 프로필",Bounds=new Rectangle(20,224,116,36)};
            ActionButton rename=new ActionButton{Text="이름 변경",Bounds=new Rectangle(146,224,116,36)};
            ActionButton remove=new ActionButton{Text="삭제",Bounds=new Rectangle(274,224,116,36)};
            ActionButton apply=new ActionButton{Text="선택한 프로필 적용",Primary=true,Bounds=new Rectangle(200,276,190,38)};
            // Duplicate names are checked case-insensitively, so renaming "work" to "Work" is
            // refused as a duplicate.
            Func<string,bool> exists=name=>preferences.Profiles.Exists(p=>string.Equals(p.Name,name,StringComparison.OrdinalIgnoreCase));
            add.Click+=delegate{
                // At most 30 profiles can exist.
                if(preferences.Profiles.Count>=30){MessageBox.Show(d,"프로필은 최대 30개까지 저장할 수 있어요.");return;}
                string name=PromptName("새 프로필 이름",""); if(name==null)return; if(exists(name)){MessageBox.Show(d,"같은 이름의 프로필이 있어요.");return;}
                // The new profile starts from Copy() of the active profile's Pip and Window
                // layouts and becomes the selected row.
                ViewProfile copy=preferences.Active(); preferences.Profiles.Add(new ViewProfile{Name=name,Pip=copy.Pip.Copy(),Window=copy.Window.Copy()}); reload(); list.SelectedItem=name;
            };
            rename.Click+=delegate{
                // Cancel or an unchanged name does nothing; the active name follows the renamed
                // profile.
                if(list.SelectedItem==null)return; string old=(string)list.SelectedItem; string name=PromptName("프로필 이름 변경",old); if(name==null||name==old)return;
                if(exists(name)){MessageBox.Show(d,"같은 이름의 프로필이 있어요.");return;}
                preferences.Profiles.Find(p=>p.Name==old).Name=name; if(preferences.ActiveName==old)preferences.ActiveName=name; reload(); list.SelectedItem=name;
            };
            remove.Click+=delegate{
                // At least one profile must remain; deleting the active profile makes the first
                // remaining one active.
                if(list.SelectedItem==null)return; if(preferences.Profiles.Count==1){MessageBox.Show(d,"프로필은 하나 이상 남겨야 해요.");return;}
                string selected=(string)list.SelectedItem; if(MessageBox.Show(d,"‘"+selected+"’ 프로필을 삭제할까요?","프로필 삭제",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
                preferences.Profiles.RemoveAll(p=>p.Name==selected); if(preferences.ActiveName==selected)preferences.ActiveName=preferences.Profiles[0].Name; reload();
            };
            // Apply stores the selected name as active; closing the dialog otherwise keeps all
            // edits but not the selection.
            apply.Click+=delegate{ if(list.SelectedItem!=null) { preferences.ActiveName=(string)list.SelectedItem; d.DialogResult=DialogResult.OK; d.Close(); } };
            d.Controls.AddRange(new Control[]{list,add,rename,remove,apply}); reload(); moving=true;
            try{ d.ShowDialog(this); } finally{ moving=false; }
            // Only ApplyPreferences depends on the condition; UpdateInfo and QueueSave run after
            // every close.
            if(preferences.ActiveName!=original) ApplyPreferences(); UpdateInfo(); QueueSave();
        }
    }
    /// <summary>
    /// Checks layout capture, applying another profile, starting and ending game mode from the
    /// button, and that switching back to the default profile restores its captured alpha 70 and
    /// click-through.
    /// </summary>
    static void FeatureTest() {
        using(GHView ui=new GHView(false))
        using(Form window=new Form{Size=new Size(400,240)}) {
            ui.target=new DirectWindow(window.Handle); ui.videoMode=true; ui.ApplyPreferences();
            ui.Act(delegate{ui.target.Resize(480,270);ui.target.Move(100,100);ui.target.SetAlpha(70);ui.target.SetThrough(true);});
            ui.CaptureCurrent(); if(ui.preferences.Active().Pip.Alpha!=70 || !ui.preferences.Active().Pip.Through || ui.preferences.Active().Pip.WindowWidth!=480) throw new Exception("Layout capture failed");
            SavedLayout saved=ui.preferences.Active().Pip.Copy(); saved.Alpha=50; saved.Through=false; ui.preferences.Profiles.Add(new ViewProfile{Name="작업",Pip=saved});
            ui.SwitchProfile("작업"); if(ui.target.Alpha!=50 || ui.target.Through) throw new Exception("Profile apply failed");
            ui.ShowControls(); ui.gameButton.PerformClick(); if(!ui.gameMode || !ui.target.Through || !ui.Visible || ui.gameButton.Text!="게임 모드 해제") throw new Exception("Game mode start failed");
            ui.gameButton.PerformClick(); if(ui.gameMode || ui.target.Through || !ui.Visible) throw new Exception("Game mode recovery failed");
            ui.Hide(); ui.SwitchProfile("기본"); if(ui.target.Alpha!=70 || !ui.target.Through) throw new Exception("Saved original profile not restored");
            ui.Disconnect();
        }
    }
}
