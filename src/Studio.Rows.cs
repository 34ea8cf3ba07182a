/*
 * Builds the rows and controls of the rename window. Each item becomes a grid row whose status
 * label, tone and tooltips come from its error, hidden, use, link, manual and changed fields, and
 * cfg.NameLayout picks between a stacked layout and side-by-side columns. A collapsed panel holding
 * the name scroll bar, nameScroll, takes mouse-wheel input on the list: Shift+wheel moves the bar in
 * layout 2, and other wheel input over an original name is re-raised on that name's parent. Static
 * geometries and icon-button helpers serve the window chrome, and Handbook holds the help topics,
 * grouped in list order with each one's search index, and filters and ranks them by a
 * whitespace-separated query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace RenameStudio
{
    public partial class Studio : Window
    {
	        /// <summary>
	        /// Returns the finished row and hands back the original-name and new-name elements
	        /// through out parameters, so the caller can keep references to them.
	        /// </summary>
	        Grid RenderItem(Item f, out OriginalName origin, out TextBlock target)
	        {
	            // Order sets priority: an error beats every flag, so a hidden item with an error
	            // shows the error label, and Changed only decides between the last two labels when
	            // no other flag applies.
	            var state =
	                f.Error != "" ? "需检查" :
	                f.Hidden ? "隐藏" :
	                !f.Use ? "跳过" :
	                f.Link != "" ? "关联" :
	                f.Manual != null ? "手动" :
	                f.Changed ? "待改名" : "未变化";

	            // Tone uses a shorter chain than the label, so hidden, linked or manual items that
	            // are in use fall through to Changed; a changed manual item gets "sub".
	            var tone = f.Error != "" ? "danger" : !f.Use ? "muted" : f.Changed ? "sub" : "muted";

	            var statusBadge = T(state, 12, tone);
	            statusBadge.ToolTip =
	                f.Error != "" ? f.Error :
	                f.Hidden ? "文件带有隐藏属性。改名会保留此属性。" :
	                f.Info;
	            // The flag is true only in layout 2, the single-line layout that also gets NoWrap
	            // on the new name.
	            origin = new OriginalName(f.Name, cfg.NameLayout == 2);
	            target = T("", 14);

	            // Highlighting runs only for changed items without an error; every other item
	            // shows both names as plain text.
	            if (f.Changed && f.Error == "")
	            {
	                HighlightChanges(origin, target, f.Name, f.Next);
	            }
	            else
	            {
	                origin.Line.Inlines.Add(new Run(f.Name));
	                target.Text = f.Next;
	                // Error items show the proposed name in the danger tone, and all others in
	                // "sub".
	                target.Foreground = BrushOf(f.Error != "" ? tone : "sub");
	            }

	            target.TextTrimming = TextTrimming.None;
	            target.TextWrapping = cfg.NameLayout == 2 ? TextWrapping.NoWrap : TextWrapping.Wrap;
	            target.LineHeight = 21;

	            // Builds the shared tooltip: full path, then either the folder word or the size
	            // with thousands separators plus bytes, then the modification time, so a size of
	            // 1234567 reads "1,234,567".
	            var original = f.PathName + "\n" + (f.Folder ? "文件夹" : f.Size.ToString("N0") + " 字节") + "   " + f.Modified.ToString("yyyy-MM-dd HH:mm:ss");
	            BindOriginal(origin, f.Name, original);

	            target.ToolTip = f.Error != "" ? f.Error : f.Next + (f.Link != "" ? "\n跟随 " + Path.GetFileName(f.Link) : "");

	            // The tick box reports its new state to the row's own scope.
	            var scope = new RowScope { f = f, owner = this };
	            var check = Margin(Tick("", f.Use, scope.SetUse), 28, 0, 0, 0);

	            var statusContent = Row(
	                Margin(new Border { Width = 5, Height = 5, Background = BrushOf(f.Error != "" ? "danger" : !f.Use ? "muted" : f.Changed ? "leaf" : "line") }, 0, 0, 7, 0),
	                statusBadge);
	            statusContent.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
	            statusContent.Margin = M(15, 0, 0, 0);

	            int parsed;
	            // A numeric Info is zero-padded to two digits, so 7 shows as "07" and 123 stays
	            // "123"; text that does not parse is shown unchanged.
	            var number = T(int.TryParse(f.Info, out parsed) ? parsed.ToString("00") : f.Info, 13, "sub");
	            var icon = Glyph(f.Folder ? "folder" : "file", 16, "muted");
	            icon.ToolTip = original;
	            icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
	            Grid row;
	            // Layout 0 puts both names in one cell that spans three columns; the two null
	            // arguments keep those columns empty so statusContent still lands in the last
	            // column.
	            if (cfg.NameLayout == 0)
	            {
	                var body = Stack(NameBand(false, origin), Margin(NameBand(true, target), 0, 4, 0, 0));
	                var item = GridOf("47 *", icon, Margin(body, 0, 11, 12, 11));
	                row = GridOf(Columns, check, number, item, null, null, statusContent);
	                Grid.SetColumnSpan(item, 3);
	            }
	            else
	            {
	                // Other layouts give each name its own cell, with an arrow glyph between the
	                // original and the new name.
	                var originalCell = GridOf("23 *", icon, scope.Clip(origin));
	                originalCell.ToolTip = original;
	                row = GridOf(Columns,
	                    check, number,
	                    Margin(originalCell, 0, 7, 6, 7),
	                    Glyph("next", 12, "muted"),
	                    Margin(scope.Clip(target), 0, 7, 14, 7),
	                    statusContent);
	                row.MinHeight = 44;
	            }
	            // With a folder hint, the row moves into the second row of a two-row wrapper with
	            // the hint above it, and row is reassigned so the tooltip and dimming below apply
	            // to the whole wrapper.
	            if (f.FolderHint != "")
	            {
	                var hint = T(f.FolderHint, 11, "sub");
	                hint.ToolTip = f.Dir;
	                var hintRow = GridOf("18 *", Glyph("folder", 12, "muted"), hint);
	                var result = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } },
	                    Children = { Margin(hintRow, 94, 7, 86, 0) } };
	                Grid.SetRow(row, 1);
	                result.Children.Add(row);
	                row = result;
	            }
	            if (f.Error != "")
	            {
	                row.ToolTip = f.Error;
	            }
	            // Unused items are dimmed but still shown.
	            if (!f.Use)
	            {
	                row.Opacity = 0.58;
	            }
	            return row;
	        }

	        FrameworkElement BuildNameScroll()
	        {
	            // The bar works in fractions from 0 to 1 rather than pixels, so the "start" and
	            // "end" buttons simply set 0 and 1.
	            var bar = nameScroll = new System.Windows.Controls.Primitives.ScrollBar {
	                Orientation = System.Windows.Controls.Orientation.Horizontal,
	                Minimum = 0, Maximum = 1, SmallChange = 0.06, LargeChange = 0.35, ViewportSize = .5,
	                ToolTip = "拖动同步查看两列文件名 · Shift + 滚轮"
	            };
	            AutomationProperties.SetName(bar, "同步滚动原文件名和新文件名");
	            list.PreviewMouseWheel += (s, e) => {
	                if (cfg.NameLayout == 2 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
	                {
	                    // One standard wheel notch (Delta 120) moves 0.1, and wheeling up lowers
	                    // the value; the result is clamped, so 0.05 with Delta 120 gives -0.05,
	                    // which becomes 0.
	                    bar.Value = Math.Max(0, Math.Min(1, bar.Value - e.Delta / 120.0 * .1));
	                    e.Handled = true;
	                }
	                else
	                {
	                    // A wheel over an original name would be taken by its own scroll viewer, so the list would not scroll.
	                    var target = OriginalAt(e.OriginalSource);
	                    // Only wheel input whose source maps to an original-name element is
	                    // redirected; anything else keeps its default routing.
	                    var parent = target == null ? null : System.Windows.Media.VisualTreeHelper.GetParent(target) as UIElement;
	                    if (parent != null)
	                    {
	                        // Marking the original event handled stops the inner viewer from
	                        // taking it before the new event is raised on the parent.
	                        e.Handled = true;
	                        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = Mouse.MouseWheelEvent });
	                    }
	                }
	            };
	            var panel = Stack(Line(), Margin(GridOf("Auto * Auto",
	                Btn("开头", () => bar.Value = 0, null, "link"),
	                Margin(bar, 10, 0, 10, 0),
	                Btn("末尾", () => bar.Value = 1, null, "link")), 10, 1, 10, 1));
	            // The panel starts collapsed and is returned for the caller to place.
	            panel.Visibility = Visibility.Collapsed;
	            return panel;
	        }

        static Dictionary<string, string> transient = new Dictionary<string, string>();
        /// <summary>
        /// Evaluated once, when the type's static fields are first initialized.
        /// </summary>
        static readonly Uri PublicEndpoint = ReadEndpoint();
        /// <summary>
        /// The names are written as one space-separated string and split into a set for fast
        /// membership checks.
        /// </summary>
        static readonly HashSet<string> PublicFields = new HashSet<string>(
            "Kind Mode A B D N X Pos Meta Start Step Width Offset Type Source Ignore First ByFolder Spaces Digits Trim Brackets Join SortBy Desc".Split(' '));
        static readonly string[] sortKeys = { "name", "size", "modified", "created" };
        static readonly System.Windows.Media.Geometry CornerMark = SolidPath("M1 1H20V6H6V19H1ZM31 31H12V26H26V13H31Z");
        static readonly System.Windows.Media.Geometry CursorMark = SolidPath("M10 9.7H22V13H18V19H22V22.3H10V19H14V13H10Z");
        static readonly System.Windows.Media.Geometry SmallCorner = SolidPath("M1 1H10V3.5H3.5V9.5H1ZM15 15H6V12.5H12.5V6.5H15Z");
        static readonly System.Windows.Media.Geometry SmallCursor = SolidPath("M5 5H11V6.75H9V9.25H11V11H5V9.25H7V6.75H5Z");
        static readonly System.Windows.Media.Geometry Xu = SolidPath(
            "M16.5 1H21L23 5H18.4ZM5 6H35V9.7H9.1V17Q9.1 29 4.5 35L1.4 32.4Q5 26 5 17ZM12 12H32V15L23.6 20.7H35V23.8L31.2 29L27.6 27.5L30.1 24.2H24.3V31.8Q24.3 35 20.8 35H16L14.7 31.4H19.2Q20.1 31.4 20.1 30.4V24.2H10V20.7H19L14 18L16.6 15.9L21.2 18.3L25.4 15.4H12Z");
        static readonly System.Windows.Media.Geometry Ming = SolidPath("M54.1 1L58.8 1.7L57.2 4.6H71.5V8.1Q67.4 14.9 59.7 19H71.7V35H67.4V33.5H51V35H46.7V24.6L41.8 26.1L39.9 22.3Q48.2 20.8 54.2 17.4L48.7 13L52.1 10.7L57.9 15.2Q63 12 66.1 8.3H54.5Q50.1 13 43.5 16.3L40.8 13.1Q49.1 9.2 54.1 1ZM51 22.7H67.4V29.8H51Z");

        /// <summary>
        /// Builds a compact icon: no padding, a fixed 34 by 32 size, and left out of tab
        /// order.
        /// </summary>
        internal static Button CompactIcon(string glyph, string tip, Action action, string cue = "press")
        {
            var b = I(glyph, tip, action, cue);
            b.Padding = M(0, 0, 0, 0);
            b.Width = 34;
            b.Height = 32;
            b.MinHeight = 32;
            b.IsTabStop = false;
            return b;
        }

        /// <summary>
        /// The button takes id as its Name, and marking it hit-test visible in WindowChrome lets
        /// clicks reach it inside the caption area instead of starting a window drag.
        /// </summary>
        internal static Button ChromeIcon(string id, string symbol, string hint, Action action, string cue = "press")
        {
            var b = ToolIcon(symbol, hint, action, cue);
            b.Name = id;
            b.Width = 38;
            b.Height = 34;
            b.IsTabStop = false;
            b.Cursor = Cursors.Arrow;
            WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            return b;
        }

        static readonly System.Windows.Media.Geometry ArtFrame = SolidPath(
            "M30 21h34v6h-28v28h-6ZM194 107h-34v-6h28v-28h6Z");
        static readonly System.Windows.Media.Geometry ArtBeam = SolidPath(
            "M160 37h18v4h-7v46h7v4h-18v-4h7v-46h-7Z");

        private static partial class Handbook
        {
            const string Basics = "开始使用";
            const string Tools = "命名工具";
            const string Batch = "组合与复用";
            const string Support = "设置与排错";
            /// <summary>
            /// Each factory fills a Section with a fixed Kind string; Try also carries the sample,
            /// the expected result and the rules to apply.
            /// </summary>
            static Section S(string title, string body) { return new Section { Kind = "step", Label = title, Text = body }; }
            static Section P(string title, string body) { return new Section { Kind = "text", Label = title, Text = body }; }
            static Section Tip(string text) { return new Section { Kind = "tip", Label = "", Text = text }; }
            static Section Code(string title, string text) { return new Section { Kind = "code", Label = title, Text = text }; }
            static Section Key(string key, string text) { return new Section { Kind = "key", Label = key, Text = text }; }
            static Section Try(string sample, string expected, params Rule[] rules) { return new Section { Kind = "try", Label = "试一试", Text = sample, Expected = expected, Steps = rules }; }
            /// <summary>
            /// Index joins the title, intro, tags and every section's label, text and expected
            /// result with spaces.
            /// </summary>
            static Topic Page(string id, string group, string title, string intro, string tags, string related, params Section[] sections)
            {
                return new Topic { Id = id, Group = group, Title = title, Intro = intro, Tags = tags, Related = related, Sections = sections,
                    Index = string.Join(" ", new[] { title, intro, tags }.Concat(sections.Select(s => s.Label + " " + s.Text + " " + s.Expected))) };
            }

            static readonly Topic[] All =
            {
                Page("start", Basics, "快速上手", "序名按规则批量重命名文件和文件夹：添加文件，设置规则，核对预览后执行，改错了可以撤销。",
                    "入门 开始 流程 预览 执行 示例", "list replace history keys",
                    S("添加文件", "把文件或文件夹拖入列表，或点「添加文件」（Ctrl+O）、文件夹按钮，也可按 Ctrl+V 粘贴已复制的文件。列表为空时可点「试用示例」。"),
                    S("选择工具并设置规则", "在顶部选择查找替换、智能重命名、插入内容、自动编号、手动编辑或字符清理。规则一改，列表中的新文件名随即更新。"),
                    S("核对预览", "原名中删去的部分标红，新名中新增的部分高亮。有「需检查」的勾选项时不能执行。"),
                    S("执行与撤销", "点「执行重命名」（Ctrl+Enter），在确认窗口核对前后名称后执行。之后可点「撤销上次重命名」（Ctrl+Z）。"),
                    Tip("示例文件只用于体验，不能执行；加入真实文件后示例会被替换。")),
                Page("keys", Basics, "快捷键", "主窗口和帮助窗口的常用按键。光标在输入框中时，Ctrl+Z、Ctrl+A、Ctrl+C、Delete、F2 和粘贴文字留给输入框。",
                    "快捷键 按键 键盘 F1", "start list manual",
                    Key("F1", "打开当前功能的帮助"),
                    Key("Ctrl+O", "添加文件"),
                    Key("Ctrl+V", "粘贴已复制的文件；剪贴板是文字时，转到手动编辑并填入"),
                    Key("Ctrl+Enter", "执行重命名"),
                    Key("Ctrl+Z", "撤销上次重命名"),
                    Key("Ctrl+A", "高亮列表中的全部行"),
                    Key("Ctrl+C", "复制可见勾选项的原文件名"),
                    Key("Delete", "从列表移除高亮行，磁盘文件不受影响"),
                    Key("F2", "编辑高亮行的新文件名"),
                    Key("空格", "勾选或取消高亮行"),
                    Key("Esc", "取消正在进行的导入或生成"),
                    Tip("帮助窗口中：Ctrl+F 搜索，Alt+← 返回上一个主题，Esc 先清除搜索，再按一次关闭窗口。")),
                Page("list", Basics, "文件列表", "列表显示每一项的原名、新名和状态。只有勾选并在当前筛选内的项目会被改名。",
                    "列表 勾选 排序 筛选 移动 关联", "import compare issues keys",
                    P("勾选与高亮", "复选框决定是否改名，未勾选的显示「跳过」。点击行只是高亮，用于移除、编辑和移动；Ctrl 或 Shift 可多选，空格键切换高亮行的勾选。双击行可单独编辑新名。"),
                    P("排序与顺序", "可按名称、大小、修改时间或创建时间排序。用上移、下移按钮或拖动行手动调整后，排序变为「手动排列」。筛选时不能调整顺序。编号按完整列表的顺序进行。"),
                    P("筛选", "筛选只影响显示，同时匹配原名和新名。筛选范围外还有勾选项时执行会暂停，可点「仅保留可见勾选」或「清除筛选」。"),
                    P("右键菜单", "添加文件夹本身、反选可见项、移除或编辑高亮行、复制原名或路径或预览名称、从 TXT / CSV 导入名称、导出列表。"),
                    Tip("勾选「关联同名文件」后，同目录已勾选的字幕、歌词、-thumb.jpg、RAW 配套 JPG 等跟随主文件改名，且不占序号。")),
                Page("import", Basics, "添加文件和文件夹", "拖入、Ctrl+O、Ctrl+V、文件夹按钮或资源管理器右键菜单都能加入项目。加入文件夹时会询问方式。",
                    "添加 导入 文件夹 子目录 拖入 粘贴", "list settings start",
                    P("文件夹的三种加入方式", "仅当前层的文件：只加入文件夹里的直接文件。所有文件（包含子目录）：逐层加入全部文件。文件夹本身：把文件夹作为一项来改名。"),
                    P("不会加入的项目", "已在列表中的路径不重复加入；链接和重解析点会跳过；无法读取的路径在结束后列出。"),
                    Tip("读取较多文件时可按 Esc 取消，原列表保留。")),
                Page("compare", Basics, "名称对比", "列表用颜色标出每个名字改了哪里，并提供三种对比布局。",
                    "对比 布局 高亮 滚动 原名 复制", "list replace keys",
                    P("三种布局", "上下对比：原名和新名上下排列。左右换行：两列完整显示。同步滚动：名字单行显示，拖动底部滑块或按住 Shift 滚动鼠标滚轮，所有行一起横向滚动。"),
                    P("变化高亮", "原名中被删除的字符标红并加删除线，新名中新增的字符以强调色显示。未变化或有异常的项目显示普通文字。"),
                    P("从原名中取字", "原名可以拖选：Ctrl+C 复制选中文字；在普通文本的查找替换中，Ctrl+F 把选中文字填入「查找」。右键可复制完整原名。")),

                Page("replace", Tools, "查找替换", "把主名中的文字换成别的内容，「替换成」留空即删除。默认不改扩展名。",
                    "替换 删除 查找 位置 扩展名", "regex insert templates",
                    P("查找范围", "普通文本按文字查找。也可按位置：前 N 位、后 N 位、从第 X 位开始的 N 位，或某个定位字符之前、之后的内容或 N 位。位置从 1 开始，定位字符本身保留。"),
                    P("选项", "普通文本可忽略大小写、只替换首处；按定位字符查找时可定位最后一次出现的字符。勾选「仅替换文件扩展名」则只改扩展名（不含开头的点），替换为空会去掉扩展名，文件格式不会转换。"),
                    Try("IMG_2024_旅行.jpg", "旅拍_2024_旅行.jpg", new Rule { Kind = "replace", A = "IMG_", B = "旅拍_" }),
                    Tip("「添加替换规则」再加一条，「叠加步骤」可接上插入、编号或清理。多条规则按顺序执行，每条可单独停用。")),
                Page("regex", Tools, "正则表达式", "在查找替换的「高级选项」中勾选「使用正则表达式」，用 .NET 正则匹配主名，替换时可用 $1 引用分组。",
                    "正则 regex 分组 通配 高级", "replace clean issues",
                    Code("把「第12集」改成 E12", "查找    第(\\d+)集\n替换成  E$1"),
                    P("注意", "替换内容不能使用 $'、$` 和 $_。匹配超时会停止预览，请简化表达式。编辑区的「正则速查表」列出常用语法和分组示例。"),
                    Try("第12集 [1080p].mp4", "E12 [1080p].mp4", new Rule { Kind = "replace", Mode = 8, A = "第(\\d+)集", B = "E$1" })),
                Page("insert", Tools, "插入内容", "在主名的开头、末尾或指定位置插入固定文本、序号或文件信息，原名和扩展名都保留。",
                    "插入 前缀 后缀 日期 时间 属性 序号", "number replace templates",
                    P("内容", "固定文本原样插入；序号的设置与自动编号相同；文件信息可取所在文件夹、修改或创建时间、大小、原名、原扩展名，以及拍摄时间、设备型号、媒体时长、码率、曲目标题、艺术家、专辑，可加前后字符。时间格式默认 yyyyMMdd_HHmmss。"),
                    P("位置", "开头、末尾，或「指定位置」：跳过 X 个字符后插入，勾选「从末尾计算」则从末尾数起。超出长度时插到末尾。"),
                    Try("会议纪要.docx", "会议纪要_终版.docx", new Rule { Kind = "insert", A = "_终版", Pos = 2 }),
                    Tip("读不到的文件属性会让该项显示「需检查」。")),
                Page("number", Tools, "自动编号", "用「前面字符 + 序号 + 后面字符」替换整个主名。要保留原名，请用「插入内容 → 序号」。",
                    "编号 序号 数字 补零 字母 中文数字", "insert list issues",
                    P("编号方式", "按当前顺序编号：从开始序号起按步长递增，勾选项按列表顺序编号，可勾选「每个文件夹独立编号」。提取原名第一组或最后一组数字：原名数字加偏移量，保留原有间隔；找不到数字的项目会报错。"),
                    P("序号类型", "阿拉伯数字（固定位数 3 即 001）、中文小写或大写数字、英文小写或大写字母（1 为 a，27 为 aa）。"),
                    Try("DSC0001.jpg", "旅行_001.jpg", new Rule { Kind = "number", A = "旅行_", Width = "3" }),
                    Tip("提取数字编号时，状态栏会提示缺号和重复编号。关联文件跟随主文件，不占序号。")),
                Page("clean", Tools, "字符清理", "对主名做文字转换和批量清理，扩展名保持不变。",
                    "清理 括号 空格 大小写 繁体 简体 全角 半角 符号", "replace regex number",
                    P("文字转换", "英文转小写或大写、繁体转简体、简体转繁体、全角转半角、半角转全角。繁简和全半角转换由 Windows 完成，系统不支持时会提示。"),
                    P("清理选项", "删除括号和其中的内容（一层，含 []【】()（）{}《》）、数字、中文汉字、英文字母、标点和符号；移除或合并空格；合并重复的下划线和连字符；清除首尾空白。先转换，再按此顺序清理。"),
                    Try("【高清】 My  Video__final (1).mp4", "My Video_final.mp4", new Rule { Kind = "clean", Brackets = true, Spaces = true, Keep = true, Join = true, Trim = true }),
                    Tip("「删除标点和符号」也会删掉下划线和连字符。")),
                Page("manual", Tools, "手动编辑", "直接给出新名称：逐个编辑，或粘贴一列新名、两列对照名单。手动名称优先于所有规则。",
                    "手动 粘贴 Excel 名单 导入 导出 CSV", "list ai templates",
                    S("逐个编辑", "双击行或按 F2，输入完整文件名（含扩展名）后点「应用到预览」；「清除手动修改」恢复按规则生成。"),
                    S("粘贴一列", "每行一个新名，按可见勾选项的顺序填入，空行跳过对应项；勾选「从高亮行开始」则从高亮行填起。未勾选「新名包含扩展名」时保留原扩展名。"),
                    S("粘贴两列", "从 Excel 复制两列：左列为含扩展名的原名或完整路径，右列为新名。不要复制表头，同名文件请用完整路径。"),
                    P("导入与导出", "「导入名单」读取 UTF-8 的 TXT 或 CSV；「导出列表」保存新名（TXT）或原路径、原名、新名三列（CSV），改好后可再导入。"),
                    Tip("手动名称不能存为模板。「重置」会清除全部手动名称。")),
                Page("ai", Tools, "智能重命名", "用一句话描述要求，由 AI 生成本地规则或逐项生成新名称。结果只填入预览，仍需你确认执行。",
                    "AI 智能 模型 指令 翻译 规则", "costs model templates",
                    P("三种处理方式", "公共 AI · 生成本地规则：免费，只发送指令。自备 API · 生成本地规则：只发送指令和规则格式，不含文件名。自备 API · 逐项生成新名称：每批发送 30 个以内的文件主名，不发送路径和文件内容，全部批次核对通过后填入手动编辑。"),
                    P("发送前确认", "每次请求前都会显示发送对象和内容，确认后才发送。生成时可按 Esc 取消，原预览保留。"),
                    Tip("生成的规则可「存为模板」，之后在本机直接套用和修改，不再调用 AI。")),

                Page("templates", Batch, "规则模板", "把当前整组规则存为模板，下次一键套用。模板只保存规则和参数，不含文件、手动名称和密钥。",
                    "模板 保存 复用 导入 导出", "replace ai history",
                    S("保存", "在「模板」窗口输入名称后点「保存当前规则」；AI 生成或套用模板后，也可在编辑区直接「存为模板」。同名时会先确认是否替换。"),
                    S("套用", "选择模板后点「应用模板」，规则立即生效并刷新预览。"),
                    P("导入与导出", "「导出」把所选模板存为 .json 文件，「导入并预览」读取这样的文件并直接套用。执行过改名后，还可「载入上次执行的规则」。"),
                    Tip("手动编辑和逐项生成的名称不能存为模板。")),
                Page("history", Batch, "撤销与历史", "每次执行都会记录原名和新名，可以撤销、重新应用或核对。",
                    "撤销 历史 记录 恢复 核对 中断", "start issues templates",
                    P("撤销上次", "「撤销上次重命名」（Ctrl+Z）把最近一批改回原名，撤销后按钮变为「重新应用上次命名」。撤销前同样显示确认列表。"),
                    P("历史记录", "列出最近的批次，可展开查看每一项。「撤销该批」或「重新应用」按记录反向改名；「核对文件」只读检查记录中的文件，不做修改。"),
                    P("中断恢复", "执行中某项失败时，整批会退回原名。若程序在执行中被中断，历史记录会提示未完成的批次：请先连接原磁盘，再点「尝试恢复原名」。"),
                    Tip("文件在改名后被修改、替换或移走时，撤销会停下，以免改错文件。")),

                Page("issues", Support, "排查异常", "有问题的项目显示「需检查」，鼠标停在状态或新名上可看到原因。有异常的勾选项时不能执行。",
                    "异常 错误 重名 非法字符 失败 需检查", "list manual history",
                    P("常见原因", "目标重名：两项将得到同一名称。目标已存在：文件夹中已有该名称。含非法字符、结尾不能是空格或点、系统保留名称、名称或路径过长：新名不符合 Windows 规则。文件主名为空：规则删光了主名。父目录与内容须分批处理：文件夹和其中的项目不能同批改名。"),
                    P("处理方法", "修改规则，或取消勾选这些项目，未勾选的项目不会阻止执行。也可双击行单独编辑新名。"),
                    Tip("执行后无法核对的项目会被标出，可在历史记录中点「核对文件」。")),
                Page("settings", Support, "设置", "右上角的设置按钮打开设置窗口，点「保存设置」后生效。",
                    "设置 主题 深色 声音 右键菜单 置顶", "model import keys",
                    P("界面与声音", "主题可跟随系统、浅色或深色，标题栏按钮也能切换深浅色。交互音效可开关并调节音量。图钉按钮让窗口置顶。"),
                    P("改名后整理列表", "勾选后，改名并核对成功的项目会从列表移除，未改名的项目保留，仍可从历史记录撤销。"),
                    P("资源管理器右键菜单", "勾选后，右键菜单显示「添加到序名」。Windows 11 可从「显示更多选项」进入。移动程序前请先关闭此项。")),
                Page("model", Support, "模型配置", "自备 API 需先添加模型配置，兼容 OpenAI Chat Completions 接口。",
                    "模型 API 密钥 地址 配置", "ai costs settings",
                    S("添加配置", "填写配置名称、模型名称、API 地址和 API 密钥。地址会自动补全 /chat/completions，须使用 HTTPS（本机可用 HTTP）。"),
                    S("测试并保存", "「测试连接」只发送一条测试消息，不保存配置。保存后在智能重命名中选择要用的配置。"),
                    P("密钥保存", "密钥为当前 Windows 用户加密后保存。勾选「密钥仅本次使用，不写入磁盘」则只在本次运行中使用。")),
                Page("costs", Support, "次数与费用", "公共 AI 免费但有次数限制；自备 API 按你的服务商计费。",
                    "费用 次数 限制 免费 公共 AI", "ai model templates",
                    P("公共 AI", "每条指令最多 " + PublicPromptLimit + " 个字符，每天最多 " + PublicDailyLimit + " 次，两次生成需间隔 3 分钟。只生成通用规则，逐项改写或翻译需自备 API。"),
                    P("自备 API", "生成规则只需 1 次请求；逐项生成每 30 个文件 1 次，例如 61 个文件需要 3 次。确认窗口会显示预计次数。"),
                    Tip("套用和修改已保存的模板不消耗次数，也不产生费用。"))
            };
            internal sealed class Topic { public string Id, Group, Title, Intro, Tags, Index, Related; public Section[] Sections; }
            internal sealed class Section { public string Kind, Label, Text, Expected; public Rule[] Steps; }
            public static readonly Dictionary<string, Topic> ById = All.ToDictionary(x => x.Id);
            public static bool Has(string text, string term) { return text != null && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0; }
            /// <summary>
            /// Splitting with an empty separator array splits on any whitespace, so a blank query
            /// returns All unchanged; otherwise every term must appear in Index, and topics are
            /// ranked by summing 8 per term found in Title, 4 per term found in Tags, and 1
            /// otherwise, so one title hit plus one index-only hit scores 9; OrderByDescending is
            /// stable, so ties keep the order of All.
            /// </summary>
            public static Topic[] Search(string query)
            {
                var terms = query.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
                if (terms.Length == 0) return All;
                return All.Where(x => Array.TrueForAll(terms, t => Has(x.Index, t)))
                    .OrderByDescending(x => terms.Sum(t => Has(x.Title, t) ? 8 : Has(x.Tags, t) ? 4 : 1)).ToArray();
            }
        }
    }
}
