/*
 * Drives the desktop window, the tank and the quick card directly, without a page, and checks what
 * they keep and what they send. Desktop is reached through reflection: Field reads a private
 * instance field and Handle calls the private HandleMessage with one message string. The tank and
 * card tests use Json, which runs a payload through Codec.J both ways, so the test sees the same
 * dictionaries, ArrayLists and ints that a page message would give.
 */
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

public class DesktopTests : Folder {
  /// <summary>
  /// Only instance fields that are not public are found; a wrong name gives a null FieldInfo and
  /// the test throws.
  /// </summary>
  static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
  static void Handle(Desktop d, string message) { typeof(Desktop).GetMethod("HandleMessage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d, new object[] { message }); }

  [Test] public void ReportClipboardUsesWindowsLineEndings() {
    // A lone \r and a lone \n each become \r\n, and an existing \r\n stays a single line break.
    Assert.AreEqual("a\r\nb\r\nc\r\n", Desktop.ReportClipboard("a\rb\nc\r\n").GetText(TextDataFormat.UnicodeText));
  }

  [Test] public void DockOpenOpensTheTankAndDockCloseClosesIt() {
    using (var desktop = new Desktop(dir, new Storage(System.IO.Path.Combine(dir, "数据")))) {
      // The first dockOpen lists nine ids and owns none of them. The test expects no tank to be
      // created from it.
      Handle(desktop, "dockOpen:{\"ids\":[\"A\",\"B\",\"C\",\"D\",\"E\",\"F\",\"G\",\"H\",\"I\"],\"owned\":[]}");
      Assert.IsNull(Field<DesktopTank>(desktop, "desktopTank"));
      Handle(desktop, "dockOpen:{\"ids\":[\"GEN-1\"],\"owned\":[\"GEN-1\"],\"theme\":1,\"role\":\"PM\"}");
      var tank = Field<DesktopTank>(desktop, "desktopTank");
      Assert.IsTrue(tank.Visible);
      Assert.AreEqual(1, tank.Count);
      // dockClose must dispose the tank and clear the field, so a later dockOpen will build a new
      // one.
      Handle(desktop, "dockClose");
      Assert.IsTrue(tank.IsDisposed);
      Assert.IsNull(Field<DesktopTank>(desktop, "desktopTank"));
    }
  }
}

public class TankTests : Folder {
  /// <summary>
  /// Both GEN-1 and GEN-2 are owned, so a scene may hold either of them, but no other id.
  /// </summary>
  static TankScene Scene(params string[] ids) { return new TankScene { ids = ids, owned = new[] { "GEN-1", "GEN-2" }, role = "PM", theme = 0, projects = new string[0] }; }
  static Dictionary<string, object> Json(object payload) { return Codec.J.Deserialize<Dictionary<string, object>>(Codec.J.Serialize(payload)); }

  [Test] public void SetSceneRefusesUnknownFishAndTheme3() {
    using (var tank = new DesktopTank(dir, new Rectangle(0, 0, 800, 600), 1f, delegate {}, delegate {})) {
      tank.SetScene(Scene("GEN-1"));
      // An unknown fish and theme 3 must each throw and leave the tank unchanged, which Count 1
      // and Theme 0 then check.
      Assert.Throws<System.IO.InvalidDataException>(() => tank.SetScene(Scene("NOPE-9")));
      var scene = Scene("GEN-2"); scene.theme = 3;
      Assert.Throws<System.IO.InvalidDataException>(() => tank.SetScene(scene));
      Assert.AreEqual(1, tank.Count);
      Assert.AreEqual(0, tank.Theme);
    }
  }

  [Test] public void ManagerSaveCommitsTankAndOnlyTheMatchingReplyCloses() {
    using (var tank = new DesktopTank(dir, new Rectangle(0, 0, 800, 600), 1f, delegate {}, delegate {}))
    using (var bitmap = new Bitmap(436, 246)) using (var g = Graphics.FromImage(bitmap)) {
      var sent = new List<Dictionary<string, object>>();
      tank.Commit = p => sent.Add(Json(p));
      tank.SetScene(Scene("GEN-1"));
      tank.Command(0);
      // The manager opened by Command(0) is painted on a 436 by 246 bitmap before the clicks at 51
      // and 11. Together they must send a first commit with ids GEN-1 and GEN-2 and was GEN-1.
      tank.PaintScene(g, true);
      tank.ManagerClick(51);
      tank.ManagerClick(11);
      var c = sent[0];
      Assert.AreEqual("tank", c["op"]);
      CollectionAssert.AreEqual(new[] { "GEN-1", "GEN-2" }, (System.Collections.ArrayList)c["ids"]);
      CollectionAssert.AreEqual(new[] { "GEN-1" }, (System.Collections.ArrayList)c["was"]);
      Assert.AreEqual("PM", c["role"]);
      // A reply under another key is ignored. A failed reply under the right key keeps the manager
      // open. Only an ok reply to the retried commit's new key closes it.
      tank.Reply(new DockReply { key = "old", ok = true });
      Assert.IsTrue(tank.Managing);
      tank.Reply(new DockReply { key = (string)c["key"], ok = false, error = "鱼缸或职业已变化" });
      Assert.IsTrue(tank.Managing);
      tank.ManagerClick(11);
      tank.Reply(new DockReply { key = (string)sent[1]["key"], ok = true });
      Assert.IsFalse(tank.Managing);
    }
  }

  [Test] public void QuickCardRefusesAnEmptyNoteAndSendsTheBodies() {
    using (var card = new QuickCard(1f, false)) {
      var sent = new List<KeyValuePair<string, Dictionary<string, object>>>();
      card.Submit = (op, body) => sent.Add(new KeyValuePair<string, Dictionary<string, object>>(op, Json(body)));
      card.Show();
      // With an empty memo, nothing is sent.
      card.Request("note");
      Assert.IsEmpty(sent);
      card.memo.Text = " 写周报 "; card.project.Text = "甲"; card.kind.SelectedIndex = 1; card.done.Checked = true;
      card.Request("note");
      // The second request, made while the first is unanswered, sends nothing, so there is still
      // only one body. The text is trimmed, and without timing the method is 0.
      card.Request("note");
      Assert.AreEqual(1, sent.Count);
      var note = sent[0].Value;
      Assert.AreEqual("写周报", note["text"]); Assert.AreEqual("甲", note["project"]); Assert.AreEqual(1, note["kind"]);
      Assert.AreEqual(true, note["mark"]); Assert.AreEqual(0, note["method"]);
      card.Receive(new DockReply { ok = true });
      Assert.AreEqual("", card.memo.Text);
      card.memo.Text = "调研"; card.timing.Checked = true; card.done.Checked = true;
      card.Request("start");
      // With timing checked, start sends method 1 and mark false, even though done is checked.
      Assert.AreEqual("start", sent[1].Key); Assert.AreEqual(1, sent[1].Value["method"]); Assert.AreEqual(false, sent[1].Value["mark"]);
      card.Receive(new DockReply { ok = true });
      card.UpdateContext(new TankScene { since = 1234, projects = new[] { "甲" } });
      card.Request("stop");
      // After UpdateContext, stop sends the since from the scene, 1234, together with the memo's
      // text, which is empty after the previous ok reply.
      Assert.AreEqual("stop", sent[2].Key); Assert.AreEqual(1234, sent[2].Value["since"]); Assert.AreEqual("", sent[2].Value["text"]);
    }
  }
}
