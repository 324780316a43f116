/*
 * Stand-in for Microsoft.Web.WebView2 (the WinForms control and the Core API it uses), compiled
 * instead of the real package off Windows, where the WebView2 runtime cannot run. NavigateToString
 * serves the page from an HttpListener on 127.0.0.1 and opens Debian's chromium in app mode on it,
 * with its own profile under the environment's user data folder; xdotool keeps the chromium window
 * over the control's screen rectangle. A script put before the page's own gives it
 * window.chrome.webview: postMessage posts to /post (WebMessageReceived), messages from
 * PostWebMessageAsJson come back through a long poll of /poll, and hostObjects.sync.name.Method(...)
 * is a synchronous POST to /call that runs the object's method by reflection on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2PermissionState { Default, Allow, Deny }
  public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
  public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
  public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
  public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; } }
  public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
  public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; } }
  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    readonly object message;
    internal CoreWebView2WebMessageReceivedEventArgs(object posted) { message = posted; }
    /// <summary>Like the real API, a message that was not a string throws.</summary>
    public string TryGetWebMessageAsString() { var text = message as string; if (text == null) throw new ArgumentException("not a string"); return text; }
  }

  /// <summary>The flags are only stored; chromium is started the same way whatever they say.</summary>
  public class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPinchZoomEnabled { get; set; } = true;
  }

  public class CoreWebView2Environment {
    internal readonly string UserDataFolder;
    CoreWebView2Environment(string folder) { UserDataFolder = folder; }
    /// <summary>
    /// browserExecutableFolder is ignored here. A missing userDataFolder becomes a webview2 folder
    /// under the temp path, whereas WebView2 runs the runtime in browserExecutableFolder and by
    /// default keeps its data in a folder beside the executable.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) {
      string folder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2");
      Directory.CreateDirectory(folder);
      return Task.FromResult(new CoreWebView2Environment(folder));
    }
  }

  public class CoreWebView2 {
    const string Shim = "<script>(function(){var ls=[];" +
      "function req(m,p,b,sync){var x=new XMLHttpRequest();x.open(m,p,!sync);x.send(b);return x;}" +
      "function call(o,m,a){var x=req('POST','/call',JSON.stringify({name:o,method:m,args:a}),true);if(x.status!=200)throw new Error(x.responseText);return JSON.parse(x.responseText);}" +
      "var sync=new Proxy({},{get:function(_,o){return new Proxy({},{get:function(_,m){return function(){return call(o,m,[].slice.call(arguments));};}});}});" +
      "window.chrome=window.chrome||{};window.chrome.webview={hostObjects:{sync:sync}," +
      "postMessage:function(m){req('POST','/post',JSON.stringify(m),true);}," +
      "addEventListener:function(t,f){if(t==='message')ls.push(f);}," +
      "removeEventListener:function(t,f){ls=ls.filter(function(g){return g!==f;});}};" +
      "(function poll(){fetch('/poll').then(function(r){return r.json();}).then(function(a){a.forEach(function(d){ls.slice().forEach(function(f){f({data:d});});});poll();},function(){setTimeout(poll,1000);});})();" +
      "})();</script>";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    readonly Control host;
    readonly string profile;
    readonly Dictionary<string, object> objects = new Dictionary<string, object>();
    readonly List<string> outbox = new List<string>();
    readonly AutoResetEvent kick = new AutoResetEvent(false);
    HttpListener listener;
    Process browser;
    string page, address, place;
    bool served, closed;

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    /// <summary>
    /// This stub never raises NewWindowRequested or PermissionRequested, whereas WebView2 raises
    /// them when the page opens a window or asks for a permission.
    /// </summary>
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

    internal CoreWebView2(Control view, string userDataFolder) {
      host = view; profile = Path.Combine(userDataFolder, "chromium");
      Form form = view.FindForm();
      if (form != null) { form.Move += delegate { Follow(""); }; form.Resize += delegate { Follow(""); }; form.VisibleChanged += delegate { Follow(""); }; form.Activated += delegate { Follow("windowraise {0} "); }; }
      view.Resize += delegate { Follow(""); };
    }

    /// <summary>
    /// Any object is accepted here. A call runs the first public method with that name and argument
    /// count, after Convert.ChangeType on each argument. WebView2 needs a COM-visible object and
    /// also offers async proxies, whereas the shim gives only hostObjects.sync.
    /// </summary>
    public void AddHostObjectToScript(string name, object item) { lock (objects) objects[name] = item; }

    public void PostWebMessageAsJson(string json) { lock (outbox) { outbox.Add(json); Monitor.PulseAll(outbox); } }

    public void NavigateToString(string html) {
      var start = new CoreWebView2NavigationStartingEventArgs { Uri = "about:blank" };
      if (NavigationStarting != null) NavigationStarting(this, start);
      if (start.Cancel) return;
      int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
      page = head < 0 ? Shim + html : html.Insert(head + 6, Shim);
      served = false;
      // Only the first call starts chromium. A later call just swaps the page that the next
      // request for / receives, without making chromium load it, whereas WebView2 navigates at
      // once.
      if (listener == null) { Listen(); Launch(); }
    }

    void Listen() {
      var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
      address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
      listener = new HttpListener(); listener.Prefixes.Add(address); listener.Start();
      new Thread(delegate () {
        try { while (!closed) { HttpListenerContext context = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(context)); } } catch { }
      }) { IsBackground = true }.Start();
    }

    void Launch() {
      string window = "deskview" + Process.GetCurrentProcess().Id;
      var r = host.RectangleToScreen(host.ClientRectangle);
      Directory.CreateDirectory(profile);
      browser = Process.Start(new ProcessStartInfo("chromium", string.Format(
        "--app={0} --user-data-dir=\"{1}\" --class={2} --window-position={3},{4} --window-size={5},{6} " +
        "--no-sandbox --test-type --disable-gpu --disable-dev-shm-usage --no-first-run --no-default-browser-check --disable-background-networking " +
        "--disable-component-update --disable-sync --disable-quic --lang=zh-CN",
        address, profile, window, r.X, r.Y, r.Width, r.Height)) { UseShellExecute = false });
      browser.EnableRaisingEvents = true;
      browser.Exited += delegate {
        if (closed) return;
        host.BeginInvoke(new Action(delegate {
          // Any exit of the chromium process is reported as RenderProcessExited, whereas WebView2
          // reports the end of its browser process as BrowserProcessExited.
          if (!closed && ProcessFailed != null) ProcessFailed(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.RenderProcessExited });
        }));
      };
      new Thread(delegate () { Track(window); }) { IsBackground = true }.Start();
      Follow("");
    }

    /// <summary>Finds the chromium window by its class, then applies the latest placement on each kick.</summary>
    void Track(string window) {
      string id = "";
      for (int i = 0; i < 150 && id == "" && !closed; i++) { id = Xdo("search --onlyvisible --class " + window).Split('\n')[0].Trim(); if (id == "") Thread.Sleep(200); }
      while (id != "" && !closed) { string command = place; if (command != null) Xdo(string.Format(command, id)); kick.WaitOne(); }
    }

    static string Xdo(string arguments) {
      try {
        using (var p = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })) {
          string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return output;
        }
      } catch { return ""; }
    }

    /// <summary>Just after a move X still reports the old place, so the window is placed once the move is done.</summary>
    void Follow(string extra) {
      if (browser == null || closed || !host.IsHandleCreated) return;
      host.BeginInvoke(new Action(delegate { Place(extra); }));
    }

    /// <summary>Shows the window over the control's screen rectangle, or unmaps it while the form is hidden or minimised.</summary>
    void Place(string extra) {
      if (closed || !host.IsHandleCreated) return;
      Form form = host.FindForm();
      var r = host.RectangleToScreen(host.ClientRectangle);
      bool shown = form != null && form.Visible && form.WindowState != FormWindowState.Minimized && host.Visible;
      place = shown ? string.Format("windowmap {{0}} {0}windowmove {{0}} {1} {2} windowsize {{0}} {3} {4}", extra, r.X, r.Y, r.Width, r.Height) : "windowunmap {0}";
      kick.Set();
    }

    void Serve(HttpListenerContext context) {
      try {
        HttpListenerRequest request = context.Request;
        string body; using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        string path = request.Url.AbsolutePath;
        if (path == "/post") {
          object message = Json.DeserializeObject(body);
          host.BeginInvoke(new Action(delegate { if (!closed && WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(message)); }));
          Reply(context, 204, "");
        } else if (path == "/call") {
          var call = Json.Deserialize<Dictionary<string, object>>(body);
          object result = host.Invoke(new Func<object>(delegate { return Call((string)call["name"], (string)call["method"], ((System.Collections.ArrayList)call["args"]).ToArray()); }));
          Reply(context, 200, Json.Serialize(result));
        } else if (path == "/poll") {
          string[] batch;
          lock (outbox) { if (outbox.Count == 0) Monitor.Wait(outbox, 20000); batch = outbox.ToArray(); outbox.Clear(); }
          Reply(context, 200, "[" + string.Join(",", batch) + "]");
        } else if (path == "/" && !served) {
          served = true;
          Reply(context, 200, page, "text/html; charset=utf-8");
          // The event is raised as soon as the HTML has been sent, not once the page has loaded as
          // in WebView2.
          host.BeginInvoke(new Action(delegate { if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true }); }));
        } else if (request.Headers["Sec-Fetch-Mode"] == "navigate") {
          // A later navigation asked for by the page goes through NavigationStarting; a cancelled one
          // answers 204, which leaves the current page in place.
          var start = new CoreWebView2NavigationStartingEventArgs { Uri = request.Url.ToString() };
          host.Invoke(new Action(delegate { if (NavigationStarting != null) NavigationStarting(this, start); }));
          Reply(context, start.Cancel ? 204 : 404, "");
        } else Reply(context, 404, "");
      } catch (Exception error) {
        try { Reply(context, 500, error.GetBaseException().Message); } catch { }
      }
    }

    object Call(string name, string method, object[] args) {
      object target; lock (objects) target = objects[name];
      var info = target.GetType().GetMethods().First(m => m.Name == method && m.GetParameters().Length == args.Length);
      var values = info.GetParameters().Select((p, i) => Convert.ChangeType(args[i], p.ParameterType)).ToArray();
      return info.Invoke(target, values);
    }

    static void Reply(HttpListenerContext context, int status, string text, string type = "application/json; charset=utf-8") {
      byte[] data = Encoding.UTF8.GetBytes(text);
      context.Response.StatusCode = status; context.Response.ContentType = type;
      context.Response.ContentLength64 = data.Length;
      context.Response.OutputStream.Write(data, 0, data.Length);
      context.Response.Close();
    }

    /// <summary>Ends chromium by its process id and stops the listener.</summary>
    internal void Close() {
      if (closed) return;
      closed = true; kick.Set();
      lock (outbox) Monitor.PulseAll(outbox);
      try { if (browser != null && !browser.HasExited) browser.Kill(); } catch { }
      try { if (listener != null) listener.Close(); } catch { }
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    /// <summary>
    /// The colour is only stored here, whereas WebView2 shows it behind the page.
    /// </summary>
    public System.Drawing.Color DefaultBackgroundColor { get; set; }
    public CoreWebView2 CoreWebView2 { get; private set; }
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
      // The stub builds the core at once, blocking on CreateAsync when no environment is given,
      // and returns a finished task. WebView2 initialises asynchronously and raises
      // CoreWebView2InitializationCompleted, an event this stub lacks.
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, (environment ?? CoreWebView2Environment.CreateAsync().Result).UserDataFolder);
      return Task.FromResult(0);
    }
    protected override void Dispose(bool disposing) { if (disposing && CoreWebView2 != null) CoreWebView2.Close(); base.Dispose(disposing); }
  }
}
