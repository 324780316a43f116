/*
 * Hosts a single borderless window whose whole interface is a browser view loaded from an embedded
 * HTML page; the page and the window talk through a host object and string messages. Main takes a
 * named mutex, starts storage (with an optional recovery step) and runs the window, whose Shown
 * handler sets up the browser. Each page message of the form "kind:value" is routed on the UI
 * thread to sizing, dragging, clipboard, file dialogs, storage calls or the desktop tank window.
 * Closing is a two-step handshake in which the page is asked to flush before the window really
 * closes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class Desktop : Form {
  readonly Storage disk;
  readonly WebView2 view = new WebView2();
  readonly string home;
  readonly LocalSave bridge;
  /// <summary>
  /// True while the mini layout is active; Arrange sets it and later re-arranges reuse it.
  /// </summary>
  bool small;
  /// <summary>
  /// Set once the page sends "ready"; until then close requests are not intercepted and the load
  /// timeout can still fire.
  /// </summary>
  bool loaded;
  /// <summary>
  /// Once true, the close handler lets Close through and the tank's close no longer reports back to
  /// the page.
  /// </summary>
  bool closing;
  /// <summary>
  /// True until the first "size" message, which centers the window and may restore the saved
  /// position.
  /// </summary>
  bool initSize = true;
  /// <summary>
  /// True while a close waits for the page's "flushed" reply or the 3.5 second timeout, whichever
  /// comes first.
  /// </summary>
  bool pending;
  /// <summary>
  /// Screen DPI divided by 96, used as the preferred scale of the logical layout size.
  /// </summary>
  float dpi;
  DesktopTank desktopTank;
  /// <summary>
  /// Set by the first scene message so the scene's reopen flag can only auto-open the tank once per
  /// run.
  /// </summary>
  bool dockInitialized;

  [DllImport("user32.dll")] static extern bool ReleaseCapture();
  [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

  internal Desktop(string root, Storage storage) {
    home = root;
    disk = storage;
    bridge = new LocalSave(disk);
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    Text = "工位小钓 · V2.0 标准版 RC2";
    FormBorderStyle = FormBorderStyle.None;
    AutoScaleMode = AutoScaleMode.None;
    StartPosition = FormStartPosition.Manual;
    MaximizeBox = false;
    BackColor = Color.FromArgb(249, 244, 223);
    // A Graphics object is created only to read the horizontal DPI and is disposed immediately.
    using (Graphics graphics = CreateGraphics()) dpi = graphics.DpiX / 96f;
    Arrange(false, true);
    view.Dock = DockStyle.Fill;
    view.DefaultBackgroundColor = BackColor;
    Controls.Add(view);
    // Browser setup waits until the window is shown, so a startup failure can show its error box
    // over a visible owner.
    Shown += async (_, __) => await StartAsync();
    FormClosing += ClosingNow;
  }

  void Arrange(bool mini, bool center) {
    Rectangle area = Screen.FromControl(this).WorkingArea;
    int logicalWidth = mini ? 500 : 1004;
    int logicalHeight = mini ? 336 : 710;
    // Uses the DPI scale unless the working area minus a 12 pixel margin is smaller; e.g. at DPI
    // 1.5 on a 1920x1040 area the full layout gets min(1.5, 1908/1004, 1028/710) = 1.448, giving
    // 1454x1028.
    float scale = Math.Min(dpi, Math.Min((area.Width - 12f) / logicalWidth, (area.Height - 12f) / logicalHeight));
    Size size = new Size((int)Math.Round(logicalWidth * scale), (int)Math.Round(logicalHeight * scale));
    Rectangle old = Bounds;
    // When not centering, the window keeps its old bottom-right corner, so switching between mini
    // and full grows or shrinks it toward the top-left.
    int x = center ? area.Left + (area.Width - size.Width) / 2 : old.Right - size.Width;
    int y = center ? area.Top + (area.Height - size.Height) / 2 : old.Bottom - size.Height;
    small = mini;
    // Clamps the corner so the whole window stays inside the working area.
    Bounds = new Rectangle(Math.Max(area.Left, Math.Min(area.Right - size.Width, x)), Math.Max(area.Top, Math.Min(area.Bottom - size.Height, y)), size.Width, size.Height);
  }

  string LayoutFile { get { return Path.Combine(home, "窗口位置.txt"); } }

  /// <summary>
  /// The first call centers the window; later calls only resize when the mini flag changes, so the
  /// saved position is applied at most once.
  /// </summary>
  void Position(bool mini, bool remember) {
    if (initSize || small != mini) Arrange(mini, initSize);
    if (initSize && remember) {
      try {
        if (File.Exists(LayoutFile)) {
          // The layout file holds "x,y" as written by ConfirmClose; a missing, malformed or
          // off-screen value is ignored and the centered layout stays.
          string[] values = File.ReadAllText(LayoutFile).Split(',');
          Point p = new Point(int.Parse(values[0]), int.Parse(values[1]));
          Rectangle area = Screen.FromPoint(p).WorkingArea;
          if (area.Contains(p)) {
            Location = p;
            Arrange(mini, false);
            // After Arrange resizes around the saved point, the location is set again and clamped
            // so the saved top-left is kept where it fits.
            Location = new Point(Math.Max(area.Left, Math.Min(area.Right - Width, p.X)), Math.Max(area.Top, Math.Min(area.Bottom - Height, p.Y)));
          }
        }
      } catch {}
    }
    initSize = false;
  }

  /// <summary>
  /// Only user closes after the page is ready are intercepted; other reasons, and a close already
  /// confirmed, pass through.
  /// </summary>
  void ClosingNow(object sender, FormClosingEventArgs e) {
    if (closing || !loaded || view.CoreWebView2 == null || e.CloseReason != CloseReason.UserClosing) return;
    // The first close is always cancelled; ConfirmClose later sets closing and calls Close again,
    // which then passes the check above.
    e.Cancel = true;
    if (pending) return;
    pending = true;
    Send("flush", "");
    // If the page never answers "flushed", the tick asks the user whether to quit without a
    // confirmed save.
    System.Windows.Forms.Timer timeout = new System.Windows.Forms.Timer { Interval = 3500 };
    timeout.Tick += delegate {
      timeout.Stop();
      timeout.Dispose();
      if (!IsDisposed && pending) { pending = false; ConfirmClose(false); }
    };
    timeout.Start();
  }

  void ConfirmClose(bool saved) {
    pending = false;
    if (!saved) {
      DialogResult answer = MessageBox.Show(this, "最近的更改未确认保存，仍要退出吗？", "工位小钓", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
      if (answer != DialogResult.Yes) return;
    }
    closing = true;
    try {
      // RestoreBounds is used when minimized or maximized so the saved point is the normal-state
      // position.
      Point p = WindowState == FormWindowState.Normal ? Location : RestoreBounds.Location;
      File.WriteAllText(LayoutFile, p.X + "," + p.Y, Encoding.ASCII);
    } catch {}
    Close();
  }

  /// <summary>
  /// Messages sent before the browser exists or after disposal are dropped silently.
  /// </summary>
  void Send(string kind, string value) {
    if (IsDisposed || view.CoreWebView2 == null) return;
    view.CoreWebView2.PostWebMessageAsJson(Codec.J.Serialize(new { kind = kind, value = value }));
  }

  async Task StartAsync() {
    try {
      // The browser profile lives in a folder under home, separate from the save data.
      CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(home, "界面缓存"));
      await view.EnsureCoreWebView2Async(environment);
      CoreWebView2 web = view.CoreWebView2;
      CoreWebView2Settings settings = web.Settings;
      settings.AreDevToolsEnabled = false;
      settings.AreDefaultContextMenusEnabled = false;
      settings.AreBrowserAcceleratorKeysEnabled = false;
      settings.IsZoomControlEnabled = false;
      settings.IsStatusBarEnabled = false;
      settings.IsPasswordAutosaveEnabled = false;
      settings.IsGeneralAutofillEnabled = false;
      settings.IsPinchZoomEnabled = false;
      web.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
      bool initialNavigation = true;
      // Only the first navigation, the NavigateToString below, is allowed; every later navigation
      // is cancelled, and new-window requests are swallowed above.
      web.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) { if (!initialNavigation) e.Cancel = true; initialNavigation = false; };
      web.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
        if (!e.IsSuccess && !loaded) { Fatal(new IOException(e.WebErrorStatus.ToString()), "本地界面未能加载。"); return; }
        // Gives the page 12 seconds after loading to send "ready"; without it the app closes with
        // an error rather than run half-initialized.
        await Task.Delay(12000);
        if (!loaded && !IsDisposed) Fatal(new IOException("not ready"), "界面初始化超时，未重置存档。");
      };
      web.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
      web.AddHostObjectToScript("files", bridge);
      // The message is read on the browser event and handled later on the UI thread through
      // BeginInvoke.
      web.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        string json = e.TryGetWebMessageAsString();
        BeginInvoke(new Action(delegate { HandleMessage(json); }));
      };
      web.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs e) {
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited) {
          closing = true;
          MessageBox.Show(this, "界面进程已退出，请重新打开程序。已保存的数据不会重置。", "工位小钓");
          Close();
        }
      };
      using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.html"))
      using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) web.NavigateToString(reader.ReadToEnd());
      view.Focus();
    } catch (Exception error) {
      Fatal(error, "无法启动界面。请完整解压程序，检查文件夹内的 3 个 DLL 和 Microsoft Edge WebView2 运行环境。");
    }
  }

  /// <summary>
  /// Sets closing first so the close-intercept handler lets the following Close through.
  /// </summary>
  void Fatal(Exception ex, string msg) { closing = true; MessageBox.Show(this, msg + "\n" + ex.GetType().Name, "工位小钓", MessageBoxButtons.OK, MessageBoxIcon.Error); Close(); }

  /// <summary>
  /// Normalizes every line ending to CRLF: "a\rb\nc\r\n" becomes "a\nb\nc\n" after the first two
  /// replacements and "a\r\nb\r\nc\r\n" after the last.
  /// </summary>
  internal static DataObject ReportClipboard(string data) {
    string text = data.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
    DataObject payload = new DataObject(); payload.SetText(text, TextDataFormat.UnicodeText); return payload;
  }

  void HandleMessage(string raw) {
    if (IsDisposed) return;
    try {
      // Splits at the first colon only, so "copy:a:b" gives kind "copy" and value "a:b", and JSON
      // values keep their colons; with no colon the whole string is the kind.
      int split = raw.IndexOf(':');
      string kind = split < 0 ? raw : raw.Substring(0, split);
      string value = split < 0 ? "" : raw.Substring(split + 1);
      switch (kind) {
        case "ready":
          if (loaded) break; loaded = true;
          if (disk.Issue != "") Send("notice", disk.Issue); break;
        case "error": Fatal(new InvalidDataException(value), "无法安全读取存档或初始化界面。按住 Shift 再启动可选择备份。"); break;
        // The value is tested only at its ends: a "mini" prefix selects the small layout and a
        // "yes" suffix allows restoring the saved position.
        case "size": Position(value.StartsWith("mini"), value.EndsWith("yes")); break;
        case "pin": TopMost = value == "1"; break;
        case "min": WindowState = FormWindowState.Minimized; break;
        case "center": Arrange(small, true); break;
        case "drag":
          // Starts a system window drag only while the left button is still held, releasing mouse
          // capture first.
          if (MouseButtons != MouseButtons.Left) break;
          ReleaseCapture(); SendMessage(Handle, 0xa1, new IntPtr(2), IntPtr.Zero); break;
        case "quit": ConfirmClose(value == "ok"); break;
        // A late "flushed" after the timeout has already asked the user is ignored, because
        // pending is then false.
        case "flushed": if (pending) ConfirmClose(value == "ok"); break;
        case "dockReply":
          if (TankOpen) desktopTank.Reply(Codec.J.Deserialize<DockReply>(value));
          break;
        case "dockFullNote": ManageTank(true); break;
        case "dockSync": case "dockOpen": ApplyScene(value, kind == "dockOpen"); break;
        case "dockClose": if (TankOpen) desktopTank.Close(); else Send("dockStatus", "closed"); break;
        case "dockFeed": if (TankOpen) desktopTank.Feed(false); break;
        case "openFolder": Process.Start(new ProcessStartInfo(disk.Root) { UseShellExecute = true }); break;
        case "copy":
          // The clipboard data stays after exit, and setting it is retried 5 times with 90 ms
          // between attempts.
          Clipboard.SetDataObject(ReportClipboard(value), true, 5, 90);
          Send("notice", "已复制纯文本，请核对后再提交。"); break;
        case "export":
          using (SaveFileDialog dialog = new SaveFileDialog { Title = "导出报告", Filter = "文本文件 (*.txt)|*.txt", DefaultExt = "txt", AddExtension = true, RestoreDirectory = true, FileName = "工位小钓-报告-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt" }) {
            if (dialog.ShowDialog(this) == DialogResult.OK) {
              // A name not ending in .txt throws, and the catch at the bottom turns that into a
              // failure notice.
              if (!dialog.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) throw new IOException();
              File.WriteAllText(dialog.FileName, value.Replace("\r\n", "\n").Replace("\n", "\r\n"), new UTF8Encoding(true));
              Send("notice", "已导出 TXT");
            }
          } break;
        case "backup":
          using (SaveFileDialog dialog = new SaveFileDialog { Title = "保存完整备份（未加密，仅供本人使用）", DefaultExt = "df2", Filter = "工位小钓 V2 备份 (*.df2)|*.df2", AddExtension = true, RestoreDirectory = true, FileName = "工位小钓-完整备份-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".df2" }) {
            if (dialog.ShowDialog(this) == DialogResult.OK) {
              // Existing files are refused, so a backup never overwrites an earlier one.
              if (!dialog.FileName.EndsWith(".df2", StringComparison.OrdinalIgnoreCase) || File.Exists(dialog.FileName)) { Send("notice", "请使用新的 .df2 文件名，旧备份不会被覆盖。"); break; }
              disk.SaveCopy(dialog.FileName);
              Send("notice", "已导出全部职业存档，请妥善保管。");
            }
          } break;
        case "restore":
          // The restored content is passed back to the page as the "restore" message value.
          using (OpenFileDialog dialog = ChooseBackup(disk)) if (dialog.ShowDialog(this) == DialogResult.OK) Send("restore", disk.RestoreFile(dialog.FileName));
          break;
        case "legacy":
          using (OpenFileDialog dialog = new OpenFileDialog { Title = "选择旧版存档目录中的 工位小钓.json 或 随手记.json（只读导入）", Filter = "旧版存档|工位小钓.json;随手记.json", CheckFileExists = true, RestoreDirectory = true })
            if (dialog.ShowDialog(this) == DialogResult.OK) Send("legacy", Storage.LegacyRead(Path.GetDirectoryName(dialog.FileName)));
          break;
      }
    } catch (Exception) { Send("notice", "操作未完成，请检查文件格式、目录权限或剪贴板状态。"); }
  }

  static OpenFileDialog ChooseBackup(Storage disk) {
    return new OpenFileDialog { Title = "选择本人导出的 V2 备份", Filter = "工位小钓 V2 备份|*.df2;*.df2auto", InitialDirectory = disk.Backups, RestoreDirectory = true, CheckFileExists = true };
  }

  [STAThread]
  static int Main() {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeskFish", "Standard");
    // Keys the mutex to a hash of the data root, so only one copy per user data folder runs; a
    // second start shows a message and exits with 0.
    string mutexName = "Local\\DeskFish.V2A1." + Codec.Hash(Encoding.UTF8.GetBytes(root)).Substring(0, 16);
    bool created;
    using (Mutex mutex = new Mutex(true, mutexName, out created)) {
      if (!created) { MessageBox.Show("工位小钓 V2 已经在运行，请从任务栏打开。", "工位小钓"); return 0; }
      try {
        Directory.CreateDirectory(root);
        Storage storage = new Storage(Path.Combine(root, "数据"));
        // Holding Shift at launch, or a failing storage start, enters recovery mode; Cancel at any
        // step exits without touching data.
        bool restore = (Control.ModifierKeys & Keys.Shift) != 0;
        try { storage.Start(); } catch { restore = true; }
        if (restore) {
          DialogResult choice = MessageBox.Show(
            "恢复模式：原数据不会被清空。\n" +
            "选“是”恢复上一份本地快照，选“否”选择自动或手动备份，取消则退出。",
            "工位小钓", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button3);
          if (choice == DialogResult.Cancel) return 0;
          string restored;
          if (choice == DialogResult.Yes) restored = storage.Older();
          else using (OpenFileDialog dialog = ChooseBackup(storage)) {
            if (dialog.ShowDialog() != DialogResult.OK) return 0;
            restored = storage.RestoreFile(dialog.FileName);
          }
          // The restored content is committed through the same BeforeChange then Commit steps
          // before the window opens.
          storage.BeforeChange();
          storage.Commit(restored, true);
        }
        using (Desktop desktop = new Desktop(root, storage)) Application.Run(desktop);
        return 0;
      } catch (Exception error) {
        MessageBox.Show("无法打开 标准版存档。请检查 用户目录是否可写、备份是否完整。没有自动重置进度。\n" + error.GetType().Name, "工位小钓");
        return 1;
      }
    }
  }

  bool TankOpen { get { return desktopTank != null && !desktopTank.IsDisposed; } }

  void ApplyScene(string json, bool open) {
    TankScene scene = Codec.J.Deserialize<TankScene>(json);
    // A scene without ids, or with more than 8, throws; HandleMessage reports that as a failure
    // notice.
    if (scene == null || scene.ids == null || scene.ids.Length > 8) throw new InvalidDataException();
    // "dockOpen" always opens the tank; a "dockSync" opens it only on the first scene and only if
    // the scene asks to reopen.
    bool shouldOpen = open || (!dockInitialized && scene.reopen);
    dockInitialized = true;
    if (TankOpen) {
      desktopTank.SetScene(scene);
      if (open) desktopTank.Reveal();
    } else if (shouldOpen) {
      DesktopTank tank = new DesktopTank(home, WindowState == FormWindowState.Normal ? Bounds : RestoreBounds, dpi,
        ManageTank, delegate { Send("fromDockFeed", ""); });
      try {
        tank.Commit = delegate(object payload) { Send("dockChange", Codec.J.Serialize(payload)); };
        tank.SetScene(scene);
        tank.FormClosed += delegate {
          desktopTank = null;
          if (!closing) Send("dockStatus", "closed");
        };
        // A tank created while the main window is fully transparent starts transparent too.
        if (Opacity == 0d) tank.Opacity = 0d;
        desktopTank = tank; tank.Show();
      } catch {
        // On any setup failure the half-built tank is disposed and the field cleared, so TankOpen
        // stays false.
        desktopTank = null; tank.Dispose(); throw;
      }
    }
    Send("dockStatus", TankOpen ? "open" : "closed");
  }

  void ManageTank(bool note) {
    // Restores a minimized window before focusing the page so the tank or note management view is
    // visible.
    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
    Show(); Activate(); view.Focus(); Send("manageDock", note ? "note" : "tank");
  }

  protected override void OnFormClosed(FormClosedEventArgs e) {
    // The tank is closed with the main window; its FormClosed handler sees closing set on the
    // usual paths and sends no status.
    if (TankOpen) desktopTank.Close();
    base.OnFormClosed(e);
  }

  protected override void WndProc(ref Message m) {
    base.WndProc(ref m);
    // After the base handler, this message in the normal state triggers a deferred re-arrange with
    // the current layout and a tank reposition, so both stay inside the working area.
    if (m.Msg == 0x7e && IsHandleCreated && !IsDisposed && WindowState == FormWindowState.Normal) {
      BeginInvoke(new Action(delegate {
        if (IsDisposed) return;
        Arrange(small, false);
        if (TankOpen) desktopTank.Reposition();
      }));
    }
  }
}
