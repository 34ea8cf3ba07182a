/*
 * Manages the item list of the main rename window: adding files and folders, filtering, checking,
 * reordering, copying names, and filling manual new names from pasted text or two-column sheets.
 * Every change ends in Refresh, which waits briefly, computes the preview on copies in the
 * background, then writes the results back and redraws the list and summary bar. The busy, dirty
 * and generation fields are shared across these methods. Busy blocks new work while an import or
 * other locked task runs; dirty marks a preview as stale; generation lets each newer Refresh
 * cancel the older one still running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace RenameStudio
{
    public partial class Studio : Window
    {
        string lastLog;
        bool? lastWasUndo;
        System.Threading.CancellationTokenSource pendingPreview;
        System.Windows.Threading.DispatcherTimer cancelDelay;
        Button cancelTask;
        TextBlock cancelText;
        /// <summary>
        /// Registry key under the shell verbs for all file system objects, used to register a
        /// context menu entry for the tool.
        /// </summary>
        const string Verb = "Software\\Classes\\AllFilesystemObjects\\shell\\RenameStudio.Local";
        /// <summary>
        /// Chinese instruction text that asks for a JSON array of rename steps using only the
        /// listed fields (Kind replace, insert, number or clean, with A, B, Mode and related
        /// options); it also asks for an empty array when the request cannot be expressed with
        /// those rules.
        /// </summary>
        const string Grammar = "只返回 JSON 数组，按顺序给出适用于所有文件名的转换步骤，不得包含代码或注释。只用下列字段，忽略扩展名。\n [{\"Kind\":\"replace\",\"A\":\"查找文字\",\"B\":\"替换文字，删除时为空\"}] 为普通替换，Ignore=true 忽略大小写，First=true 只替换一次。Mode 数字 1=前N位，2=后N位，3=第X位起N位，4=A之后全部，5=A之前全部，6=A后N位，7=A前N位，8=使用.NET正则表达式A和$1分组替换B。N、X用数字字符串。\n Kind=insert 表示插入，Pos 数字0开头，1指定跳过X个字符，2结尾。Mode 0固定文本A，1序号，2文件属性Meta，Meta数字0父文件夹，1修改日期，2创建日期，6拍摄时间，7设备型号，8时长，9视频码率。属性时间格式 D 默认 yyyyMMdd_HHmmss。\n Kind=number 表示覆盖原名只留带前后缀编号。编号与属性使用A前缀、B后缀。Start,Width,Step,Offset是数字字符串，表示起始序号、补零宽度、步长、偏移。Source数字0顺序，1提取首个数字，2提取最后数字。Type数字0阿拉伯数字，1中文，2大写中文，3英文小写，4英文大写。\n 若要求按文件夹独立计数，在顺序编号或插入序号步骤中加 ByFolder=true。若要求按名称、大小、修改时间、创建时间排序，在第一条规则里额外加 SortBy，取值为 name,size,modified,created，降序另加 Desc=true，否则不要填。\n Kind=clean 清理，以下为布尔选项 Brackets删括号及内容，Trim去首尾空格，Spaces删除空格，Digits删除数字，Join合并连续下划线或连字符。Mode 1小写2大写3繁转简4简转繁。不能用以上规则完成则返回空数组。";
        TextBox findInput;
        const int BarHeight = 60, ResizeEdge = 6;
        Button maximizeButton;
        UIElement[] workControls;

        bool overZoom, zoomDown;
        /// <summary>
        /// Win32 window message and hit-test codes compared against in the custom title bar
        /// handling; they must keep these exact numeric values.
        /// </summary>
        const int HitTest = 0x0084, MaxButton = 9, NcMove = 0x00A0, NcDown = 0x00A1, NcLeave = 0x02A2, ClientMove = 0x0200;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr handle, int command);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr GetLastActivePopup(IntPtr handle);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr handle);

        bool? choosePublic;
        const int PublicPromptLimit = 100, PublicDailyLimit = 20;

        List<Rule> templateDraft;
        bool orderedTemplate, aiNames;
        Action updateTemplateButton;
        bool receiving;
        static System.Windows.Media.Imaging.IconBitmapDecoder icon;
        bool dark;
        int mode;
        bool busy, linked, demo;
        int current, sort;
        int draftMode;
        bool manualFull, manualStart;
        TextBlock ruleTitle;
        StackPanel tabs;
        Border card;
        Button run, undo;
        TextBlock info;
        TextBlock counter, selected;
        ListBox list;
        Grid blank;
        CheckBox checkAll;
        ComboBox order;
        TextBox search;
        System.Threading.CancellationTokenSource generation;
        bool dirty;
        const string Columns = "62 32 * 32 * 88";
        FrameworkElement emptyStatus, readyStatus, listTools, columnHeader;
        Button addFiles;
        ComboBox layoutChoice;
        System.Windows.Controls.Primitives.ScrollBar nameScroll;
        FrameworkElement scrollDock, scopeBar;
        TextBlock scopeLabel;
        Button keepVisible;

        /// <summary>
        /// An empty filter matches everything; otherwise the filter is tested case-insensitively
        /// against both the current name and the previewed new name, so an item can leave the
        /// filter after a preview changes Next.
        /// </summary>
        bool Matches(Item f) {
            return filter == "" || f.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || f.Next.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        IEnumerable<Item> Shown() { return filter == "" ? data : data.Where(Matches); }
        /// <summary>
        /// Only the checked items among those visible under the filter are targets, so copy and
        /// paste operations never touch hidden items.
        /// </summary>
        List<Item> Targets() { return Shown().Where(f => f.Use).ToList(); }
        /// <summary>
        /// Counts checked items hidden by the filter; any nonzero value disables Run in SummaryBar
        /// so hidden items are never renamed unseen.
        /// </summary>
        int Outside() { return filter == "" ? 0 : data.Count(f => f.Use && !Matches(f)); }

        /// <summary>
        /// Unchecks every item outside the filter, so that only visible checked items remain. It
        /// does nothing while busy or while the preview is stale, and also when no visible item is
        /// checked, because that would leave nothing checked.
        /// </summary>
        void KeepVisible() {
            if (busy || dirty || filter == "" || !Shown().Any(f => f.Use)) return;
            foreach (Item f in data) if (!Matches(f)) f.Use = false;
            Refresh();
        }

        void ShowList() {
            // Remembers the highlighted rows by path before ItemsSource is replaced, because
            // replacing the source clears the selection.
            HashSet<string> selection = list.SelectedItems.Cast<Item>().Select(f => f.PathName).ToHashSet(Engine.CI);
            List<Item> shown = Shown().ToList();
            Visible(scrollDock, cfg.NameLayout == 2 && shown.Count > 0);
            if (shown.Count == 0) nameScroll.Value = 0;
            list.ItemsSource = shown;
            // When every shown row was highlighted, SelectAll restores the selection in one step;
            // otherwise the matching rows are added back one by one.
            if (shown.Count > 0 && selection.Count >= shown.Count && shown.All(x => selection.Contains(x.PathName))) list.SelectAll();
            else if (selection.Count > 0) foreach (Item f in shown.Where(x => selection.Contains(x.PathName))) list.SelectedItems.Add(f);
            // With a filter active the counter reads shown / total, for example "3 / 10".
            counter.Text = filter == "" ? data.Count.ToString() : shown.Count + " / " + data.Count;
            counter.ToolTip = counter.Text;
            checkAll.IsChecked = shown.Count > 0 && shown.All(f => f.Use);
            bool any = data.Count > 0;
            Visible(listTools, any || filter != "");
            Visible(columnHeader, any);
            Visible(emptyStatus, !any);
            Visible(readyStatus, any);
            addFiles.Background = BrushOf(any ? "soft" : "panel");
            Visible(blank, !any);
            Visible(list, data.Count > 0);
        }

        void SummaryBar(string message = null) {
            // Bad counts only checked items with an error, so an error on an unchecked item
            // neither turns the bar red nor blocks Run.
            int use = data.Count(f => f.Use), changed = data.Count(f => f.Changed), bad = data.Count(f => f.Use && f.Error != "");
            selected.Text = data.Count == 0 ? "准备就绪" : "已选 " + use + " 项";
            info.Foreground = BrushOf(bad > 0 ? "danger" : "sub");
            int outside = Outside();
            Visible(scopeBar, filter != "");
            if (filter != "") {
                // The scope note has three cases. Checked items outside the filter pause
                // execution; no checked items inside the filter gets its own note; otherwise it
                // states how many checked items will be processed.
                scopeLabel.Text = outside > 0 ? "筛选范围外还有 " + outside + " 项勾选，执行已暂停" :
                    use == 0 ? "当前筛选没有勾选项" : "将处理筛选内的 " + use + " 个勾选项";
                scopeLabel.Foreground = BrushOf(outside > 0 ? "danger" : "sub");
                Visible(keepVisible, outside > 0);
                // Keeping only visible items is offered only if at least one checked item would
                // remain after the hidden ones are unchecked.
                keepVisible.IsEnabled = !dirty && !busy && use > outside;
            }
            // Message priority is an explicit message first, then the first error, then the stored
            // status, then the empty-list hint, and finally the change summary with demo,
            // outside-filter, linked-file and numbering notes.
            info.Text = message ?? (bad > 0 ? bad + " 项异常 · " + data.First(f => f.Use && f.Error != "").Error :
                status != "" ? status : data.Count == 0 ? "添加文件后可实时预览" :
                (demo ? "示例 · " : "") + changed + " 项待改名" + (outside > 0 ? " · " + outside + " 项勾选在筛选范围外" : "") + (linked ? " · " + data.Count(f => f.Link != "") + " 个关联文件" : "") + NumbersNote());
            info.ToolTip = info.Text;
            // Run needs a finished preview, no running task, at least one change, no errors, real
            // (non-demo) items and no checked items outside the filter.
            run.IsEnabled = !dirty && !busy && changed > 0 && bad == 0 && !demo && outside == 0;
            run.ToolTip = demo ? "示例仅用于体验，导入真实文件后可执行" : "确认后执行  Ctrl + Enter";
            undo.IsEnabled = !busy && lastLog != null;
        }

        string NumbersNote() {
            // Only the first enabled numbering rule, or insert-sequence rule, whose Source is not
            // 0 is checked for gaps and duplicates.
            Rule r = rules.FirstOrDefault(x => !x.Disabled && (x.Kind == "number" || (x.Kind == "insert" && x.Mode == 1)) && x.Source != 0);
            if (r == null) return "";
            try {
                long[] numbers = data.Where(f => f.Use && f.Link == "").Select(f => Engine.Index(r, f, 0)).ToArray();
                if (numbers.Length < 2) return "";
                int distinct = numbers.Distinct().Count();
                // Gap is the span minus the distinct count. For numbers 1, 2, 4, 4: the span is 4
                // and 3 are distinct, so one number is missing; duplicates are flagged because 3
                // is less than 4.
                long gap = numbers.Max() - numbers.Min() + 1 - distinct;
                return (gap > 0 ? " · 缺 " + gap + " 个号" : "") + (distinct < numbers.Length ? " · 存在重复编号" : "");
            }
            catch { return ""; }
        }

        async void Refresh() {
            if (busy) return;
            updateTemplateButton?.Invoke();
            if (ruleTitle != null && current < rules.Count)
                ruleTitle.Text = (current + 1).ToString("00") + "   " + Summary(rules[current]);
            // Cancelling the previous generation ensures only the latest Refresh writes results;
            // older runs stop at the delay or at the cancellation check.
            generation?.Cancel();
            System.Threading.CancellationTokenSource source = generation = new System.Threading.CancellationTokenSource();
            // Marked dirty at once so Run, Keep visible and copying preview names stay disabled
            // until this preview finishes.
            dirty = true;
            status = "";
            run.IsEnabled = false;
            keepVisible.IsEnabled = false;
            if (data.Count == 0) {
                dirty = false;
                ShowList();
                SummaryBar();
                return;
            }
            try {
                // The 120 ms delay debounces rapid edits; a newer Refresh cancels it and this one
                // exits through OperationCanceledException.
                await System.Threading.Tasks.Task.Delay(120, source.Token).ConfigureAwait(true);
                // The engine works on clones of the items and copies of the rules, so the UI
                // thread can keep editing the originals while the preview runs.
                List<Item> snapshot = data.Select(f => f.Clone()).ToList();
                List<Rule> pipeline = rules.Select(r => r.Copy()).ToList();
                bool pair = linked;
                await System.Threading.Tasks.Task.Run(() => Engine.Preview(snapshot, pipeline, pair, source.Token));
                // A superseded run discards its results instead of overwriting newer ones.
                if (source.IsCancellationRequested) return;
                // Results are copied back by index, so snapshot[i] must correspond to data[i];
                // Info is set to the 1-based row number.
                for (int i = 0; i < data.Count; i++) {
                    Item f = data[i], p = snapshot[i];
                    f.Next = p.Next;
                    f.Error = p.Error;
                    f.Link = p.Link;
                    f.Info = (i + 1).ToString();
                }
                dirty = false;
                ShowList();
                SummaryBar();
            }
            catch (OperationCanceledException) { }
            catch (Exception error) {
                // Errors from a run that was already superseded are ignored so they do not replace
                // the newer status.
                if (!source.IsCancellationRequested) SummaryBar(error.Message);
            }
        }

        void Lock(bool yes, string msg = null) {
            busy = yes;
            // Locking cancels any running preview and marks it stale, which keeps Run disabled
            // until a later Refresh.
            if (yes) { generation?.Cancel(); dirty = true; }
            ContentElementLock(yes);
            SummaryBar(msg);
        }

        void ContentElementLock(bool locked) {
            foreach (UIElement element in workControls) element.IsEnabled = !locked;
            Cursor = locked ? Cursors.Wait : null;
        }

        async void Keys(object sender, KeyEventArgs e) {
            // While busy, only Escape is handled, and only when a preview task can be cancelled;
            // key repeats are absorbed without cancelling again.
            if (busy) {
                if (e.Key == Key.Escape && pendingPreview != null) {
                    e.Handled = true;
                    if (!e.IsRepeat) CancelPreview();
                }
                return;
            }
            try {
                if (HelpKey(e)) {
                    e.Handled = true;
                    if (!e.IsRepeat) { Sounds.Play("open"); OpenHelp(this, CurrentTopic()); }
                    return;
                }
                bool ctrl = Keyboard.Modifiers == ModifierKeys.Control;
                // When a TextBox has focus, the Ctrl+Z, Ctrl+A, Ctrl+C, Delete, F2 and text-paste
                // shortcuts are skipped so the text box keeps its own editing keys.
                bool text = Keyboard.FocusedElement is TextBox;
                // An original-name element under the key event, or holding focus, takes the key
                // before any global shortcut.
                OriginalName original = OriginalAt(e.OriginalSource) ?? OriginalAt(Keyboard.FocusedElement);
                if (original != null) {
                    e.Handled = OriginalKey(original, e.Key, ctrl);
                    return;
                }
                if (ctrl && e.Key == Key.O) { e.Handled = true; Sounds.Play("press"); OpenFiles(); }
                else if (ctrl && e.Key == Key.V && System.Windows.Clipboard.ContainsFileDropList()) {
                    e.Handled = true;
                    await Import(System.Windows.Clipboard.GetFileDropList().Cast<string>().ToArray(), FolderScope.Ask);
                }
                else if (ctrl && e.Key == Key.Return && run.IsEnabled) { e.Handled = true; Sounds.Play("press"); Execute(); }
                else if (!text && ctrl && e.Key == Key.Z) { e.Handled = true; Sounds.Play("press"); UndoLatest(); }
                else if (!text && ctrl && e.Key == Key.A) { e.Handled = true; Sounds.Play("check"); list.SelectAll(); }
                else if (!text && ctrl && e.Key == Key.C) { e.Handled = true; CopyNames(0); }
                else if (!text && e.Key == Key.Delete) { e.Handled = true; Sounds.Play("delete"); Remove(); }
                else if (!text && e.Key == Key.F2 && list.SelectedItem is Item edit) { e.Handled = true; Sounds.Play("open"); EditOne(edit); }
                else if (!text && ctrl && e.Key == Key.V && System.Windows.Clipboard.ContainsText()) { e.Handled = true; Sounds.Play("paste"); Switch(4); manualInput = System.Windows.Clipboard.GetText(); Editor(); }
            }
            catch (Exception error) { Info(error.Message); }
        }

        void OpenFiles() {
            OpenFileDialog dialog = new OpenFileDialog { Multiselect = true, Title = "添加待处理文件", Filter = "所有文件|*.*" };
            if (dialog.ShowDialog(this) == true) Import(dialog.FileNames, FolderScope.Ask);
        }

        void OpenFolder() {
            PickFolder(FolderScope.Ask);
        }

        void PickFolder(FolderScope scope) {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog {
                Description = scope == FolderScope.Folder ? "添加文件夹本身" : "选择要加入的文件夹", ShowNewFolderButton = false
            })
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) Import(new[] { dialog.SelectedPath }, scope);
        }

        /// <summary>
        /// Returns Ask when the dialog is closed or cancelled; the add button maps list index 0, 1,
        /// 2 to Current, All and Folder.
        /// </summary>
        FolderScope ChooseScope() {
            Window w = Dialog("如何添加文件夹", 506, 274, "import");
            w.MinWidth = 465;
            ComboBox pick = Combo(new[] { "仅当前层的文件", "所有文件（包含子目录）", "文件夹本身" }, 0);
            ScopeDialog scope = new ScopeDialog { note = Note(""), pick = pick, w = w };
            pick.SelectionChanged += scope.PickChanged;
            scope.ShowNote();
            DialogBody(w, Stack(pick, scope.note), Btn("取消", w.Close, null, "link", null, "cancel"),
                Btn("添加到列表", scope.Confirm, null, "primary", null, "press"));
            w.ShowDialog();
            return scope.scope;
        }

        async System.Threading.Tasks.Task Import(string[] paths, FolderScope scope = FolderScope.Ask) {
            // Ignored while busy or when given no paths.
            if (busy || paths.Length == 0) return;
            List<string> bad = new List<string>();
            if (await PreviewTask("取消导入", "正在读取文件…", "已取消导入 · 原列表已保留",
                token => new AddJob { paths = paths, bad = bad, scope = scope, owner = this }.Load(token)
            ) && bad.Count > 0) Info("未加入 " + bad.Count + " 项，前五项如下\n" + string.Join("\n", bad.Take(5)));
        }

        void Demo() {
            // The demo fills only an empty list. The demo flag blocks Run, and the sample paths
            // under the temp folder are never renamed.
            if (data.Count > 0) return;
            demo = true;
            string[] names = { "01  城市光影", "02  玻璃幕墙", "03  路口", "04  海风", "05  榕树下",
                "06  夜航", "07  车窗", "08  晨雾" };
            foreach (string name in names)
                data.Add(Item.Make(Path.Combine(Path.GetTempPath(), "序名示例", "样片_" + name + ".jpg"), true, null));
            SetRules(new List<Rule> { new Rule { A = "样片_", B = "作品集_" } }, false, null);
        }

        void Remove() {
            HashSet<Item> chosen = new HashSet<Item>(list.SelectedItems.Cast<Item>());
            if (chosen.Count == 0) return;
            data.RemoveAll(f => chosen.Contains(f));
            Engine.MarkFolders(data);
            if (data.Count == 0) demo = false;
            Refresh();
        }

        void ClearList() {
            if (data.Count > 0 && !demo) {
                if (!Ask("将从列表中移除全部 " + data.Count + " 项。磁盘文件不受影响。", "清空列表")) return;
            }
            // Leaving the demo also replaces its sample rule with a fresh default rule.
            if (demo) SetRules(new List<Rule> { NewRule(0) }, false, null);
            demo = false;
            data.Clear();
            filter = search.Text = "";
            Refresh();
        }

        /// <summary>
        /// Moves highlighted rows one step: delta -1 scans downward from row 1, delta +1 scans
        /// upward from the second-to-last row. A row swaps only with an unselected neighbour, so
        /// blocks move together and a block touching the edge stays put. Example: rows A B C with B
        /// and C highlighted and delta -1 give B A C, then B C A.
        /// </summary>
        void Shift(int delta) {
            // Reordering is refused while filtered because indexes in data would not match the
            // visible rows.
            if (filter != "") { Info("请先清除筛选，再调整顺序。"); return; }
            HashSet<Item> chosen = list.SelectedItems.Cast<Item>().ToHashSet();
            if (chosen.Count == 0) { Info("先点击要移动的行。"); return; }
            for (int i = delta < 0 ? 1 : data.Count - 2; delta < 0 ? i < data.Count : i >= 0; i -= delta)
                if (chosen.Contains(data[i]) && !chosen.Contains(data[i + delta])) (data[i], data[i + delta]) = (data[i + delta], data[i]);
            // Sets the order picker and the sort field to 8 together so they agree after a manual
            // move.
            order.SelectedIndex = sort = 8;
            Refresh();
        }

        void ListMenu(FrameworkElement host) {
            Popup(host, FileMenu());
        }

        ContextMenu FileMenu() {
            return NewMenu(
                MenuEntry("添加文件夹本身", () => PickFolder(FolderScope.Folder), sound: "press"),
                MenuEntry("反选可见项", () => { foreach (Item file in Shown()) file.Use = !file.Use; Refresh(); }, sound: "press"),
                MenuEntry("移除高亮行", Remove, "Del", "delete"),
                MenuEntry("编辑高亮行", () => { if (list.SelectedItem is Item f) EditOne(f); }, "F2", "press"),
                new Separator(),
                MenuEntry("复制原文件名", () => CopyNames(0), sound: null),
                MenuEntry("复制原名（不含扩展名）", () => CopyNames(1), sound: null),
                MenuEntry("复制完整路径", () => CopyNames(2), sound: null),
                MenuEntry("复制预览名称", () => CopyNames(3), sound: null),
                new Separator(),
                MenuEntry("从 TXT / CSV 导入名称", ImportNames, sound: "press"),
                MenuEntry("导出列表为 TXT / CSV", ExportNames, sound: "press"));
        }

        void CopyNames(int n) {
            // Preview names are refused while stale so the clipboard never gets names from an
            // outdated preview.
            if (n == 3 && dirty) { Info("预览尚未就绪，请等预览更新完成再复制。"); return; }
            List<Item> files = Targets();
            if (files.Count > 0) {
                // n picks the field: 0 name, 1 name without extension, 2 full path, 3 previewed
                // new name. Lines are joined with CRLF.
                System.Windows.Clipboard.SetText(string.Join("\r\n", files.Select(f => new[] { f.Name, f.Stem, f.PathName, f.Next }[n])));
                Sounds.Play("copy");
            }
        }

        /// <summary>
        /// Normalises CR, LF and CRLF to one line per value and drops trailing blank lines; empty
        /// text yields one empty string.
        /// </summary>
        static string[] Plain(string text) { return text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n'); }

        /// <summary>
        /// Matches each row to a target by full path first, then by unique file name, both
        /// case-insensitive. Blank rows are skipped, but any other invalid row throws and no names
        /// are applied, because nothing is assigned until every row passes.
        /// </summary>
        static Dictionary<Item, string> MatchSheet(List<Item> targets, IEnumerable<string[]> rows, bool full) {
            ILookup<string, Item> nameHits = targets.ToLookup(f => f.Name, Engine.CI);
            Dictionary<string, Item> byPath = targets.ToDictionary(f => f.PathName, Engine.CI);
            Dictionary<Item, string> pairs = new Dictionary<Item, string>();
            int rowNo = 0;
            foreach (string[] row in rows) {
                rowNo++;
                if (row.All(string.IsNullOrEmpty)) continue;
                string where = "第 " + rowNo + " 行";
                if (row.Length != 2 || string.IsNullOrWhiteSpace(row[0]) || string.IsNullOrWhiteSpace(row[1]))
                    throw new Exception(where + "需要两列，左列为含扩展名的原名或完整路径，右列为新名。请去掉表头和空值。");
                Item hit;
                if (!byPath.TryGetValue(row[0], out hit)) {
                    IEnumerable<Item> sameName = nameHits[row[0]];
                    if (!sameName.Any()) throw new Exception(where + "找不到原名「" + row[0] + "」。请检查路径、扩展名、筛选和勾选状态。");
                    if (sameName.Skip(1).Any()) throw new Exception(where + "存在同名文件，请在左列填写完整路径。");
                    hit = sameName.First();
                }
                if (pairs.ContainsKey(hit)) throw new Exception(where + "重复指定了同一项，未填入任何名称。");
                // Without full, the item's own extension is appended: row "a.jpg" with "b" gives
                // "b" plus the extension of a.jpg. Validation runs against the item's folder.
                string value = row[1] + (full ? "" : hit.Ext), problem = Engine.Invalid(value, hit.Dir);
                if (problem != "") throw new Exception(where + "的新名无效，" + problem + "。");
                pairs.Add(hit, value);
            }
            if (pairs.Count == 0) throw new Exception("请粘贴原名和新名两列数据。");
            return pairs;
        }

        void FillSheet(IEnumerable<string[]> rows, bool full) {
            // MatchSheet throws before any Manual value is set, so a bad sheet changes nothing.
            foreach (KeyValuePair<Item, string> pair in MatchSheet(Targets(), rows, full)) pair.Key.Manual = pair.Value;
            Refresh();
        }

        void FillPaste(string text, bool full, bool start) {
            string[] values = Plain(text);
            // Any tab in the text marks it as a two-column sheet; otherwise each line is a new
            // name in row order.
            if (text.Contains("\t")) FillSheet(values.Select(s => s.Split('\t')), full);
            else FillNames(values, full, start);
        }

        void FillNames(string[] names, bool full, bool start) {
            List<Item> files = Targets();
            // Start mode begins at the highlighted row's position among the targets; a highlighted
            // row that is hidden or unchecked gives -1 and is rejected.
            int at = start ? files.IndexOf(list.SelectedItem as Item) : 0;
            // Example: 5 targets with the start at index 3 leave 2 rows, so 3 names are refused,
            // and the message reports 3 needed and 2 available.
            if (at < 0 || names.Length > files.Count - at || names.All(string.IsNullOrWhiteSpace)) {
                Info("请检查起始行和可用行数。需要 " + names.Length + " 行，当前可用 " + (at < 0 ? 0 : files.Count - at) + " 行。"); return;
            }
            foreach (string value in names) {
                Item file = files[at++];
                // An empty line still uses up its row but leaves that item's manual name
                // unchanged.
                if (value != "") file.Manual = value + (full ? "" : file.Ext);
            }
            Refresh();
        }

        /// <summary>
        /// A leading =, +, -, @, ' or tab gets an apostrophe so spreadsheets read the cell as text;
        /// Uncell strips it only before one of those characters. For example, "=x" becomes "'=x"
        /// and back, and "'abc" becomes "''abc" and back to "'abc".
        /// </summary>
        static string SafeCell(string s) { return s.Length > 0 && "=+-@'\t".Contains(s[0]) ? "'" + s : s; }
        static string Uncell(string s) { return s.Length > 1 && s[0] == '\'' && "=+-@'\t".Contains(s[1]) ? s.Substring(1) : s; }
        /// <summary>
        /// Always quotes the field and doubles inner quotes, so commas and quotes survive export.
        /// </summary>
        static string Csv(string s) { return "\"" + s.Replace("\"", "\"\"") + "\""; }
        /// <summary>
        /// Splits one CSV line on commas outside quotes, and a doubled quote inside quotes becomes
        /// one quote: "a,b",c gives a,b and c. Fields cannot span lines, and a quote left open at
        /// the end throws.
        /// </summary>
        static List<string> ParseLine(string line) {
            List<string> parts = new List<string>();
            System.Text.StringBuilder field = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++) {
                char c = line[i];
                if (c == '"') {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = !quoted;
                } else if (c == ',' && !quoted) { parts.Add(field.ToString()); field.Clear(); }
                else field.Append(c);
            }
            if (quoted) throw new Exception("CSV 格式错误");
            parts.Add(field.ToString());
            return parts;
        }
    }
}
