/*
 * Runs the page's rules script in Jint and checks it only through what it leaves behind: the
 * messages it posts through send, the texts and views it hands to ui, and the state that Storage
 * commits to disk. Folder's SetUp runs before Load, so dir already exists when the Storage and the
 * engine are built, and each test starts from an empty folder and a fresh engine. Most tests call
 * start first and then drive the script with noteOp or with Host. Host delivers a message from the
 * desktop side by calling the script's receive with a kind and a value.
 */
using Jint;
using NUnit.Framework;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Runs the rules script of app.html (its first script, which touches no document) in Jint, with
/// the real LocalSave as files and a view that only records what it was told.
/// </summary>
public class PageTests : Folder {
  Engine page;
  Storage disk;
  List<string> posted;

  [SetUp] public void Load() {
    string html;
    // The page is read from the manifest resource app.html in the assembly that defines Desktop,
    // so the tests check the same HTML that the program embeds.
    using (var s = typeof(Desktop).Assembly.GetManifestResourceStream("app.html")) using (var r = new StreamReader(s, Encoding.UTF8)) html = r.ReadToEnd();
    disk = new Storage(dir); posted = new List<string>();
    page = new Engine();
    page.SetValue("files", new LocalSave(disk));
    page.SetValue("send", new System.Action<string>(posted.Add));
    // These globals must exist before the script runs: chrome.webview.postMessage goes straight to
    // posted, addEventListener keeps only the last listener, and hostObjects.sync.files is the
    // real LocalSave, so the script's synchronous save calls write to disk.
    page.Execute("var said = [], shown = [], listener;" +
      "var chrome = { webview: { postMessage: send, addEventListener: function (k, f) { listener = f; }, hostObjects: { sync: { files: files } } } };" +
      "var ui = { say: function (t) { said.push(t); }, render: function () {}, fill: function () {}, show: function (v) { shown.push(v); }, feed: function () {}, confirm: function () { return true; } };");
    // The lazy match with Singleline takes only the text between the first script tags, even
    // across newlines, so any later script in the page is never run.
    page.Execute(Regex.Match(html, "<script>(.*?)</script>", RegexOptions.Singleline).Groups[1].Value);
  }
  /// <summary>
  /// The result is turned into text, so numbers and booleans from the script are compared as
  /// strings.
  /// </summary>
  string Eval(string script) { return page.Evaluate(script).ToString(); }
  void Host(string kind, string value) { page.Invoke("receive", kind, value); }

  [Test] public void FirstStartSavesEverySectionAndAnnouncesItself() {
    page.Invoke("start");
    // On an empty folder, start must commit every key of Storage.Keys; disk.Current is the
    // committed map from section key to section JSON.
    CollectionAssert.AreEquivalent(Storage.Keys, Codec.J.Deserialize<Dictionary<string, string>>(disk.Current).Keys);
    Assert.AreEqual(new[] { "ready", "size:full:yes" }, posted.Take(2).ToArray());
    StringAssert.StartsWith("dockSync:{\"ids\":[],\"theme\":0,\"owned\":[],\"role\":\"PM\"", posted[2]);
  }

  [Test] public void ADamagedStatePostsError() {
    var map = Codec.J.Deserialize<Dictionary<string, string>>(State("一"));
    // The profile section is replaced by one whose role is XX. The test expects this single error
    // and nothing else, not even ready.
    map["profile"] = "{\"section\":\"profile\",\"data\":{\"role\":\"XX\"}}";
    disk.Commit(Codec.J.Serialize(map));
    page.Invoke("start");
    Assert.AreEqual(new[] { "error:存档职业无效" }, posted.ToArray());
  }

  [Test] public void EachNoteCatchesTheNextFishBaseFirstThenTheRole() {
    page.Invoke("start");
    int basics = int.Parse(Eval("packs.BASE.fish.length"));
    // The loop runs basics + 1 times. With three base fish, notes 0 to 2 catch those three in
    // order, and note 3 catches the first PM fish.
    for (int i = 0; i <= basics; i++) page.Execute("noteOp('note', { text: '记 ' + " + i + ", project: '甲', kind: 0 })");
    Assert.AreEqual(Eval("packs.BASE.fish.map(function (f) { return f[0]; }).concat([packs.PM.fish[0][0]]).join()"), Eval("S.collection.data.owned.join()"));
    Assert.AreEqual("已记录，钓到了「" + Eval("packs.PM.fish[0][1]") + "」！", Eval("said[said.length - 1]"));
    Assert.AreEqual("甲", Eval("S['career-PM'].data.projects.join()"));
    Assert.AreEqual("先写下要记录的事。", page.Evaluate("(function () { try { noteOp('note', { text: ' ' }); } catch (e) { return e.message; } })()").ToString());
  }

  [Test] public void ReportListsTodaysWorkOnlyUnderItsHeadings() {
    page.Invoke("start");
    // Month index 11 makes now 18:00 on a day in December. The entries are one hour, half an hour,
    // one minute and one day old. 1500000 ms is 25 minutes, and the entry from the day before must
    // be missing from both the report and the stats.
    page.Execute("var now = new Date(2026, 11, 24, 18, 0).getTime(), j = S.journal.data.entries;" +
      "j.push({ t: now - 3600000, text: '周报', project: '甲', kind: 0, mark: true, dur: 0 });" +
      "j.push({ t: now - 1800000, text: '评审', project: '', kind: 1, mark: false, dur: 1500000 });" +
      "j.push({ t: now - 60000, text: '喝茶', project: '', kind: 3, mark: false, dur: 0 });" +
      "j.push({ t: now - 86400000, text: '昨天', project: '', kind: 0, mark: false, dur: 0 });");
    // The expected report lists only the marked work note as done and the meeting as ongoing. The
    // tea entry of kind 3 is left out of the report but is counted as 休息 in the stats.
    Assert.AreEqual("工作日报 · 2026-12-24\n\n【已完成】\n1. [工作] 甲：周报\n\n【进行中】\n1. [会议] 评审（25 分钟）", Eval("report(S, now)"));
    Assert.AreEqual("今日个人统计：工作 1 · 会议 1 · 调研 0 · 休息 1 · 摸鱼 0 · 私人 0 · 计时 25 分钟", Eval("stats(S, now)"));
  }

  [Test] public void DockChangeChecksTheTankAgainstWhatItSaw() {
    page.Invoke("start");
    page.Execute("noteOp('note', { text: '一', kind: 0 }); noteOp('note', { text: '二', kind: 0 })");
    string owned = Eval("JSON.stringify(S.collection.data.owned)");
    posted.Clear();
    // k1 names GEN-1 in was while the page's tank is still empty, so it is refused as changed. k2
    // asks for a fish that was never caught. Only k3 matches both, so it alone succeeds.
    Host("dockChange", "{\"op\":\"tank\",\"key\":\"k1\",\"ids\":" + owned + ",\"theme\":2,\"was\":[\"GEN-1\"],\"water\":0,\"role\":\"PM\"}");
    Host("dockChange", "{\"op\":\"tank\",\"key\":\"k2\",\"ids\":[\"H-1\"],\"theme\":2,\"was\":[],\"water\":0,\"role\":\"PM\"}");
    Host("dockChange", "{\"op\":\"tank\",\"key\":\"k3\",\"ids\":" + owned + ",\"theme\":2,\"was\":[],\"water\":0,\"role\":\"PM\"}");
    StringAssert.StartsWith("dockReply:{\"key\":\"k1\",\"ok\":false,\"error\":\"鱼缸或职业已变化", posted[0]);
    StringAssert.StartsWith("dockReply:{\"key\":\"k2\",\"ok\":false,\"error\":\"只能放入已收集的鱼", posted[1]);
    // The scene goes before the reply: the tank's SetScene clears its message when residents change.
    StringAssert.StartsWith("dockSync:{\"ids\":" + owned + ",\"theme\":2,", posted[2]);
    Assert.AreEqual("dockReply:{\"key\":\"k3\",\"ok\":true,\"error\":\"\"}", posted[3]);
    // In the committed state each section is a JSON string nested inside JSON, so its quotes are
    // escaped. Unescaping them lets the residents array be matched as plain text.
    StringAssert.Contains("\"residents\":" + owned, disk.Current.Replace("\\\"", "\""));
  }

  [Test] public void TimerStartsOnceAndStopsOnlyItsOwnRun() {
    page.Invoke("start");
    posted.Clear();
    // The expected answers are: stop with no run is refused, the first start is accepted, a second
    // start while running is refused, stop with a wrong since is refused, and stop with the run's
    // own since is accepted.
    Host("dockChange", "{\"op\":\"stop\",\"key\":\"s0\",\"body\":{\"since\":0}}");
    Host("dockChange", "{\"op\":\"start\",\"key\":\"s1\",\"body\":{\"text\":\"写代码\",\"project\":\"乙\",\"kind\":0,\"method\":1,\"since\":0}}");
    Host("dockChange", "{\"op\":\"start\",\"key\":\"s2\",\"body\":{\"text\":\"再来\",\"kind\":0,\"method\":1,\"since\":0}}");
    Host("dockChange", "{\"op\":\"stop\",\"key\":\"s3\",\"body\":{\"since\":5}}");
    string since = Eval("S.journal.data.timer.since");
    Host("dockChange", "{\"op\":\"stop\",\"key\":\"s4\",\"body\":{\"since\":" + since + "}}");
    var replies = posted.Where(m => m.StartsWith("dockReply:")).Select(m => m.Contains("\"ok\":true")).ToArray();
    Assert.AreEqual(new[] { false, true, false, false, true }, replies);
    // After the stop, the first entry holds the started run's text and project, and the timer is
    // null.
    Assert.AreEqual("写代码|乙|null", Eval("S.journal.data.entries[0].text + '|' + S.journal.data.entries[0].project + '|' + S.journal.data.timer"));
    StringAssert.Contains("\"since\":" + since, posted.First(m => m.StartsWith("dockSync:") && m.Contains("\"since\":" + since)));
  }

  [Test] public void FullOpensTheNoteViewAndFlushAnswers() {
    page.Invoke("start");
    posted.Clear();
    Host("dockChange", "{\"op\":\"full\",\"key\":\"f\",\"body\":{\"text\":\"草稿\"}}");
    Host("flush", "");
    Assert.AreEqual("note", Eval("shown.join()"));
    Assert.AreEqual("dockFullNote", posted[0]);
    StringAssert.StartsWith("dockSync:", posted[1]);
    Assert.AreEqual("dockReply:{\"key\":\"f\",\"ok\":true,\"error\":\"\"}", posted[2]);
    // The full op is expected to show the note view, post dockFullNote, then a dockSync and then
    // its reply; flush is expected to answer flushed:ok last.
    Assert.AreEqual("flushed:ok", posted.Last());
  }

  [Test] public void LegacyImportTakesNotesAndKnownFishOnce() {
    page.Invoke("start");
    string old = Codec.J.Serialize(new Dictionary<string, string> {
      { "随手记", "{\"entries\":[{\"text\":\"旧事\",\"project\":\"丙\",\"kind\":1,\"time\":1700000000000,\"done\":true,\"minutes\":30},{\"text\":\"\",\"time\":1}]}" },
      { "工位小钓", "{\"owned\":[\"GEN-2\",\"NOPE\"]}" }, { "八米水族箱", "{}" } });
    // The same legacy data is given twice. The first import takes the one note with text and
    // GEN-2, and skips the blank note and the unknown NOPE. The second import takes nothing. The
    // note's 30 minutes become a dur of 1800000 ms, and done becomes mark.
    Host("legacy", old);
    Host("legacy", old);
    Assert.AreEqual("旧版导入完成：随手记 1 条，鱼 1 条，其余内容已跳过。|旧版导入完成：随手记 0 条，鱼 0 条，其余内容已跳过。", Eval("said.join('|')"));
    Assert.AreEqual("丙|1|true|1800000|GEN-2", Eval("var e = S.journal.data.entries[0]; [e.project, e.kind, e.mark, e.dur, S.collection.data.owned].join('|')"));
  }
}
