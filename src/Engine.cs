/*
 * Computes previews of new names for Item rows by running an ordered chain of Rule objects over
 * each file stem, then checks every result. Preview drives the flow. Pair can first link sidecar
 * files to a media file. Each unlinked row then goes through Apply and the replace matchers, while
 * a linked row copies its main file's new stem. Invalid, duplicate-target and disk checks fill
 * Item.Error. Compare and MarkFolders support sorting and telling apart rows with equal names. All
 * fields are static and read-only; per-run state lives in Preview's locals and on the rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace RenameStudio
{
    public static class Engine
    {
        /// <summary>
        /// Display names indexed by Rule.Type, which Format reads as its kind: 0 Arabic, 1 and 2
        /// Chinese numerals, 3 and 4 lower and upper letters.
        /// </summary>
        public static readonly string[] Types = { "阿拉伯数字", "中文小写数字", "中文大写数字", "英文小写字母", "英文大写字母" };
        /// <summary>
        /// Indexed by Rule.Mode for replace rules: 0 is literal text, 1 to 7 go to ReplaceRange and
        /// 8 is a regular expression, as Matcher branches.
        /// </summary>
        public static readonly string[] Finds = { "普通文本", "前 N 位", "后 N 位", "从第 X 位开始的 N 位", "某字符之后的内容", "某字符之前的内容", "某字符之后的 N 位", "某字符之前的 N 位", "正则表达式" };
        /// <summary>
        /// Indexed by Rule.Meta in Field; indices from 6 on are passed to Metadata.Get.
        /// </summary>
        public static readonly string[] Fields = { "所在文件夹", "修改时间", "创建时间", "文件大小（字节）", "原文件名（无扩展名）", "原扩展名", "拍摄时间", "设备型号", "媒体时长", "视频码率", "音频码率", "曲目标题", "艺术家", "专辑" };
        public static readonly string[] Props = { "System.Photo.DateTaken", "System.Photo.CameraModel", "System.Media.Duration", "System.Video.EncodingBitrate", "System.Audio.EncodingBitrate", "System.Title", "System.Music.Artist", "System.Music.AlbumTitle" };
        /// <summary>
        /// Index is the sort code for Compare: odd codes are the descending twin of the even code
        /// before them, and code 8 has no key of its own, so names decide.
        /// </summary>
        public static readonly string[] Sorts = { "按名称升序", "按名称降序", "按大小升序", "按大小降序", "按修改时间升序", "按修改时间降序", "按创建时间升序", "按创建时间降序", "手动排列" };
        /// <summary>
        /// Parallel to Kinds; Label maps a Kind to the entry at the same index.
        /// </summary>
        public static readonly string[] Names = { "查找替换", "智能重命名", "插入内容", "自动编号", "手动编辑", "字符清理" };
        public static readonly string[] Kinds = { "replace", "ai", "insert", "number", "manual", "clean" };
        public static readonly StringComparer CI = StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// Match timeout for user regular expressions; exceeding it aborts the whole Preview.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(90);
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 32 };
        private static readonly char[] invalidChars = Path.GetInvalidFileNameChars();
        /// <summary>
        /// Throws on invalid UTF-16 instead of substituting, which Invalid relies on.
        /// </summary>
        private static readonly UTF8Encoding utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Matches device names with or without an extension, allowing spaces before the dot:
        /// "con", "COM1.txt" and "lpt2 .log" match, "console" does not.
        /// </summary>
        private static readonly Regex reservedName = new Regex(@"^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³]|CONIN\$|CONOUT\$) *(\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Order matters: Pair and Compatible use index ranges, the first 11 being video
        /// containers, the next 9 audio, the rest raw photo formats.
        /// </summary>
        private static readonly string[] main = { ".mkv", ".mp4", ".mov", ".avi", ".ts", ".webm", ".m4v", ".wmv", ".flv", ".mpg", ".m2ts", ".mp3", ".flac", ".wav", ".m4a", ".ape", ".ogg", ".aac", ".dsf", ".wma", ".arw", ".nef", ".cr2", ".cr3", ".raf", ".dng", ".rw2", ".orf" };
        private static readonly string[] side = { ".srt", ".ass", ".ssa", ".vtt", ".lrc", ".nfo", ".sub", ".idx", ".sup", ".xmp", ".jpg", ".jpeg" };

        /// <summary>
        /// Numeric-aware comparison, so "ep2" sorts before "ep10".
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "StrCmpLogicalW")]
        private static extern int StrCmpLogicalW(string x, string y);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "LCMapStringW")]
        private static extern int LCMapStringW(uint loc, uint flags, string src, int len, StringBuilder dest, int capacity);

        /// <summary>
        /// Gives rows whose Name occurs more than once the part of their folder path below the
        /// deepest folder they share; all other rows keep an empty hint.
        /// </summary>
        public static void MarkFolders(List<Item> rows)
        {
            foreach (var r in rows) r.FolderHint = "";
            // With every row in one folder a hint could not tell equal names apart.
            if (rows.Count < 2 || rows.All(x => CI.Equals(x.Dir, rows[0].Dir))) return;
            foreach (var group in rows.GroupBy(x => x.Name, CI))
            {
                if (group.Count() < 2) continue;
                var paths = group.Select(x => x.Dir).ToArray();
                var common = paths[0];
                for (var i = 1; i < paths.Length && common != ""; i++)
                {
                    var n = Math.Min(common.Length, paths[i].Length);
                    while (n > 0 && string.Compare(common, 0, paths[i], 0, n, StringComparison.OrdinalIgnoreCase) != 0) n--;
                    if (n < common.Length) common = common.Substring(0, n);
                }
                // Cuts at the last backslash inside the common prefix so no partial folder name is
                // lost: for C:\a\x1 and C:\a\x2 the prefix is C:\a\x, cut is 5 and the hints are
                // x1 and x2.
                var cut = common.LastIndexOf('\\') + 1;
                // If a path would become empty, such as a root C:\ next to C:\b, full paths are
                // shown.
                if (paths.Any(x => x.Length <= cut)) cut = 0;
                foreach (var x in group) x.FolderHint = x.Dir.Substring(cut);
            }
        }

        /// <summary>
        /// Mode 0 returns the text as is, 1 and 2 change case by invariant rules, 3 to 6 call
        /// LCMapStringW with the flag at that index; any other mode throws when indexing the flag
        /// array.
        /// </summary>
        public static string ConvertChars(string s, int mode)
        {
            if (s.Length == 0 || mode == 0) return s;
            if (mode == 1) return s.ToLowerInvariant();
            if (mode == 2) return s.ToUpperInvariant();
            var flags = new uint[] { 0, 0, 0, 0x02000000, 0x04000000, 0x00400000, 0x00800000 }[mode];
            var r = new StringBuilder(s.Length * 3 + 4);
            if (LCMapStringW(0x0804, flags, s, s.Length, r, r.Capacity) == 0) throw new Exception("当前系统不支持此转换");
            return r.ToString();
        }

        /// <summary>
        /// Swapping the operands for odd codes reverses the key and both tie-breakers, so
        /// descending order is fully mirrored.
        /// </summary>
        public static int Compare(Item a, Item b, int sort)
        {
            if (sort % 2 != 0) { var t = a; a = b; b = t; }
            // sort / 2 picks size, modified or created time for 1 to 3; 0 and higher values leave
            // r at 0 so the logical name comparison decides, then the full path.
            var r = sort / 2 == 1 ? a.Size.CompareTo(b.Size) : sort / 2 == 2 ? a.Modified.CompareTo(b.Modified) : sort / 2 == 3 ? a.Created.CompareTo(b.Created) : 0;
            if (r == 0) r = StrCmpLogicalW(a.Name, b.Name);
            return r != 0 ? r : CI.Compare(a.PathName, b.PathName);
        }

        public static string Label(Rule r)
        {
            var i = Array.IndexOf(Kinds, r.Kind);
            return i < 0 ? "未知" : Names[i];
        }

        /// <summary>
        /// Throws with the field label in the message; Preview catches it and stores the message as
        /// the row's error.
        /// </summary>
        private static int Int(string s, string what, int min = 1, int max = 99_999_999)
        {
            if (!int.TryParse(s, out var n) || n < min || n > max) throw new Exception($"{what}应在 {min} 到 {max} 之间");
            return n;
        }

        /// <summary>
        /// n must lie in 0 to 999,999,999; width only pads Arabic numbers, and PadLeft never
        /// truncates, so 123 with width 2 stays 123.
        /// </summary>
        public static string Format(long n, int kind, int width)
        {
            if (n < 0 || n > 999999999) throw new Exception("编号超出范围");
            if (kind == 0) return n.ToString().PadLeft(width, '0');
            if (kind >= 3)
            {
                if (n == 0) throw new Exception("字母编号从 1 开始");
                string s = "";
                // Base 26 without a zero digit: 1 is a, 26 is z, 27 is aa; for 28 the loop takes
                // 27 % 26 = 1 giving b, then 0 giving a, so ab.
                for (; n > 0; n /= 26) { n--; s = (char)((kind == 3 ? 'a' : 'A') + n % 26) + s; }
                return s;
            }
            // unit is indexed by digit position from the right; 4 and 8 are group units and index
            // 0 is never used.
            var dig = kind == 1 ? "零一二三四五六七八九" : "零壹贰叁肆伍陆柒捌玖";
            var unit = kind == 1 ? " 十百千万十百千亿" : " 拾佰仟万拾佰仟亿";
            if (n == 0) return "零";
            var digits = n.ToString();
            var r = "";
            var zero = false;
            // groupDigits sums the current four-digit group, so a group unit is written only for a
            // non-zero group: 100000000 gives 一亿 with no 万.
            var groupDigits = 0;
            for (var i = 0; i < digits.Length; i++)
            {
                var d = digits[i] - '0';
                var p = digits.Length - 1 - i;
                groupDigits += d;
                if (d != 0)
                {
                    // A run of zeros becomes one 零, written only before the next nonzero digit:
                    // 1005 gives 一千零五.
                    if (zero && r != "") r += "零";
                    zero = false;
                    // Lowercase drops a leading one before a tens unit, so 10 is 十, 15 is 十五 and
                    // 100000 is 十万; uppercase keeps 壹拾.
                    if (!(kind == 1 && d == 1 && p % 4 == 1 && r == "")) r += dig[d];
                    if (p % 4 > 0) r += unit[p];
                }
                else zero = true;
                if (p % 4 == 0)
                {
                    if (p > 0 && groupDigits > 0) r += unit[p];
                    groupDigits = 0;
                }
            }
            return r;
        }

        /// <summary>
        /// Source 0 counts from Start by Step, e.g. Start 1, Step 2, index 3 gives 7. Otherwise the
        /// first (Source 1) or last digit run in the stem plus Offset is used. A negative result is
        /// rejected by Format.
        /// </summary>
        public static long Index(Rule r, Item f, int index)
        {
            if (r.Source == 0) return Int(r.Start, "开始序号", 0) + (long)Int(r.Step, "步长", -999999, 999999) * index;
            var ns = Regex.Matches(f.Stem, "[0-9]+");
            if (ns.Count == 0) throw new Exception("原名中找不到数字");
            return Int(ns[r.Source == 1 ? 0 : ns.Count - 1].Value, "原名数字", 0, 999999999) + (long)Int(r.Offset, "偏移量", -9999999, 9999999);
        }

        private static string Seq(Rule r, Item f, int i) { return Format(Index(r, f, i), r.Type, r.Type == 0 && r.Width != "" ? Int(r.Width, "固定位数", 0, 18) : 0); }

        private static Func<string, string> Matcher(Rule r)
        {
            if (r.Mode != 0 && r.Mode != 8) return s => ReplaceRange(s, r);
            if (r.A == "") return s => s;
            if (r.A.Length > 1000 || r.B.Length > 512) throw new Exception("规则文本过长");
            // Plain, case-sensitive replace-all needs no regex.
            if (r.Mode == 0 && !r.Ignore && !r.First) return s => s.Replace(r.A, r.B);
            // Replacement tokens that copy the input or text around the match are refused for user
            // patterns.
            if (r.Mode == 8 && (r.B.Contains("$'") || r.B.Contains("$`") || r.B.Contains("$_"))) throw new Exception("不支持重复插入整个输入或上下文");
            var reg = new Regex(r.Mode == 8 ? r.A : Regex.Escape(r.A), r.Ignore ? RegexOptions.IgnoreCase : RegexOptions.None, Timeout);
            // Literal mode escapes the pattern and doubles each $ so the replacement is inserted
            // as written.
            var rep = r.Mode == 8 ? r.B : r.B.Replace("$", "$$");
            return s => reg.Replace(s, rep, r.First ? 1 : int.MaxValue);
        }

        /// <summary>
        /// Positions and counts are text elements from StringInfo, so a surrogate pair or combining
        /// sequence is never split.
        /// </summary>
        private static string ReplaceRange(string s, Rule r)
        {
            var mode = r.Ignore ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // b[k] is the offset of element k and b[max] is s.Length, so clamped indices always
            // give a valid offset.
            var b = StringInfo.ParseCombiningCharacters(s).Concat(new[] { s.Length }).ToArray();
            var max = b.Length - 1;
            var n = r.Mode == 4 || r.Mode == 5 ? 0 : Int(r.N, "字符数 N");
            var start = 0;
            var end = s.Length;
            if (r.Mode == 1) end = b[Math.Min(n, max)];
            if (r.Mode == 2) start = b[Math.Max(0, max - n)];
            if (r.Mode == 3)
            {
                // X is 1-based and a start past the end changes nothing. For "abcdef", X 2 and N
                // 3, start is b[1] = 1 and end b[4] = 4, giving "a" + B + "ef".
                var x = Int(r.X, "起始位 X") - 1;
                if (x >= max) return s;
                start = b[x];
                end = b[Math.Min(max, x + n)];
            }
            if (r.Mode >= 4)
            {
                if (r.A == "") return s;
                int at = r.Last ? s.LastIndexOf(r.A, mode) : s.IndexOf(r.A, mode);
                if (at < 0) return s;
                if (r.Mode == 4 || r.Mode == 6)
                {
                    start = at + r.A.Length;
                    // Mode 6 takes N elements from the first boundary at or after the marker's
                    // end; mode 7 below takes N elements ending at the marker.
                    if (r.Mode == 6) end = b[Math.Min(max, Array.FindIndex(b, t => t >= start) + n)];
                }
                else
                {
                    end = at;
                    if (r.Mode == 7) start = b[Math.Max(0, Array.FindLastIndex(b, t => t <= at) - n)];
                }
            }
            // An empty span leaves the name unchanged, so B is never inserted at a point: mode 4
            // with the marker at the end does nothing.
            return start == end ? s : s.Substring(0, start) + r.B + s.Substring(end);
        }

        /// <summary>
        /// Dates use r.D as a custom format, falling back to the pattern shown when blank.
        /// </summary>
        private static string Field(Rule r, Item f)
        {
            var fmt = string.IsNullOrWhiteSpace(r.D) ? "yyyyMMdd_HHmmss" : r.D;
            switch (r.Meta)
            {
                case 0: return new DirectoryInfo(f.Dir).Name;
                case 1: return f.Modified.ToString(fmt);
                case 2: return f.Created.ToString(fmt);
                case 3: return f.Size.ToString();
                case 4: return f.Stem;
                case 5: return f.Ext.TrimStart('.');
                default: return Metadata.Get(f, r.Meta, fmt);
            }
        }

        public static string Apply(Rule r, Item f, int i, string s)
        {
            switch (r.Kind)
            {
                case "number":
                    // Numbering replaces the whole stem with A, the number and B; s is discarded.
                    return r.A + Seq(r, f, i) + r.B;
                case "replace":
                    return Matcher(r)(s);
                case "insert":
                    {
                        var x = r.Mode == 0 ? r.A : r.A + (r.Mode == 1 ? Seq(r, f, i) : Field(r, f)) + r.B;
                        if (r.Pos == 0) return x + s;
                        if (r.Pos == 2) return s + x;
                        var parts = StringInfo.ParseCombiningCharacters(s);
                        int p = Int(r.X, "插入位置", 0);
                        // With Last, X counts from the end: for "abc" and X 1, p is 2 and the
                        // result is "ab" + x + "c"; without it, "a" + x + "bc". Positions past the
                        // end append.
                        if (r.Pos == 1 && r.Last) p = Math.Max(0, parts.Length - p);
                        return s.Insert(p >= parts.Length ? s.Length : parts[p], x);
                    }
                case "clean":
                    var t = ConvertChars(s, r.Mode);
                    // Steps run in fixed order, conversion first, so later filters see converted
                    // text; only one level of brackets is removed with its contents.
                    if (r.Brackets) t = Regex.Replace(t, @"\[[^\]]*\]|【[^】]*】|\([^)]*\)|（[^）]*）|\{[^}]*\}|《[^》]*》", "", RegexOptions.None, Timeout);
                    if (r.Digits) t = Regex.Replace(t, @"\p{Nd}", "");
                    if (r.Latin) t = Regex.Replace(t, "[a-zA-Z]", "");
                    if (r.Han) t = Regex.Replace(t, "[\u3400-\u9fff]", "");
                    // Underscore and hyphen are punctuation, so this step removes them before Join
                    // could act.
                    if (r.Symbols) t = Regex.Replace(t, @"[\p{P}\p{S}]", "");
                    if (r.Spaces) t = Regex.Replace(t, @"\s+", r.Keep ? " " : "");
                    // Collapses runs of one repeated separator: "a__b" becomes "a_b", but "a_-b"
                    // stays.
                    if (r.Join) t = Regex.Replace(t, @"([_-])\1+", "$1");
                    if (r.Trim) t = t.Trim();
                    return t;
                default:
                    throw new Exception("规则类型无效");
            }
        }

        /// <summary>
        /// Returns an empty string when the name is acceptable, otherwise the first failing reason.
        /// </summary>
        public static string Invalid(string name, string dir)
        {
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..") return "名称不能为空";
            if (name.IndexOfAny(invalidChars) >= 0) return "含非法字符";
            if (name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal)) return "结尾不能是空格或点";
            if (reservedName.IsMatch(name)) return "系统保留名称";
            // The +1 counts the separator; the whole path must stay under 260 characters.
            if (name.Length > 255 || dir.Length + name.Length + 1 >= 260) return "名称或路径过长";
            try { utf8.GetByteCount(name); } catch { return "字符不完整"; }
            return "";
        }

        /// <summary>
        /// Sets Next and Error on every row in one pass with linked sidecars last, then flags
        /// renamed folders that contain other rows in use. Cancellation throws and leaves rows
        /// partly updated.
        /// </summary>
        public static void Preview(List<Item> rows, List<Rule> rules, bool linked, CancellationToken token, bool checkDisk = false)
        {
            if (linked) Pair(rows);
            else foreach (var f in rows) f.Link = "";
            int no = 0;
            var seen = new Dictionary<string, Item>(CI);
            // Current paths of rows in use; targets equal to them skip the disk lookup, since that
            // path belongs to the batch.
            var occupied = new HashSet<string>(rows.Where(x => x.Use).Select(x => x.PathName), CI);
            var mains = linked ? new Dictionary<string, (Item item, string stem)>(CI) : null;
            var folders = rows.Where(x => x.Folder && x.Use).ToDictionary(x => x.PathName, CI);
            // Each replace matcher is built once per run, only if a row reaches it; Lazy caches a
            // construction exception, so every such row reports it.
            var active = rules.Where(r => !r.Disabled).Select(r => (r, matcher: r.Kind == "replace" ? new Lazy<Func<string, string>>(() => Matcher(r)) : null)).ToArray();
            var counts = active.Any(x => x.r.ByFolder) ? new Dictionary<string, int>(CI) : null;
            IEnumerable<Item> order = rows;
            // Mains go first so their results, including duplicate errors set by later mains, are
            // final before any sidecar reads them.
            if (linked) order = rows.Where(x => x.Link == "").Concat(rows.Where(x => x.Link != ""));
            foreach (var f in order)
            {
                token.ThrowIfCancellationRequested();
                f.Error = "";
                f.Next = f.Name;
                if (f.ReadError != "") { f.Error = f.ReadError; continue; }
                if (!f.Use) continue;
                try
                {
                    var stem = f.Stem;
                    var ext = f.Ext;
                    if (f.Link == "?") throw new Exception("有多个同名主文件，请取消多余主文件或关闭关联");
                    if (f.Link != "")
                    {
                        if (!mains.TryGetValue(f.Link, out var m) || m.item.Error != "") throw new Exception("关联主文件异常");
                        // The sidecar keeps what followed the main's old stem: renaming Movie.mkv
                        // to Film.mkv turns Movie.en.srt into Film.en.srt and Movie-thumb.jpg into
                        // Film-thumb.jpg.
                        stem = m.stem + f.Stem.Substring(m.item.Stem.Length);
                        // 匹配后缀只跟随主文件一次，不重复应用规则链
                    }
                    else
                    {
                        // Only unlinked, readable rows in use take a number, starting at 0.
                        var noNow = no++;
                        int countNow = 0;
                        if (counts != null) { counts.TryGetValue(f.Dir, out countNow); counts[f.Dir] = countNow + 1; }
                        // 手动编辑覆盖整个规则链
                        if (f.Manual == null)
                            foreach (var x in active)
                            {
                                var r = x.r;
                                if (x.matcher == null) stem = Apply(r, f, r.ByFolder ? countNow : noNow, stem);
                                else if (!r.Ext) stem = x.matcher.Value(stem);
                                else if (!f.Folder && ext != "")
                                {
                                    // Extension rules see the extension without its dot; an empty
                                    // result removes it.
                                    var normalized = x.matcher.Value(ext.Substring(1)).TrimStart('.');
                                    ext = normalized == "" ? "" : "." + normalized;
                                }
                                if (stem.Length + ext.Length > 1024) throw new Exception("规则结果过长");
                            }
                    }
                    f.Next = f.Manual ?? stem + ext;
                    if (f.Manual == null && stem == "") throw new Exception("文件主名为空");
                    f.Error = Invalid(f.Next, f.Dir);
                    if (f.Error != "") continue;
                    // Registered only after passing Invalid, so sidecars of an invalid main fail
                    // their lookup.
                    if (linked && f.Link == "") mains[f.PathName] = (f, f.Manual == null ? stem : Path.GetFileNameWithoutExtension(f.Next));
                    var target = Path.Combine(f.Dir, f.Next);
                    // Both rows get the error; a third row with the same target marks the first
                    // again.
                    if (seen.TryGetValue(target, out var author)) author.Error = f.Error = "目标重名";
                    else seen[target] = f;
                    if (!f.Changed) continue;
                    if (f.Demo || occupied.Contains(target)) continue;
                    if (!checkDisk && (target.StartsWith(@"\\") || Disk.IsRemote(target))) continue;
                    if (Disk.Exists(target)) f.Error = "目标已存在";
                }
                catch (RegexMatchTimeoutException) { throw new Exception("正则匹配超时，请简化表达式"); }
                catch (Exception e) { f.Error = e.Message; }
            }
            // A row in use that failed keeps its name, so its path is not freed for the row that
            // targets it.
            foreach (var f in rows) if (f.Use && f.Error != "" && seen.TryGetValue(f.PathName, out var author) && author != f && author.Error == "") author.Error = "目标已存在";
            // Any row in use under a used folder row conflicts with it; whichever of the two
            // changes gets the error, overwriting earlier ones.
            if (folders.Count == 0) return;
            foreach (var f in rows.Where(x => x.Use))
            {
                token.ThrowIfCancellationRequested();
                for (var p = f.Dir; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
                    if (folders.TryGetValue(p, out var folder))
                    { if (f.Changed) f.Error = "父目录与内容须分批处理"; if (folder.Changed) folder.Error = "父目录与内容须分批处理"; }
            }
        }

        /// <summary>
        /// Link becomes empty, the main's PathName for one match, or "?" when ambiguous.
        /// </summary>
        public static void Pair(List<Item> rows)
        {
            var files = rows.Where(f => f.Use && main.Contains(f.Ext, CI)).ToLookup(f => Path.Combine(f.Dir, f.Stem), CI);
            foreach (var f in rows)
            {
                f.Link = "";
                if (!f.Use || !side.Contains(f.Ext, CI)) continue;
                var stem = f.Stem;
                // 刮削缩略图只能配对视频主文件，绝不能配对同名本地图片
                if (CI.Equals(f.Ext, ".jpg") || CI.Equals(f.Ext, ".jpeg"))
                {
                    // Movie-thumb.jpg belongs only to a video named Movie; without one it falls
                    // through to the ordinary search.
                    if (stem.Length > 6 && stem.EndsWith("-thumb", StringComparison.OrdinalIgnoreCase))
                    {
                        var video = files[Path.Combine(f.Dir, stem.Substring(0, stem.Length - 6))].Where(x => main.Take(11).Contains(x.Ext, CI)).ToList();
                        if (video.Count > 0)
                        {
                            // A compatible main named Movie-thumb also claims the image, making it
                            // ambiguous.
                            bool collision = files[Path.Combine(f.Dir, stem)].Any(x => Compatible(x.Ext, f.Ext));
                            f.Link = video.Count == 1 && !collision ? video[0].PathName : "?";
                            continue;
                        }
                    }
                }
                // Drops one dotted suffix at a time: Movie.en.forced tries itself, then Movie.en,
                // then Movie; the first level with a compatible main decides.
                while (stem != "")
                {
                    var c = files[Path.Combine(f.Dir, stem)].Where(m => Compatible(m.Ext, f.Ext)).ToList();
                    if (c.Count > 0) { if (c.Count == 1) f.Link = c[0].PathName; else f.Link = "?"; break; }
                    var cut = stem.LastIndexOf('.');
                    if (cut < 0) break;
                    stem = stem.Substring(0, cut);
                }
            }
        }

        /// <summary>
        /// Any main accepts .nfo; video takes subtitle formats, audio .lrc, raw photos .jpg, .jpeg
        /// and .xmp.
        /// </summary>
        private static bool Compatible(string master, string sub)
        {
            int i = Array.IndexOf(main, master.ToLowerInvariant());
            var x = sub.ToLowerInvariant();
            if (x == ".nfo") return true;
            if (i >= 11) return i >= 20 ? new[] { ".jpg", ".jpeg", ".xmp" }.Contains(x) : x == ".lrc";
            return new[] { ".srt", ".ass", ".ssa", ".vtt", ".sub", ".idx", ".sup" }.Contains(x);
        }
    }
}
