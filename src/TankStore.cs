/*
 * Persists the app state as a JSON object that maps 14 section keys to section JSON strings.
 * Commit hashes each section into a file named by its content, then writes a current index of
 * key-to-digest pairs; after the first commit, the prior map is also kept as the previous index.
 * Start and ReadIndex rebuild the state from those files and check every digest. Archive and
 * Unpack frame the state as a magic header, a SHA-256 hex and a gzip body, used for exports,
 * restores and per-user DPAPI backups. LegacyRead gathers older save files into one JSON map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class Codec {
  internal static readonly JavaScriptSerializer J = new JavaScriptSerializer { MaxJsonLength = 96 * 1024 * 1024, RecursionLimit = 48 };
  internal static readonly UTF8Encoding UTF = new UTF8Encoding(false, true);
  /// <summary>
  /// Produces lowercase hex with no dashes, 64 characters long, which is the form FileOf accepts
  /// and index files store.
  /// </summary>
  internal static string Hash(byte[] b) { using (var a = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(a.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
  /// <summary>
  /// Rejects empty files and files over 64 MiB before reading, so later parsing never sees a
  /// zero-length or oversized buffer.
  /// </summary>
  internal static byte[] LimitRead(string f){ var n=new FileInfo(f).Length; if(n<1||n>64*1024*1024)throw new InvalidDataException(); return File.ReadAllBytes(f); }
  /// <summary>
  /// Writes to a unique temp file flushed to disk, then swaps it in, so a crash leaves either the
  /// old target or the new one. With overwrite false, an existing target makes File.Move throw, and
  /// the finally block removes the temp file on any failure.
  /// </summary>
  internal static void Write(string path, byte[] data, bool overwrite) {
    string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      using (var s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { s.Write(data, 0, data.Length); s.Flush(true); }
      if (overwrite && File.Exists(path)) File.Replace(tmp, path, null);
      else File.Move(tmp, path);
    } finally { if (File.Exists(tmp)) File.Delete(tmp); }
  }
}

internal sealed class Storage {
  const string Magic = "DeskFish-Windows-Alpha1\n";
  internal readonly string Root, Files, Backups, Index, Previous;
  internal string Current = "";
  internal string Issue = "";
  Dictionary<string,string> live = new Dictionary<string,string>();
  static readonly string[] roles = {"BASE","PM","FE","BE","UX","SO","RES","FIN","ED","ADM","RE"};
  /// <summary>
  /// Yields 14 keys: the four fixed ones, plus career- joined to each role after BASE, from
  /// career-PM to career-RE.
  /// </summary>
  internal static readonly string[] Keys = new[]{"profile","collection","journal","templates-BASE"}.Concat(roles.Skip(1).Select(s=>"career-"+s)).ToArray();
  internal Storage(string root){ Root=root; Files=Path.Combine(root,"分区"); Backups=Path.Combine(root,"自动备份"); Index=Path.Combine(root,"current.json"); Previous=Path.Combine(root,"previous.json"); Directory.CreateDirectory(Files); Directory.CreateDirectory(Backups); }
  /// <summary>
  /// Requires exactly these keys, each with a non-empty value, so an extra or missing section is
  /// rejected.
  /// </summary>
  static void Shape(Dictionary<string,string> map){ if(map==null || map.Count!=Keys.Length || Keys.Any(k=>!map.ContainsKey(k)||string.IsNullOrEmpty(map[k]))) throw new InvalidDataException(); }
  static void Check(Dictionary<string,string> map){
    Shape(map);
    // Each section value must parse as a JSON object whose section field equals its key and which
    // has a data field.
    foreach(var k in Keys){ var p=Codec.J.Deserialize<Dictionary<string,object>>(map[k]); if(p==null || !p.ContainsKey("section") || (p["section"] as string)!=k || !p.ContainsKey("data")) throw new InvalidDataException(); }
  }
  string FileOf(string key, string digest){ if(!Keys.Contains(key) || !Regex.IsMatch(digest,"\\A[a-f0-9]{64}\\z")) throw new InvalidDataException(); return Path.Combine(Files,key+"-"+digest+".json"); }
  Dictionary<string,string> Map(string path){ var m=Codec.J.Deserialize<Dictionary<string,string>>(Codec.UTF.GetString(Codec.LimitRead(path))); Shape(m); return m; }
  /// <summary>
  /// Loads the digest map, reads each referenced file and rejects any whose hash differs, then
  /// returns the sections reserialized as one state string.
  /// </summary>
  string ReadIndex(string path){ var m=Map(path); var d=new Dictionary<string,string>(); foreach(var k in Keys){ var b=Codec.LimitRead(FileOf(k,m[k])); if(Codec.Hash(b)!=m[k]) throw new InvalidDataException(); d[k]=Codec.UTF.GetString(b);} Check(d); return Codec.J.Serialize(d); }
  /// <summary>
  /// A missing current index is accepted only as a fresh start; a leftover previous index or
  /// section file throws instead. A failed daily backup does not stop startup but sets Issue.
  /// </summary>
  internal void Start(){ if(!File.Exists(Index)){ if(File.Exists(Previous)||Directory.EnumerateFiles(Files,"*.json").Any())throw new InvalidDataException();return;} Current=ReadIndex(Index); live=Map(Index); try{Daily();}catch{Issue="自动备份未成功，请检查目录空间并手动导出。";} }
  internal string Older(){ return ReadIndex(Previous); }
  internal void Commit(string data, bool rescue=false){
    // Data equal to Current is skipped unless rescue is set, in which case every section is
    // checked and rewritten as needed.
    if(data.Length>48*1000*1000) throw new InvalidDataException(); if(!rescue && data==Current)return;
    var map=Codec.J.Deserialize<Dictionary<string,string>>(data); Check(map); var next=new Dictionary<string,string>();
    // Files are named by content, so an existing file with the right name normally holds the right
    // bytes. A file whose digest differs from live is still checked by length and hash; a mismatch
    // throws, or in rescue mode is overwritten.
    foreach(var k in Keys){ var b=Codec.UTF.GetBytes(map[k]); var h=Codec.Hash(b); var f=FileOf(k,h); next[k]=h; if(!File.Exists(f)) Codec.Write(f,b,false); else if(rescue || !live.ContainsKey(k) || live[k]!=h){ if(new FileInfo(f).Length!=b.Length||Codec.Hash(Codec.LimitRead(f))!=h){ if(!rescue)throw new InvalidDataException(); Codec.Write(f,b,true);} } }
    // Rereading the index on disk detects another writer: if it no longer matches live, the commit
    // stops before either index is written. The old map then becomes the previous index.
    if(!rescue && live.Count>0){
      var actual=Map(Index);
      if(Keys.Any(k=>actual[k]!=live[k])) throw new IOException("state changed");
      Codec.Write(Previous, Codec.UTF.GetBytes(Codec.J.Serialize(live)), true);
    }
    // All section files are written before the index, so the index never names a missing file; the
    // in-memory state changes only after the index write succeeds.
    Codec.Write(Index, Codec.UTF.GetBytes(Codec.J.Serialize(next)), true); var old=live; live=next; Current=data;
    try {
      // Files referenced by the new or the old map are kept; other files matching a key-digest
      // name are deleted. Cleanup errors are ignored because the commit has already landed.
      if(!rescue){ var keep=new HashSet<string>(next.Select(kv=>FileOf(kv.Key,kv.Value))); foreach(var kv in old) keep.Add(FileOf(kv.Key,kv.Value));
        foreach(var p in Directory.EnumerateFiles(Files,"*.json")){ if(!keep.Contains(p)){ var n=Path.GetFileName(p); if(Keys.Any(k=>Regex.IsMatch(n,"^"+k+"-[0-9a-f]{64}\\.json$"))) File.Delete(p); } }
      }
    } catch(IOException) {} catch(UnauthorizedAccessException) {}
  }
  internal static byte[] Archive(string data) {
    var b=Codec.UTF.GetBytes(data);
    // The header is the magic line, the payload hash and a newline, which is Magic.Length+65
    // bytes. The gzip stream leaves o open and is disposed before ToArray, so its footer is
    // included.
    using (var o=new MemoryStream()) { var n=Encoding.ASCII.GetBytes(Magic+Codec.Hash(b)+"\n"); o.Write(n,0,n.Length); using (var g=new GZipStream(o,CompressionMode.Compress,true)) g.Write(b,0,b.Length); return o.ToArray(); }
  }
  internal static string Unpack(byte[] d) {
    // The length must exceed the header, so at least one compressed byte follows it.
    var header=Magic.Length+65; if(d.Length<=header || !Encoding.ASCII.GetString(d,0,Magic.Length).Equals(Magic)) throw new InvalidDataException();
    var h=Encoding.ASCII.GetString(d,Magic.Length,64);
    using (var i=new MemoryStream(d,header,d.Length-header)) using (var z=new GZipStream(i,CompressionMode.Decompress)) using (var o=new MemoryStream()) {
      var buf=new byte[32768]; int r;
      // Stops decompressing past 96,000,000 bytes to bound memory when a small input expands
      // greatly; the hash and section checks then cover the content.
      while((r=z.Read(buf,0,buf.Length))>0){ if(o.Length+r>96L*1000*1000)throw new InvalidDataException(); o.Write(buf,0,r);}
      var b=o.ToArray(); if(Codec.Hash(b)!=h) throw new InvalidDataException(); var s=Codec.UTF.GetString(b); Check(Codec.J.Deserialize<Dictionary<string,string>>(s));return s;
    }
  }
  internal void SaveCopy(string file){ if(Current=="")throw new InvalidOperationException(); Codec.Write(file,Archive(Current),false); }
  /// <summary>
  /// Only .df2auto files are DPAPI-decrypted for the current Windows user; other extensions are
  /// read as plain archives. The result is returned, not committed.
  /// </summary>
  internal string RestoreFile(string path){ var b=Codec.LimitRead(path); if(Path.GetExtension(path).Equals(".df2auto",StringComparison.OrdinalIgnoreCase)) b=System.Security.Cryptography.ProtectedData.Unprotect(b,null,System.Security.Cryptography.DataProtectionScope.CurrentUser); return Unpack(b); }
  internal void Daily() {
    if(Current=="")return;
    // One backup per day: if today's file already exists, it is left as is.
    var t=Path.Combine(Backups,DateTime.Today.ToString("yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture)+".df2auto"); if(File.Exists(t))return;
    Codec.Write(t,System.Security.Cryptography.ProtectedData.Protect(Archive(Current),null,System.Security.Cryptography.DataProtectionScope.CurrentUser),false);
    // yyyyMMdd names sort by date as strings, so skipping five keeps the newest five; with seven
    // files, the two oldest are deleted. Pre-replace backups do not match the pattern and are not
    // pruned here.
    var old=Directory.GetFiles(Backups,"*.df2auto").Where(p=>Regex.IsMatch(Path.GetFileName(p),"^\\d{8}\\.df2auto$")).OrderByDescending(p=>p).Skip(5);
    foreach(var p in old) File.Delete(p);
  }
  /// <summary>
  /// A millisecond timestamp names each pre-replace backup; because overwrite is false, a name
  /// clash throws rather than replacing an earlier backup.
  /// </summary>
  internal void BeforeChange(){ if(Current!=""){ Codec.Write(Path.Combine(Backups,"切换前-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+".df2auto"),System.Security.Cryptography.ProtectedData.Protect(Archive(Current),null,System.Security.Cryptography.DataProtectionScope.CurrentUser),false);} }
  internal static string LegacyRead(string dir){
    var map=new Dictionary<string,string>(); var names=new[]{"工位小钓","随手记","八米水族箱","准点下班"};
    // A missing file is skipped, but one with a .bak or .init sibling throws. Reparse points are
    // refused; the text is stripped of its BOM, capped at 12,000,000 characters and must start
    // with a brace.
    foreach(var n in names){ string p=Path.Combine(dir,n+".json"); if(!File.Exists(p)){ if(File.Exists(p+".bak")||File.Exists(p+".init"))throw new InvalidDataException(); continue; } if((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException(); string t=Codec.UTF.GetString(Codec.LimitRead(p)).TrimStart('\uFEFF'); if(t.Length>12*1000*1000||!t.TrimStart().StartsWith("{"))throw new InvalidDataException(); map.Add(n,t); }
    // At least one of the first two names must have been read.
    if(!map.ContainsKey("工位小钓")&&!map.ContainsKey("随手记"))throw new InvalidDataException();
    return Codec.J.Serialize(map);
  }
}
