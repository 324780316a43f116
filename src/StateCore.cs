/*
 * Exposes the storage layer to the embedded page as a COM-visible object whose methods return
 * plain strings, so a failure reaches script as "fail" rather than as an exception. TankScene and
 * TankLayout are property-only shapes for serializer data.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;


[ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
public sealed class LocalSave {
  readonly Storage disk;
  internal LocalSave(Storage s) { disk = s; }
  public string Read() { return disk.Current; }
  public string Pack(string key) {
    // The check for 2 to 5 uppercase letters stops the key from building arbitrary resource names;
    // a rejected key and a missing resource both return an empty string.
    if (!Regex.IsMatch(key, "^[A-Z]{2,5}$")) return "";
    using (var s = typeof(LocalSave).Assembly.GetManifestResourceStream("pack." + key + ".json")) {
      if (s == null) return "";
      using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
    }
  }
  public string Save(string data) {
    try { disk.Commit(data, false); return "ok"; } catch { return "fail"; }
  }
  public string ReplaceAll(string data) {
    // The backup runs before the commit, so a failed backup aborts the replace.
    try { disk.BeforeChange(); disk.Commit(data, false); return "ok"; } catch { return "fail"; }
  }
}

internal sealed class TankScene {
  public string[] ids { get; set; }
  public int theme { get; set; }
  public string[] owned { get; set; }
  public string role { get; set; }
  public string[] projects { get; set; }
  public string axis { get; set; }
  public long since { get; set; }
  public bool reopen { get; set; }
}

internal sealed class TankLayout {
  public int x { get; set; }
  public int y { get; set; }
  public int size { get; set; }
  public bool glass { get; set; }
  public bool pin { get; set; }
}
