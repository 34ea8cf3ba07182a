/*
 * Exercises the real rename pipeline on files in a private temporary directory. Disk.Plan turns
 * edited Items into Change moves, and Disk.Run applies them and returns the path of a JSON history
 * record. GetRecord, ReversePlan, Recover and Inspect then read that record back, or read the
 * pending record that stays behind after an interrupted batch. Each test points the static
 * Disk.Home under its own directory, and Dispose removes it with everything else. That shared
 * static is why these tests run in the non-parallel "disk" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using RenameStudio;
using Xunit;
using Record = RenameStudio.Record;

// Disk.Home is shared by every test, so this collection runs alone, after the parallel ones.
[CollectionDefinition("disk", DisableParallelization = true)]
public class DiskCollection { }

/// <summary>
/// Joins the serial collection so no other test reassigns Disk.Home while one of these is running.
/// </summary>
[Collection("disk")]
public class DiskTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own directory with a fresh
    /// random suffix.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "rs-disk-" + Guid.NewGuid().ToString("N"));

    public DiskTests()
    {
        Directory.CreateDirectory(dir);
        // Assigned before any Disk call, so this test's home lives inside dir and is deleted by
        // Dispose.
        Disk.Home = Path.Combine(dir, "home");
    }

    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// By default a file holds its own name as content, so reading a name later shows which
    /// original ended up there. For example, after a.txt is renamed to b.txt, Text("b.txt") returns
    /// "a.txt".
    /// </summary>
    string Put(string name, string text = null)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text ?? name);
        return path;
    }

    /// <summary>
    /// Item.Make imports the file as the program would, which captures its current state; the
    /// caller only supplies the requested new name.
    /// </summary>
    Item Row(string name, string next)
    {
        Item item = Item.Make(Path.Combine(dir, name));
        item.Next = next;
        return item;
    }

    string Text(string name) { return File.ReadAllText(Path.Combine(dir, name)); }

    // The stand-in keeps the hidden attribute in this extended attribute.
    [DllImport("libc", SetLastError = true)] static extern int setxattr(string path, string name, byte[] value, UIntPtr size, int flags);
    /// <summary>
    /// Asserting a zero return makes a test fail at once if the filesystem rejects user attributes,
    /// rather than later with a misleading hidden-flag result.
    /// </summary>
    static void Hide(string path) { Assert.Equal(0, setxattr(path, "user.hidden", new byte[] { (byte)'1' }, (UIntPtr)1, 0)); }

    [Fact]
    public void ChainAndSwapRenameForRealAndLeaveAHistoryRecord()
    {
        foreach (var n in new[] { "a.txt", "b.txt", "x.txt", "y.txt" }) Put(n);
        // Combines a chain, a→b→c, which needs b→c to go before a→b, with a two-file cycle x↔y
        // that can only finish through temporary names.
        var data = new List<Item> { Row("a.txt", "b.txt"), Row("b.txt", "c.txt"), Row("x.txt", "y.txt"), Row("y.txt", "x.txt") };
        var steps = new List<int>();
        string log = Disk.Run(Disk.Plan(data), null, steps.Add);
        // Six steps for four items: one each for the two chain moves, and four for the swap, since
        // each cycle member goes to a temporary and then on to its target.
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, steps);
        Assert.False(File.Exists(Path.Combine(dir, "a.txt")));
        Assert.Equal("a.txt", Text("b.txt"));
        Assert.Equal("b.txt", Text("c.txt"));
        Assert.Equal("y.txt", Text("x.txt"));
        Assert.Equal("x.txt", Text("y.txt"));
        // No rs_tmp_ temporaries may remain after a successful run.
        Assert.Empty(Directory.GetFiles(dir, "rs_tmp_*"));
        Assert.False(File.Exists(Disk.Pending));
        // Exactly one history file exists, and Run returned its path.
        Assert.Equal(new[] { log }, Directory.GetFiles(Disk.LogDir, "*.json"));
        Record record = Disk.GetRecord(log);
        Assert.Equal(4, record.Moves.Count);
        // UndoOf stays null because Run was given null as its second argument.
        Assert.Null(record.UndoOf);
    }

    [Fact]
    public void UndoOfARecordRestoresTheNamesAndPointsBackAtIt()
    {
        Put("a.txt"); Put("b.txt");
        string log = Disk.Run(Disk.Plan(new List<Item> { Row("a.txt", "b.txt"), Row("b.txt", "c.txt") }));
        // The undo run receives the original record's file name, not its full path, and that name
        // is what the new record stores in UndoOf.
        string undo = Disk.Run(Disk.ReversePlan(Disk.GetRecord(log)), Path.GetFileName(log));
        Assert.Equal("a.txt", Text("a.txt"));
        Assert.Equal("b.txt", Text("b.txt"));
        Assert.False(File.Exists(Path.Combine(dir, "c.txt")));
        Assert.Equal(Path.GetFileName(log), Disk.GetRecord(undo).UndoOf);
    }

    [Fact]
    public void RecoverPutsAnInterruptedBatchBack()
    {
        foreach (var n in new[] { "a.txt", "b.txt", "x.txt", "y.txt" }) Put(n);
        List<Change> moves = Disk.Plan(new List<Item> { Row("a.txt", "b.txt"), Row("b.txt", "c.txt"), Row("x.txt", "y.txt"), Row("y.txt", "x.txt") });
        // The test picks the temporaries itself, using the rs_tmp_ pattern, so that it can move
        // the files there by hand.
        moves[2].Temp = Path.Combine(dir, "rs_tmp_" + Guid.NewGuid().ToString("N").Substring(0, 16) + ".txt");
        moves[3].Temp = Path.Combine(dir, "rs_tmp_" + Guid.NewGuid().ToString("N").Substring(0, 16) + ".txt");
        // x was imported hidden but lost the flag while under its temporary name.
        moves[2].OriginalHidden = true;
        // The pending record is written before any file moves, which reproduces the state a crash
        // leaves behind.
        Disk.Save(Disk.Pending, new Record { Moves = moves });
        // The crash came after b→c and after both cycle members reached their temporaries.
        File.Move(moves[1].From, moves[1].To);
        File.Move(moves[2].From, moves[2].Temp);
        File.Move(moves[3].From, moves[3].Temp);
        // Recover must reverse b→c, bring x and y back from their temporaries, and leave a.txt,
        // which never moved, alone.
        Disk.Recover();
        foreach (var n in new[] { "a.txt", "b.txt", "x.txt", "y.txt" }) Assert.Equal(n, Text(n));
        // Exactly four files means no temporary was left behind.
        Assert.Equal(4, Directory.GetFiles(dir).Length);
        Assert.False(File.Exists(Disk.Pending));
        // The file had lost its hidden flag, so this passes only if Recover reapplies it from
        // OriginalHidden.
        Assert.True(Item.Make(Path.Combine(dir, "x.txt")).Hidden);
    }

    [Fact]
    public void RecoverStopsWhenAnItemCannotBeFound()
    {
        Put("x.txt"); Put("y.txt");
        List<Change> moves = Disk.Plan(new List<Item> { Row("x.txt", "y.txt"), Row("y.txt", "x.txt") });
        moves[0].Temp = Path.Combine(dir, "rs_tmp_" + Guid.NewGuid().ToString("N").Substring(0, 16) + ".txt");
        moves[1].Temp = Path.Combine(dir, "rs_tmp_" + Guid.NewGuid().ToString("N").Substring(0, 16) + ".txt");
        Disk.Save(Disk.Pending, new Record { Moves = moves });
        File.Move(moves[0].From, moves[0].Temp);
        // Changing y's content after it was planned means Recover can no longer match the file to
        // its record.
        File.AppendAllText(moves[1].From, " edited");
        // Recover throws instead of guessing. It leaves x in its temporary and keeps the pending
        // record so that recovery can be tried again.
        var error = Assert.Throws<IOException>(() => Disk.Recover());
        Assert.Contains("无法唯一验证文件", error.Message);
        Assert.True(File.Exists(moves[0].Temp));
        Assert.True(File.Exists(Disk.Pending));
    }

    [Fact]
    public void InspectCountsWhatIsStillWhereTheRecordSays()
    {
        Put("a.txt"); Put("c.txt");
        Record record = Disk.GetRecord(Disk.Run(Disk.Plan(new List<Item> { Row("a.txt", "b.txt"), Row("c.txt", "d.txt") })));
        // Both destinations still hold the renamed files, so both entries match.
        Assert.Contains("匹配 2 / 2 项", Disk.Inspect(record));
        File.Delete(Path.Combine(dir, "d.txt"));
        string report = Disk.Inspect(record);
        Assert.Contains("匹配 1 / 2 项", report);
        // The report names the missing destination path, followed by the separator.
        Assert.Contains(Path.Combine(dir, "d.txt") + " · ", report);
        // Inspect only reads; the surviving renamed file is still in place.
        Assert.True(File.Exists(Path.Combine(dir, "b.txt")));
    }

    [Fact]
    public void AHiddenFileStaysHiddenThroughARename()
    {
        Hide(Put("h.txt"));
        Item item = Row("h.txt", "g.txt");
        Assert.True(item.Hidden);
        // Run records the source's hidden state in OriginalHidden and carries the flag over to the
        // new name.
        Record record = Disk.GetRecord(Disk.Run(Disk.Plan(new List<Item> { item })));
        Assert.True(record.Moves[0].OriginalHidden);
        Assert.True(Item.Make(Path.Combine(dir, "g.txt")).Hidden);
        Assert.Contains("当前隐藏 1 项", Disk.Inspect(record));
    }

    [Fact]
    public void AFailureMidwayMovesTheCompletedItemsBack()
    {
        Put("a.txt"); Put("b.txt");
        // Another program takes b2.txt after a.txt has moved, so b.txt cannot follow.
        var error = Assert.Throws<IOException>(() => Disk.Run(Disk.Plan(new List<Item> { Row("a.txt", "a2.txt"), Row("b.txt", "b2.txt") }), null, n => Put("b2.txt", "other")));
        Assert.Contains("批次已停止", error.Message);
        Assert.Contains("目标已存在", error.Message);
        Assert.Equal("a.txt", Text("a.txt"));
        Assert.Equal("b.txt", Text("b.txt"));
        Assert.False(File.Exists(Path.Combine(dir, "a2.txt")));
        // After the rollback no pending record and no history file remain, so the failed batch
        // leaves no trace.
        Assert.False(File.Exists(Disk.Pending));
        Assert.Empty(Directory.GetFiles(Disk.LogDir));
    }

    [Theory]
    [InlineData("target", "目标重名或已存在")]
    [InlineData("same", "目标重名或已存在")]
    [InlineData("name", "不安全的路径")]
    [InlineData("changed", "的内容或身份已变化")]
    [InlineData("hidden", "隐藏属性已变化")]
    [InlineData("pending", "检测到未完成的操作")]
    [InlineData("parent", "请将父目录与内容分开改名")]
    [InlineData("protected", "不能重命名正在运行的软件或操作记录")]
    public void AnUnsafeBatchIsRefusedBeforeAnythingMoves(string kind, string message)
    {
        // Each case breaks a single precondition of an otherwise valid two-row batch.
        // Assert.ThrowsAny covers a refusal from Plan and one from Run alike.
        Put("a.txt"); Put("b.txt");
        var data = new List<Item> { Row("a.txt", "c.txt"), Row("b.txt", "d.txt") };
        switch (kind)
        {
            // A file already sits at a planned target.
            case "target": Put("d.txt"); break;
            // Two rows ask for the same target.
            case "same": data[1].Next = "c.txt"; break;
            // The trailing dot makes the name unsafe.
            case "name": data[1].Next = "d.txt."; break;
            // The content changes after the Item captured it, so the file no longer matches its
            // import.
            case "changed": File.AppendAllText(data[1].PathName, " edited"); break;
            // The hidden flag changes after import.
            case "hidden": Hide(data[1].PathName); break;
            // A leftover pending record blocks any new batch.
            case "pending": Disk.Save(Disk.Pending, new Record()); break;
            case "parent":
                Directory.CreateDirectory(Path.Combine(dir, "f"));
                Put(Path.Combine("f", "x.txt"));
                // Renaming a folder and a file inside it in the same batch is refused.
                data.Add(Row("f", "g"));
                data.Add(Row(Path.Combine("f", "x.txt"), "y.txt"));
                break;
            case "protected":
                Directory.CreateDirectory(Disk.LogDir);
                File.WriteAllText(Path.Combine(Disk.Home, "apply.lock"), "");
                // Adds the program's own home folder, which holds the history directory and a lock
                // file, as a row to rename.
                data.Add(Item.Make(Disk.Home));
                data[2].Next = "home2";
                break;
        }
        var error = Assert.ThrowsAny<Exception>(() => Disk.Run(Disk.Plan(data)));
        Assert.Contains(message, error.Message);
        Assert.Equal("a.txt", Text("a.txt"));
        // The "changed" case appended to b.txt, so the suffix is stripped before comparing.
        Assert.Equal("b.txt", Text("b.txt").Replace(" edited", ""));
        Assert.False(File.Exists(Path.Combine(dir, "c.txt")));
        // The only pending record that may exist is the one the "pending" case wrote itself; the
        // refused run must create none.
        Assert.Equal(kind == "pending", File.Exists(Disk.Pending));
        Assert.Empty(Directory.GetFiles(Disk.LogDir));
    }

    [Theory]
    [InlineData("{ \"Moves\": [ { \"From\": \"/t/a\", \"To\": \"/t/b\" } ] }", "操作记录不完整")]
    [InlineData("{ \"Moves\": [] }", "操作记录不完整")]
    [InlineData("{ \"Moves\": [", "无法读取操作记录")]
    public void AnIncompleteRecordIsNotUndone(string json, string message)
    {
        // The three inputs cover a move without its other required fields, an empty move list and
        // truncated JSON. GetRecord rejects the first two with one message and the parse failure
        // with another.
        string log = Put("log.json", json);
        var error = Assert.Throws<IOException>(() => Disk.GetRecord(log));
        Assert.StartsWith(message, error.Message);
    }

    [Fact]
    public void MetadataRefusesDemoAndFolderItems()
    {
        Directory.CreateDirectory(Path.Combine(dir, "f"));
        // Metadata.Get throws exactly Exception, with the same message, both for a demo item made
        // with the second argument true and for a folder.
        foreach (Item item in new[] { Item.Make(Path.Combine(dir, "demo.mp3"), true), Item.Make(Path.Combine(dir, "f")) })
            Assert.Equal("该项目没有对应属性", Assert.Throws<Exception>(() => Metadata.Get(item, 7, "")).Message);
    }
}
