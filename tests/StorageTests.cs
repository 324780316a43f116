/*
 * Tests Storage, which commits a state map to a folder and reads it back, keeps an older copy,
 * saves and restores archives, makes daily and pre-change backups, and reads legacy files; it also
 * tests LocalSave, which answers the page with plain strings. Folder gives every test class here,
 * and those in the other test files, a fresh folder and a valid state to commit. A second Storage
 * over the same dir stands for a restart, and it must call Start before Current or Older is read.
 */
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

[assembly: Apartment(System.Threading.ApartmentState.STA)]

public class Folder {
  protected string dir;
  /// <summary>
  /// A new GUID folder name is used each time, so no two tests ever share files.
  /// </summary>
  [SetUp] public void MakeFolder() { dir = Path.Combine(Path.GetTempPath(), "deskfish-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); }
  /// <summary>
  /// A failed delete is ignored, so a file still held open cannot turn a passed test into a
  /// failure.
  /// </summary>
  [TearDown] public void DropFolder() { try { Directory.Delete(dir, true); } catch {} }

  /// <summary>A valid 14-section state whose journal holds the given note.</summary>
  internal static string State(string note) {
    var map = new Dictionary<string, string>();
    // Only the journal section carries the note, so State("一") and State("二") differ in that one
    // section and nowhere else.
    foreach (var k in Storage.Keys) map[k] = Codec.J.Serialize(new { section = k, data = new { note = k == "journal" ? note : "" } });
    return Codec.J.Serialize(map);
  }
}

public class StorageTests : Folder {
  [Test] public void CommitThenStartReadsTheSameState() {
    new Storage(dir).Commit(State("一"));
    var again = new Storage(dir); again.Start();
    Assert.AreEqual(State("一"), again.Current);
  }

  [Test] public void SecondCommitKeepsTheFirstAsOlder() {
    var disk = new Storage(dir); disk.Commit(State("一")); disk.Commit(State("二"));
    var again = new Storage(dir); again.Start();
    Assert.AreEqual(State("二"), again.Current);
    Assert.AreEqual(State("一"), again.Older());
  }

  [Test] public void StartRefusesAChangedSectionAndLeftoversWithoutIndex() {
    var disk = new Storage(dir); disk.Commit(State("一"));
    var file = Directory.GetFiles(disk.Files, "journal-*.json").Single();
    // Changing a section file after the commit must make Start throw. After that, deleting the
    // index while section files remain must also throw.
    File.WriteAllText(file, File.ReadAllText(file).Replace("一", "二"));
    Assert.Throws<InvalidDataException>(() => new Storage(dir).Start());
    File.Delete(disk.Index);
    Assert.Throws<InvalidDataException>(() => new Storage(dir).Start());
  }

  [Test] public void CommitRefusesASectionUnderAnotherKey() {
    var disk = new Storage(dir);
    var map = Codec.J.Deserialize<Dictionary<string, string>>(State("一"));
    // This section names career-PM but is stored under career-RE. Commit must refuse it before
    // writing any index.
    map["career-RE"] = "{\"section\":\"career-PM\",\"data\":{}}";
    Assert.Throws<InvalidDataException>(() => disk.Commit(Codec.J.Serialize(map)));
    Assert.IsFalse(File.Exists(disk.Index));
  }

  [Test] public void SaveCopyRestoresAndADamagedArchiveIsRefused() {
    var disk = new Storage(dir); disk.Commit(State("一"));
    var copy = Path.Combine(dir, "a.df2"); disk.SaveCopy(copy);
    Assert.AreEqual(State("一"), disk.RestoreFile(copy));
    // SaveCopy must not overwrite an existing file.
    Assert.Throws<IOException>(() => disk.SaveCopy(copy));
    // Flipping one byte 12 bytes from the end of the archive must make RestoreFile throw.
    var bytes = File.ReadAllBytes(copy); bytes[bytes.Length - 12] ^= 0x55; File.WriteAllBytes(copy, bytes);
    Assert.That(() => disk.RestoreFile(copy), Throws.InstanceOf<Exception>());
  }

  [Test] public void DailyWritesTodayOnceAndKeepsFive() {
    var disk = new Storage(dir); disk.Commit(State("一"));
    // Six dailies are written for the six days before today. Start adds today's file and keeps
    // five: today and the four newest. So the file from five days ago is expected to be gone.
    for (int i = 1; i <= 6; i++) File.WriteAllText(Path.Combine(disk.Backups, DateTime.Today.AddDays(-i).ToString("yyyyMMdd") + ".df2auto"), "old");
    var today = Path.Combine(disk.Backups, DateTime.Today.ToString("yyyyMMdd") + ".df2auto");
    new Storage(dir).Start();
    Assert.AreEqual(State("一"), disk.RestoreFile(today));
    Assert.AreEqual(5, Directory.GetFiles(disk.Backups, "*.df2auto").Length);
    Assert.IsFalse(File.Exists(Path.Combine(disk.Backups, DateTime.Today.AddDays(-5).ToString("yyyyMMdd") + ".df2auto")));
    // Daily does not rewrite a daily that already exists, so today's file still holds the first
    // state after the second commit.
    disk.Commit(State("二")); disk.Daily();
    Assert.AreEqual(State("一"), disk.RestoreFile(today));
  }

  [Test] public void BeforeChangeBacksUpTheCurrentState() {
    // With nothing committed yet, BeforeChange writes no backup.
    var disk = new Storage(dir); disk.BeforeChange();
    Assert.IsEmpty(Directory.GetFiles(disk.Backups));
    disk.Commit(State("一")); disk.BeforeChange();
    Assert.AreEqual(State("一"), disk.RestoreFile(Directory.GetFiles(disk.Backups, "切换前-*.df2auto").Single()));
  }

  [Test] public void LegacyReadTakesKnownFilesAndRefusesNoneOrABakSibling() {
    // The file begins with a byte order mark, which the expected value shows is removed. The
    // unknown 其他.json is ignored, a .bak file must be refused, and a folder with no known file
    // must be refused.
    File.WriteAllText(Path.Combine(dir, "随手记.json"), "\uFEFF{\"entries\":[]}");
    File.WriteAllText(Path.Combine(dir, "其他.json"), "{}");
    var map = Codec.J.Deserialize<Dictionary<string, string>>(Storage.LegacyRead(dir));
    Assert.AreEqual(new[] { "随手记" }, map.Keys.ToArray());
    Assert.AreEqual("{\"entries\":[]}", map["随手记"]);
    File.WriteAllText(Path.Combine(dir, "工位小钓.json.bak"), "{}");
    Assert.Throws<InvalidDataException>(() => Storage.LegacyRead(dir));
    File.Delete(Path.Combine(dir, "随手记.json")); File.Delete(Path.Combine(dir, "工位小钓.json.bak"));
    Assert.Throws<InvalidDataException>(() => Storage.LegacyRead(dir));
  }
}

public class LocalSaveTests : Folder {
  [Test] public void PackServesOnlyKnownWellFormedKeys() {
    var files = new LocalSave(new Storage(dir));
    StringAssert.Contains("\"fish\"", files.Pack("BASE"));
    StringAssert.Contains("\"axis\"", files.Pack("RES"));
    // Keys are matched exactly, so lower case base gives an empty answer, just as an unknown key
    // does.
    Assert.AreEqual("", files.Pack("base"));
    Assert.AreEqual("", files.Pack("ZZZ"));
  }

  [Test] public void SaveAnswersOkOrFail() {
    var disk = new Storage(dir); var files = new LocalSave(disk);
    Assert.AreEqual("ok", files.Save(State("一")));
    // A map without the sections is answered with fail, and the state committed before stays
    // readable.
    Assert.AreEqual("fail", files.Save("{}"));
    Assert.AreEqual(State("一"), files.Read());
  }

  [Test] public void ReplaceAllBacksUpBeforeReplacing() {
    var disk = new Storage(dir); var files = new LocalSave(disk);
    files.Save(State("一"));
    Assert.AreEqual("ok", files.ReplaceAll(State("二")));
    Assert.AreEqual(State("二"), files.Read());
    // ReplaceAll must first save the state it replaces as a single 切换前- backup.
    Assert.AreEqual(State("一"), disk.RestoreFile(Directory.GetFiles(disk.Backups, "切换前-*").Single()));
  }
}
