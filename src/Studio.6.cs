/*
 * Builds the rows and controls of the rename window. Each item becomes a grid row whose status
 * label, tone and tooltips come from its error, hidden, use, link, manual and changed fields, and
 * cfg.NameLayout picks between a stacked layout and side-by-side columns. A collapsed scroll-bar
 * panel, stored in nameScroll, takes mouse-wheel input on the list: Shift+wheel moves the bar in
 * layout 2, and other wheel input over an original name is re-raised on that name's parent. Static
 * geometries and icon-button helpers serve the window chrome, and Handbook filters and ranks help
 * topics by a whitespace-separated query.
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

	            int order;
	            // A numeric Info is zero-padded to two digits, so 7 shows as "07" and 123 stays
	            // "123"; text that does not parse is shown unchanged.
	            var number = T(int.TryParse(f.Info, out order) ? order.ToString("00") : f.Info, 13, "sub");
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
	                    // Normal rows scroll the full inner virtual row rather than this nested horizontal viewer.
	                    var target = OriginalAt(e.OriginalSource);
	                    // Only wheel input whose source maps to an original-name element is
	                    // redirected; anything else keeps its default routing.
	                    var rowView = target == null ? null : System.Windows.Media.VisualTreeHelper.GetParent(target) as UIElement;
	                    if (rowView != null)
	                    {
	                        // Marking the original event handled stops the inner viewer from
	                        // taking it before the new event is raised on the parent.
	                        e.Handled = true;
	                        rowView.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = Mouse.MouseWheelEvent });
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
        /// Builds a compact square icon: no padding, a fixed 34 by 32 size, and left out of tab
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
            /// Splitting with an empty separator array splits on any whitespace, so a blank query
            /// returns All unchanged; otherwise every term must appear in Index, and topics are
            /// ranked by summing 8 per term found in Title, 4 per term found in Tags, and 1
            /// otherwise, so one title hit plus one index-only hit scores 9; OrderByDescending is
            /// stable, so ties keep the order of All.
            /// </summary>
            internal sealed class Topic { public string Id, Group, Title, Intro, Tags, Index, Related; public Section[] Sections; }
            internal sealed class Section { public string Kind, Label, Text, Expected; public Rule[] Steps; }
            public static Dictionary<string, Topic> ById { get { return All.ToDictionary(x => x.Id); } }
            public static bool Has(string text, string term) { return text != null && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0; }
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
