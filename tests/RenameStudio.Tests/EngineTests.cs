/*
 * Tests the pure naming logic of Engine. Preview runs the enabled rules over each Item and fills
 * Next, Error, Changed and Link, then checks rows for clashes with one another and with the disk.
 * Invalid, Compare and MarkFolders are also called directly. Rows are real files made under a
 * per-test root with a fixed modification time and known sizes, which keeps date, size and field
 * output predictable. Most theories read Error when it is non-empty and Next otherwise, so one
 * expected string covers both success and refusal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RenameStudio;
using Xunit;

/// <summary>
/// Serial like DiskTests, because the constructor also assigns the static Disk.Home.
/// </summary>
[Collection("disk")]
public class EngineTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "rs-engine-" + Guid.NewGuid().ToString("N"));

    public EngineTests() { Directory.CreateDirectory(root); Disk.Home = Path.Combine(root, "home"); }

    public void Dispose() { Directory.Delete(root, true); }

    // Writes a file under root, modified on 2024-03-<day> 06:07:08, and imports it as the program does.
    Item Add(string name, string text = "", int day = 5)
    {
        var path = Path.Combine(root, name);
        // Creates parent folders so that names such as "s1/s1e3.mkv" work.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        // A fixed modification time keeps date fields and date sorting stable between runs.
        File.SetLastWriteTime(path, new DateTime(2024, 3, day, 6, 7, 8));
        return Item.Make(path);
    }

    [Fact]
    public void PreviewGivesEachRowItsNewName()
    {
        var rows = new List<Item> { Add("IMG_2024_旅行.jpg"), Add("note.txt"), Add("IMG_bad.jpg") };
        // A row with a ReadError keeps its name, and the read error is copied into Error.
        rows[2].ReadError = "无法读取";
        var rules = new List<Rule> { new Rule { A = "IMG_", B = "旅拍_" }, new Rule { A = "旅拍", B = "x", Disabled = true } };
        Engine.Preview(rows, rules, false, CancellationToken.None);
        // The disabled second rule is skipped; otherwise 旅拍_ would be rewritten again.
        Assert.Equal(new[] { "旅拍_2024_旅行.jpg", "note.txt", "IMG_bad.jpg" }, rows.Select(x => x.Next));
        Assert.Equal(new[] { "", "", "无法读取" }, rows.Select(x => x.Error));
        Assert.Equal(new[] { true, false, false }, rows.Select(x => x.Changed));
        // An already cancelled token makes Preview throw instead of returning partial results.
        Assert.Throws<OperationCanceledException>(() => Engine.Preview(rows, rules, false, new CancellationToken(true)));
    }

    [Theory]
    [InlineData("IMG_a IMG_b", 0, "IMG_", "旅拍_", false, false, false, "旅拍_a 旅拍_b.txt")]
    [InlineData("IMG_a IMG_b", 0, "img_", "$0", true, true, false, "$0a IMG_b.txt")]
    [InlineData("第12集 [1080p]", 8, "第(\\d+)集", "E$1", false, false, false, "E12 [1080p].txt")]
    [InlineData("ep1 EP2 ep3", 8, "EP(\\d)", "S$1", true, true, false, "S1 EP2 ep3.txt")]
    [InlineData("ab", 8, "b", "$'", false, false, false, "不支持重复插入整个输入或上下文")]
    [InlineData("ab", 0, "txt", ".md", false, false, true, "ab.md")]
    [InlineData("ab", 0, "txt", "", false, false, true, "ab")]
    public void ReplaceFindsTextOrPattern(string stem, int mode, string a, string b, bool ignore, bool first, bool ext, string expected)
    {
        var row = Add(stem + ".txt");
        Engine.Preview(new List<Item> { row }, new List<Rule> { new Rule { Mode = mode, A = a, B = b, Ignore = ignore, First = first, Ext = ext } }, false, CancellationToken.None);
        // In mode 0, "$0" stays literal, while mode 8 expands groups: 第12集 becomes E12. Ignore
        // makes the match case-insensitive and First stops after one hit. A "$'" replacement is
        // refused with an error. With Ext set, the rule edits the extension: replacing txt with
        // .md gives ab.md, and replacing it with nothing gives plain ab.
        Assert.Equal(expected, row.Error != "" ? row.Error : row.Next);
    }

    [Theory]
    [InlineData("abc-def-ghi", 1, "", "2", "1", false, "#c-def-ghi.txt")]
    [InlineData("abc-def-ghi", 2, "", "3", "1", false, "abc-def-#.txt")]
    [InlineData("abc-def-ghi", 3, "", "3", "2", false, "a#def-ghi.txt")]
    [InlineData("abc-def-ghi", 3, "", "3", "20", false, "abc-def-ghi.txt")]
    [InlineData("abc-def-ghi", 4, "-", "1", "1", false, "abc-#.txt")]
    [InlineData("abc-def-ghi", 4, "-", "1", "1", true, "abc-def-#.txt")]
    [InlineData("abc-def-ghi", 4, "ghi", "1", "1", false, "abc-def-ghi.txt")]
    [InlineData("abc-def-ghi", 5, "-", "1", "1", false, "#-def-ghi.txt")]
    [InlineData("abc-def-ghi", 6, "-", "2", "1", false, "abc-#f-ghi.txt")]
    [InlineData("abc-def-ghi", 7, "-", "2", "1", true, "abc-d#-ghi.txt")]
    [InlineData("😀😀ab", 1, "", "1", "1", false, "#😀ab.txt")]
    [InlineData("abc", 1, "", "0", "1", false, "字符数 N应在 1 到 99999999 之间")]
    public void ReplaceRangeCountsTextElements(string stem, int mode, string a, string n, string x, bool last, string expected)
    {
        var row = Add(stem + ".txt");
        Engine.Preview(new List<Item> { row }, new List<Rule> { new Rule { Mode = mode, A = a, B = "#", N = n, X = x, Last = last } }, false, CancellationToken.None);
        // Traced on abc-def-ghi: mode 1 with N=2 replaces the first two characters, and mode 2
        // with N=3 replaces the last three. Mode 3 replaces N characters starting at X=2, giving
        // a#def-ghi, and does nothing when X=20 is past the end. Modes 4 and 5 replace what
        // follows or precedes the A marker, and Last picks the final marker. Modes 6 and 7 take N
        // characters after or before the marker. Counting is by text element, so one emoji counts
        // as one, and N=0 is rejected.
        Assert.Equal(expected, row.Error != "" ? row.Error : row.Next);
    }

    [Fact]
    public void RegexTimeoutAbortsThePreview()
    {
        var rows = new List<Item> { Add(new string('a', 40) + "!.txt") };
        // Forty a's followed by "!" make the nested quantifier backtrack until the regex timeout
        // fires. The whole Preview then throws, rather than only the row failing.
        var e = Assert.Throws<Exception>(() => Engine.Preview(rows, new List<Rule> { new Rule { Mode = 8, A = "^(a+)+$", B = "x" } }, false, CancellationToken.None));
        Assert.Equal("正则匹配超时，请简化表达式", e.Message);
    }

    [Theory]
    [InlineData(0, 0, "0", false, 0, "", "<abc.txt")]
    [InlineData(2, 0, "0", false, 0, "", "abc<.txt")]
    [InlineData(1, 0, "1", false, 0, "", "a<bc.txt")]
    [InlineData(1, 0, "1", true, 0, "", "ab<c.txt")]
    [InlineData(1, 0, "9", false, 0, "", "abc<.txt")]
    [InlineData(1, 0, "x", false, 0, "", "插入位置应在 0 到 99999999 之间")]
    [InlineData(2, 1, "0", false, 0, "", "abc<007>.txt")]
    [InlineData(0, 2, "0", false, 0, "", "<剧集>abc.txt")]
    [InlineData(2, 2, "0", false, 1, "", "abc<20240305_060708>.txt")]
    [InlineData(2, 2, "0", false, 1, "yyyy-MM-dd", "abc<2024-03-05>.txt")]
    [InlineData(2, 2, "0", false, 3, "", "abc<5>.txt")]
    public void InsertPutsTextNumberOrFieldAtPosition(int pos, int mode, string x, bool last, int meta, string d, string expected)
    {
        var row = Add(Path.Combine("剧集", "abc.txt"), "hello");
        var rule = new Rule { Kind = "insert", A = "<", B = ">", Pos = pos, Mode = mode, X = x, Last = last, Meta = meta, D = d, Start = "7", Width = "3" };
        Engine.Preview(new List<Item> { row }, new List<Rule> { rule }, false, CancellationToken.None);
        // Pos 0 inserts at the start and 2 at the end. Pos 1 counts X characters from the start,
        // or from the end with Last. X=9 on "abc" clamps to the end, and a non-numeric X is an
        // error. Mode 0 inserts only A. Mode 1 wraps Start=7 at Width=3 as <007>. Mode 2 inserts a
        // field: Meta 0 is the parent folder name, Meta 1 the modification time (formatted by D
        // when given), and Meta 3 gives 5, the byte length of "hello".
        Assert.Equal(expected, row.Error != "" ? row.Error : row.Next);
    }

    [Fact]
    public void NumberCountsRowsInUseInOrderOrPerFolder()
    {
        var rows = new List<Item> { Add("s1/s1e3.mkv"), Add("s1/skip.mkv"), Add("s1/s1e10.mkv"), Add("s2/s2e1.mkv") };
        rows[1].Use = false;
        var rule = new Rule { Kind = "number", A = "E", Width = "2" };
        Engine.Preview(rows, new List<Rule> { rule }, false, CancellationToken.None);
        // The number replaces the whole stem and keeps the extension. The skipped row keeps its
        // name and takes no number, so s1e10 gets E02.
        Assert.Equal(new[] { "E01.mkv", "skip.mkv", "E02.mkv", "E03.mkv" }, rows.Select(x => x.Next));
        rule.ByFolder = true;
        Engine.Preview(rows, new List<Rule> { rule }, false, CancellationToken.None);
        // ByFolder restarts the count in each directory, so s2e1 becomes E01 again.
        Assert.Equal(new[] { "E01.mkv", "skip.mkv", "E02.mkv", "E01.mkv" }, rows.Select(x => x.Next));
        rule.ByFolder = false; rule.Source = 2; rule.Offset = "-1";
        Engine.Preview(rows, new List<Rule> { rule }, false, CancellationToken.None);
        // Source 2 takes the last number in the stem and adds Offset -1: e3 gives E02, e10 gives
        // E09 and e1 gives E00.
        Assert.Equal(new[] { "E02.mkv", "skip.mkv", "E09.mkv", "E00.mkv" }, rows.Select(x => x.Next));
        Assert.All(rows, x => Assert.Equal("", x.Error));
    }

    [Theory]
    [InlineData(0, 0, "7", "3", "007.txt")]
    [InlineData(0, 0, "1", "19", "固定位数应在 0 到 18 之间")]
    [InlineData(0, 0, "x", "", "开始序号应在 0 到 99999999 之间")]
    [InlineData(1, 0, "5", "3", "五.txt")]
    [InlineData(1, 0, "15", "", "十五.txt")]
    [InlineData(1, 0, "1015", "", "一千零一十五.txt")]
    [InlineData(1, 0, "110000", "", "十一万.txt")]
    [InlineData(1, 0, "20304", "", "二万零三百零四.txt")]
    [InlineData(1, 1, "", "", "一亿零五.txt")]
    [InlineData(1, 0, "0", "", "零.txt")]
    [InlineData(2, 0, "10", "", "壹拾.txt")]
    [InlineData(3, 0, "28", "", "ab.txt")]
    [InlineData(4, 0, "27", "", "AA.txt")]
    [InlineData(3, 0, "0", "", "字母编号从 1 开始")]
    public void NumberWritesEachKind(int type, int source, string start, string width, string expected)
    {
        var row = Add("v100000005.txt");
        Engine.Preview(new List<Item> { row }, new List<Rule> { new Rule { Kind = "number", Type = type, Source = source, Start = start, Width = width } }, false, CancellationToken.None);
        // Type 0 pads to Width, and widths above 18 are refused. Type 1 writes Chinese numerals,
        // placing the zeros needed inside the number, as in 20304. Source 1 reads 100000005 from
        // the stem "v100000005". Type 2 uses the capital numeral forms. Types 3 and 4 count
        // letters with no zero digit: 26 is z, 27 is aa or AA, and 28 is ab, so a start of 0 is
        // refused.
        Assert.Equal(expected, row.Error != "" ? row.Error : row.Next);
    }

    [Theory]
    [InlineData("【高清】 My  Video__final (1)", 0, true, true, true, true, true, "My Video_final.txt")]
    [InlineData("a b  c", 0, false, true, false, false, false, "abc.txt")]
    [InlineData("a--b__c_-d", 0, false, false, false, true, false, "a-b_c_-d.txt")]
    [InlineData("Ab Cd", 1, false, false, false, false, false, "ab cd.txt")]
    [InlineData("Ab Cd", 2, false, false, false, false, false, "AB CD.txt")]
    [InlineData("簡體", 3, false, false, false, false, false, "简体.txt")]
    [InlineData("简体", 4, false, false, false, false, false, "簡體.txt")]
    [InlineData("ＡＢ１　ｘ", 5, false, false, false, false, false, "AB1 x.txt")]
    [InlineData("AB1 x", 6, false, false, false, false, false, "ＡＢ１　ｘ.txt")]
    [InlineData("ＡＢ（注）", 5, true, false, false, false, false, "AB.txt")]
    [InlineData("[only]", 0, true, false, false, false, false, "文件主名为空")]
    public void CleanConvertsThenFilters(string stem, int mode, bool brackets, bool spaces, bool keep, bool join, bool trim, string expected)
    {
        var row = Add(stem + ".txt");
        var rule = new Rule { Kind = "clean", Mode = mode, Brackets = brackets, Spaces = spaces, Keep = keep, Join = join, Trim = trim };
        Engine.Preview(new List<Item> { row }, new List<Rule> { rule }, false, CancellationToken.None);
        // Mode converts first: 1 lowercases, 2 uppercases, 3 and 4 switch between the two Chinese
        // scripts, 5 narrows full-width forms and 6 widens them. Filters run after that. Brackets
        // drops bracketed parts, including （注） once it has been narrowed to ASCII. Spaces removes
        // spaces, or with Keep collapses runs to one. Join merges repeated - or _ but not the
        // mixed pair _-. Trim strips the ends. A stem left empty is refused.
        Assert.Equal(expected, row.Error != "" ? row.Error : row.Next);
    }

    [Fact]
    public void ManualNameReplacesTheRulesAndLeadsItsSidecar()
    {
        var rows = new List<Item> { Add("Movie.mkv"), Add("Movie.srt"), Add("note.txt") };
        rows[0].Manual = "电影.mkv";
        // The third argument turns on sidecar linking. The manual name overrides the insert rule
        // for its row, and Movie.srt follows the new stem.
        Engine.Preview(rows, new List<Rule> { new Rule { Kind = "insert", A = "新_", Pos = 0 } }, true, CancellationToken.None);
        Assert.Equal(new[] { "电影.mkv", "电影.srt", "新_note.txt" }, rows.Select(x => x.Next));
    }

    [Fact]
    public void LinkedSidecarsFollowTheirMainsNewStem()
    {
        var rows = new List<Item> { Add("Movie.mkv"), Add("Movie.srt"), Add("Movie.en.forced.srt"), Add("Movie-thumb.jpg"), Add("Other.mp4"), Add("Photo.jpg") };
        var rules = new List<Rule> { new Rule { Kind = "number", A = "第", B = "集", Width = "2" } };
        Engine.Preview(rows, rules, true, CancellationToken.None);
        // Sidecars matched by the main's stem, through an extension, a dotted suffix or a -thumb
        // suffix, take the main's new stem and use no number of their own. A lone Photo.jpg is
        // numbered normally.
        Assert.Equal(new[] { "第01集.mkv", "第01集.srt", "第01集.en.forced.srt", "第01集-thumb.jpg", "第02集.mp4", "第03集.jpg" }, rows.Select(x => x.Next));
        Assert.Equal(new[] { "", rows[0].PathName, rows[0].PathName, rows[0].PathName, "", "" }, rows.Select(x => x.Link));
        Engine.Preview(rows, rules, false, CancellationToken.None);
        // Without linking, the subtitle is counted as a row of its own and gets the next number.
        Assert.Equal("第02集.srt", rows[1].Next);
        Assert.Equal("", rows[1].Link);
    }

    [Fact]
    public void LinkedSidecarFailsWithItsMainOrWhenMainsAreAmbiguous()
    {
        var rows = new List<Item> { Add("A.mkv"), Add("B.mkv"), Add("A.srt"), Add("C.mkv"), Add("C.mp4"), Add("C.ass"), Add("E.mp4"), Add("E-thumb.nef"), Add("E-thumb.jpg") };
        Engine.Preview(rows, new List<Rule> { new Rule { Mode = 8, A = "^[AB]$", B = "D" } }, true, CancellationToken.None);
        var ambiguous = "有多个同名主文件，请取消多余主文件或关闭关联";
        // A and B both become D, so both fail as duplicates, and A.srt fails because its main
        // failed. C.ass has two candidate mains, C.mkv and C.mp4. E-thumb.jpg is likewise
        // ambiguous, while E-thumb.nef is not.
        Assert.Equal(new[] { "目标重名", "目标重名", "关联主文件异常", "", "", ambiguous, "", "", ambiguous }, rows.Select(x => x.Error));
        // The ambiguous sidecars carry "?" as their Link instead of a main's path.
        Assert.Equal(new[] { "?", "?" }, new[] { rows[5].Link, rows[8].Link });
    }

    [Fact]
    public void InvalidNamesAreRefused()
    {
        Assert.Equal("", Engine.Invalid("正常 name.txt", ""));
        // Reserved names are matched on the whole base name, so "console" passes. "lpt2 .log"
        // fails because the space before the extension is ignored.
        Assert.Equal("", Engine.Invalid("console.txt", ""));
        Assert.Equal("名称不能为空", Engine.Invalid(" ", ""));
        Assert.Equal("名称不能为空", Engine.Invalid("..", ""));
        Assert.Equal("含非法字符", Engine.Invalid("a/b.txt", ""));
        Assert.Equal("结尾不能是空格或点", Engine.Invalid("a.", ""));
        Assert.Equal("结尾不能是空格或点", Engine.Invalid("a ", ""));
        Assert.Equal("系统保留名称", Engine.Invalid("CON", ""));
        Assert.Equal("系统保留名称", Engine.Invalid("com1.txt", ""));
        Assert.Equal("系统保留名称", Engine.Invalid("lpt2 .log", ""));
        Assert.Equal("名称或路径过长", Engine.Invalid(new string('a', 256), ""));
        // The second argument is the directory, so a short name still fails once directory and
        // name together are too long.
        Assert.Equal("名称或路径过长", Engine.Invalid("a.txt", new string('d', 254)));
        Assert.Equal("字符不完整", Engine.Invalid("\ud800.txt", ""));
        var row = Add("movie.txt");
        Engine.Preview(new List<Item> { row }, new List<Rule> { new Rule { A = "movie", B = "nul" } }, false, CancellationToken.None);
        Assert.Equal("nul.txt", row.Next);
        // A refused name is still shown in Next, with the reason in Error.
        Assert.Equal("系统保留名称", row.Error);
    }

    [Fact]
    public void RowsWithOneTargetAllFail()
    {
        var rows = new List<Item> { Add("a1.txt"), Add("A2.txt"), Add("a3.txt"), Add("b.txt") };
        Engine.Preview(rows, new List<Rule> { new Rule { Mode = 8, A = "\\d", B = "" } }, false, CancellationToken.None);
        // Removing digits gives a, A and a, which collide without regard to case, so every row in
        // the clash fails, not only the later ones.
        Assert.Equal(new[] { "目标重名", "目标重名", "目标重名", "" }, rows.Select(x => x.Error));
    }

    [Fact]
    public void TargetOnDiskFailsUnlessTheBatchFreesIt()
    {
        Add("e.txt");
        Add("g.txt");
        var demo = Item.Make(Path.Combine(root, "f.txt"), true);
        var rows = new List<Item> { Add("a.txt"), Add("b.txt"), Add("d.txt"), demo };
        var rules = new List<Rule> { new Rule { A = "b", B = "c" }, new Rule { A = "a", B = "b" }, new Rule { A = "d", B = "e" }, new Rule { A = "f", B = "g" } };
        Engine.Preview(rows, rules, false, CancellationToken.None);
        // Rules apply in order on each row, so a.txt becomes b.txt and is not carried on to c.txt.
        Assert.Equal(new[] { "b.txt", "c.txt", "e.txt", "g.txt" }, rows.Select(x => x.Next));
        // d.txt's target e.txt is already on disk. The demo row's target g.txt exists too but
        // raises no error. b.txt is accepted as a target because its current owner moves away in
        // the same batch.
        Assert.Equal(new[] { "", "", "目标已存在", "" }, rows.Select(x => x.Error));
        rows[1].ReadError = "无法读取";
        Engine.Preview(rows, rules, false, CancellationToken.None);
        // Once b.txt can't be read, it no longer moves, so it no longer frees its name for a.txt.
        Assert.Equal(new[] { "目标已存在", "无法读取", "目标已存在", "" }, rows.Select(x => x.Error));
    }

    [Fact]
    public void FolderAndItsContentsCannotChangeTogether()
    {
        Add("季1/ep1.mkv");
        var rows = new List<Item> { Item.Make(Path.Combine(root, "季1")), Item.Make(Path.Combine(root, "季1", "ep1.mkv")) };
        Engine.Preview(rows, new List<Rule> { new Rule { A = "1", B = "一" } }, false, CancellationToken.None);
        Assert.Equal(new[] { "季一", "ep一.mkv" }, rows.Select(x => x.Next));
        // When the folder and the file inside it both change, both rows fail.
        Assert.Equal(new[] { "父目录与内容须分批处理", "父目录与内容须分批处理" }, rows.Select(x => x.Error));
        Engine.Preview(rows, new List<Rule> { new Rule { A = "ep", B = "E" } }, false, CancellationToken.None);
        // Only the file changes here, and it fails because its parent folder is in the batch.
        Assert.Equal(new[] { "", "父目录与内容须分批处理" }, rows.Select(x => x.Error));
        Engine.Preview(rows, new List<Rule> { new Rule { A = "季", B = "S" } }, false, CancellationToken.None);
        // Only the folder changes, so the error moves to the folder row.
        Assert.Equal(new[] { "父目录与内容须分批处理", "" }, rows.Select(x => x.Error));
    }

    [Theory]
    [InlineData(0, "EP1 ep2 ep10 z")]
    [InlineData(1, "z ep10 ep2 EP1")]
    [InlineData(2, "ep10 EP1 ep2 z")]
    [InlineData(3, "z ep2 EP1 ep10")]
    [InlineData(4, "ep2 EP1 z ep10")]
    [InlineData(5, "ep10 z EP1 ep2")]
    public void SortOrdersByKeyThenNaturalName(int sort, string expected)
    {
        var rows = new List<Item> { Add("ep10.mkv", "a", 3), Add("ep2.mkv", "ccc", 1), Add("EP1.mkv", "bb", 2), Add("z.mkv", "ccc", 2) };
        rows.Sort((a, b) => Engine.Compare(a, b, sort));
        // Sorts use natural, case-insensitive names: EP1, ep2, ep10, z. Sizes in bytes are ep10=1,
        // EP1=2, ep2=3 and z=3, and days are ep2=1, EP1=2, z=2 and ep10=3. Ties fall back to the
        // name, and the descending orders reverse that tie-break too, so size descending puts z
        // before ep2.
        Assert.Equal(expected, string.Join(" ", rows.Select(x => x.Stem)));
    }

    [Fact]
    public void FolderHintsTellEqualNamesApart()
    {
        // Dir as Item.Make gives it on Windows; under Mono paths use '/', which MarkFolders does not cut at.
        var rows = new List<Item> {
            new Item { Name = "01.mkv", Dir = @"C:\剧\第1季", FolderHint = "old" }, new Item { Name = "01.mkv", Dir = @"C:\剧\第2季" },
            new Item { Name = "02.mkv", Dir = @"C:\剧\第1季" }, new Item { Name = "cover.jpg", Dir = @"C:\剧" }, new Item { Name = "COVER.JPG", Dir = @"C:\剧\第1季" },
            new Item { Name = "a.txt", Dir = @"C:\" }, new Item { Name = "a.txt", Dir = @"C:\b" } };
        Engine.MarkFolders(rows);
        // Names that are equal, case-insensitively, get the shortest trailing folder path that
        // tells them apart, so cover.jpg and COVER.JPG get 剧 and 剧\第1季. Unique names such as
        // 02.mkv are cleared to "", even when they had an old hint. A root and its child keep
        // their full paths.
        Assert.Equal(new[] { "第1季", "第2季", "", "剧", @"剧\第1季", @"C:\", @"C:\b" }, rows.Select(x => x.FolderHint));
        rows.RemoveAll(x => x.Dir != @"C:\剧\第1季");
        // With only one folder left, no name repeats across folders, so every hint is cleared.
        Engine.MarkFolders(rows);
        Assert.All(rows, x => Assert.Equal("", x.FolderHint));
    }
}
