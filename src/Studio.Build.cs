/*
 * Builds the main window's whole visual tree in code: the header with brand and tool buttons, the
 * mode tab strip, the editor card, the file list panel and the bottom action bar. Build puts these
 * regions together, keeps the interactive ones in workControls, and ends by calling Editor and
 * Refresh once every field they read exists. BuildList makes the list panel: filter, sort and
 * layout pickers, drag reordering, a context menu built fresh on each opening, and an empty-state
 * overlay. HighlightChanges compares old and new names by text element, trimming the common prefix
 * and suffix and running an LCS over the rest. Small static helpers build the menus, dividers,
 * corner accents and toolbar buttons these builders share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using CheckBoxItem = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Forms.Clipboard;
using Control = System.Windows.Controls.Control;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using VirtualKey = System.Windows.Input.Key;
namespace RenameStudio {
    public partial class Studio : Window {
        /// <summary>
        /// Puts the body inside a 22/17/22/15 margin within a scroll viewer that fills the sheet,
        /// with a footer of the given buttons docked at the bottom.
        /// </summary>
        void DialogBody(Window dlg, UIElement body, params Button[] buttons) =>
            Sheet(dlg, Docked(null, Footer(null, buttons), Scroll(Margin((FrameworkElement)body, 22, 17, 22, 15))), null, true);
        /// <summary>
        /// Entries are added in the order passed, so separators and blank spacers appear exactly
        /// where they are listed.
        /// </summary>
        static ContextMenu NewMenu(params Control[] entries) {
            var menu = new ContextMenu { Style = (Style)App.FindResource("StudioMenu") };
            foreach (var it in entries) menu.Items.Add(it);
            return menu;
        }
        /// <summary>
        /// A click plays the cue and then runs the action. Any exception from the action is caught
        /// and its message shown through Info, so it never escapes the click handler. The shortcut
        /// is only display text and binds no key.
        /// </summary>
        static MenuItem MenuEntry(string title, Action action, string shortcut = "", string sound = "press") {
            var item = new MenuItem { Header = title, InputGestureText = shortcut };
            item.Click += (s, e) => { try { Sounds.Play(sound); action(); } catch (Exception ex) { Info(ex.Message); } };
            return item;
        }
        static void Popup(FrameworkElement host, ContextMenu menu) {
            // PlacementTarget and Placement are set before IsOpen so the menu opens below the host
            // rather than at a default position.
            menu.PlacementTarget = host; menu.Placement = PlacementMode.Bottom; menu.IsOpen = true;
        }
        static Border Divider(double height = 16) => new Border { Background = BrushOf("line"), Width = 1, Height = height };
        /// <summary>
        /// Overlays two 8×8 brand-colored brackets on the face, top-left with left and top edges
        /// and bottom-right with right and bottom edges. They are not hit-testable, so clicks still
        /// reach the face underneath. RenderTabs uses this to mark the selected mode tab.
        /// </summary>
        static FrameworkElement Corners(FrameworkElement face) {
            var t = new Grid();
            t.Children.Add(face);
            foreach (var bottom in new[] { false, true })
                t.Children.Add(new Border { Width = 8, Height = 8, BorderBrush = BrushOf("brand"),
                    BorderThickness = bottom ? M(0, 0, 2, 2) : M(2, 2, 0, 0), VerticalAlignment = bottom ? VerticalAlignment.Bottom : VerticalAlignment.Top,
                    HorizontalAlignment = bottom ? HorizontalAlignment.Right : HorizontalAlignment.Left, IsHitTestVisible = false });
            return t;
        }
        /// <summary>
        /// A glyph-and-label header button in the quiet style with the "open" cue; its padding is
        /// widened to 11/6 after it is created.
        /// </summary>
        static Button Tool(string glyph, string label, Action action, string tip = null) {
            var button = Btn(label, action, glyph, "quiet", tip, "open");
            button.Padding = M(11, 6, 11, 6);
            return button;
        }
        /// <summary>
        /// Every icon-only toolbar button is forced to 34×34 with no padding, so icons line up
        /// whatever their glyph.
        /// </summary>
        static Button ToolIcon(string glyph, string tip, Action action, string cue = "press") {
            var button = I(glyph, tip, action, cue);
            button.Padding = M(0, 0, 0, 0); button.Width = 34; button.Height = 34;
            return button;
        }
        /// <summary>
        /// The theme is applied first so every BrushOf call below picks up the current palette, and
        /// any open help windows are redrawn to match.
        /// </summary>
        void Build() {
            Theme();
            foreach (var w in OwnedWindows.OfType<HelpWindow>()) w.Draw();
            var releaseLabel = T(Release.Label, 12, "sub"); releaseLabel.Name = "ReleaseLabel";
            releaseLabel.ToolTip = "序名 · 批量重命名   " + Release.Label;
            var brand = Row(Brand("mark", 32), Margin(Brand("wordmark", 49), 9, 0, 0, 0), Margin(releaseLabel, 12, 2, 0, 0), Margin(Divider(), 19, 0, 19, 0),
                T("让杂乱的文件名变得井然有序", 13, "sub"));
            var scope = new TopBarScope { owner = this };
            var guide = scope.guide = Tool("help", "使用帮助", scope.Help, "打开使用帮助  ·  按 F1 查看当前功能");
            guide.Name = "OpenHelp";
            // The pin's icon state is synced to cfg.Pin as soon as the button exists.
            var pin = scope.pin = ToolIcon("pin", "窗口置顶", scope.TogglePin, null); scope.ShowPin();
            var history = scope.history = Tool("history", "历史记录", History, "操作历史");
            var tools = Row(
                Tool("templates", "模板", Templates), history,
                guide,
                Margin(Divider(), 10, 0, 13, 0), pin, Margin(ToolIcon("theme", dark ? "切换浅色模式" : "切换深色模式", scope.ToggleTheme, null), 4, 0, 0, 0),
                Margin(ToolIcon("settings", "设置与模型服务", scope.OpenPreferences, "open"), 4, 0, 0, 0));
            // FrameState runs on every header resize and once more at the end of Build, so the
            // frame state is right before any resize happens.
            var top = MainBar(brand, tools); top.SizeChanged += (s, e) => FrameState(this, e); top.SizeChanged += scope.BarResized;
            tabs = Row(); tabs.Margin = M(27, 0, 24, 0);
            var chips = Box(tabs, "bg", 0, 0); chips.Height = 46; chips.BorderBrush = BrushOf("line"); chips.BorderThickness = M(0, 1, 0, 1);
            var head = Box(Stack(top, chips), "panel", 0, 0);
            // card starts with no child and is kept in a field; only its bottom edge gets a line.
            card = Box(null, "panel", 0, 0); card.BorderBrush = BrushOf("line"); card.BorderThickness = M(0, 0, 0, 1);
            var panel = BuildList();
            // The scope bar is handed to the editor area as its filter notice. Showing or hiding
            // the bar changes the space the area must lay out, so every visibility change forces a
            // new measure.
            var region = scope.region = new EditorArea { Child = card, FilterNotice = scopeBar };
            scopeBar.IsVisibleChanged += scope.AreaChanged;
            var workbench = Docked(region, null, panel);
            info = T("", 13, "sub"); selected = T("", 14, "ink", true);
            undo = Btn("撤销上次重命名", UndoLatest, null, "border", null, "press"); undo.Width = 164; undo.Height = 38; UpdateUndo();
            run = Btn("执行重命名", scope.Run, null, "primary", "确认后执行  Ctrl + Enter", "press");
            run.Width = 143; run.Height = 40; ((TextBlock)run.Content).FontSize = 14;
            // Toggling related files stores the flag and re-previews, so the preview is rebuilt
            // with the new linking rule.
            var related = Tick("关联同名文件", linked, scope.Link, true);
            related.ToolTip = "仅关联已导入并勾选的同目录配套文件，如字幕、视频的 -thumb.jpg、歌词和 RAW 配套 JPG。关联项不占序号。";
            emptyStatus = Glyph("file", 16, "mid");
            readyStatus = Box(Glyph("check", 11, "accent"), "soft", 10, 0, null); readyStatus.Width = readyStatus.Height = 19;
            var status = Row(emptyStatus, readyStatus, Margin(selected, 10, 0, 0, 0), Margin(Divider(14), 16, 0, 16, 0));
            var actions = Row(Margin(related, 0, 0, 25, 0), Margin(undo, 0, 0, 13, 0), run);
            // The bar is a three-column Auto * Auto grid: status on the left, info taking the free
            // middle, and the actions on the right.
            var bar = Box(Margin(GridOf("Auto * Auto", status, Margin(info, 0, 0, 12, 0), TaskActions(actions)), 26, 0, 26, 0), "panel", 0, 0);
            bar.Height = 65; bar.BorderBrush = BrushOf("line"); bar.BorderThickness = M(0, 1, 0, 0);
            var root = Docked(head, bar, workbench); root.Background = BrushOf("panel");
            // The header tools, tab strip, workbench and action row are kept together so they can
            // be handled as one group.
            workControls = new UIElement[] { tools, chips, workbench, actions };
            Content = Box(root, "panel", 0, 0, "line");
            ((Border)Content).Tag = maximizeButton;
            FrameState(this, EventArgs.Empty);
            Editor(); Refresh();
        }
        /// <summary>
        /// Rebuilds the tab strip from Engine.Names. Each tab is named "Mode" plus its index, and
        /// the selected one gets accent colors, a bold label, a soft background and the corner
        /// brackets. modeIcons has six entries, so each index into Engine.Names must also be valid
        /// in it.
        /// </summary>
        void RenderTabs() {
            tabs.Children.Clear();
            var modeIcons = new[] { "swap", "ai", "add", "num", "edit", "clean" };
            for (int i = 0; i < Engine.Names.Length; i++) {
                // index is copied per iteration so each click lambda switches to its own mode
                // rather than the loop's final value.
                int index = i; bool picked = i == mode;
                var tab = Btn(Engine.Names[i], () => Switch(index), null, "", null, "select");
                tab.Content = Row(Glyph(modeIcons[i], 20, picked ? "accent" : "mid"), Margin(T(Engine.Names[i], 14, picked ? "accent" : "mid", picked), 8, 0, 0, 0));
                tab.Padding = M(13, 0, 13, 0); tab.MinHeight = 32; tab.Height = 32; tab.Name = "Mode" + i;
                if (picked) tab.Background = BrushOf("soft");
                tabs.Children.Add(Margin(picked ? Corners(tab) : tab, 0, 0, 14, 0));
            }
        }
        /// <summary>
        /// Lays a 16×16 glyph over the left of a borderless combo; the left padding of 29 keeps the
        /// text clear of it. The local Refresh strips every leading '按' from the label, picks the
        /// glyph for the current index (17px for "sort", 15px otherwise) and sets a tooltip. It
        /// runs once now and on each selection change.
        /// </summary>
        static FrameworkElement Picker(ComboBox combo, Func<int,string> glyph, double width) {
            combo.MinHeight = 32; combo.Padding = M(29, 0, 22, 0); combo.BorderThickness = M(0, 0, 0, 0);
            combo.Background = Brushes.Transparent; combo.Foreground = BrushOf("mid");
            var mark = new Border { Width = 16, Height = 16, Margin = M(6, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false };
            var view = new Grid { Width = width, VerticalAlignment = VerticalAlignment.Center };
            view.Children.Add(combo); view.Children.Add(mark);
            void Refresh() {
                // With no selection the label is empty, so the tooltip is cleared, but glyph is
                // still called with -1. For the sort picker, -1 % 2 is -1, which gives "sort".
                var label = combo.SelectedIndex < 0 ? "" : combo.Items[combo.SelectedIndex].ToString().TrimStart('按');
                mark.Child = Glyph(glyph(combo.SelectedIndex), glyph(combo.SelectedIndex)=="sort"?17:15, "sub");
                mark.ToolTip = string.IsNullOrEmpty(label) ? null : "排序：" + label;
            }
            Refresh();
            combo.SelectionChanged += (s, e) => Refresh();
            // The picker shows the soft background only while its combo has keyboard focus.
            var scope = new PickerScope { mark = mark, glyph = glyph, combo = combo, view = view };
            combo.GotKeyboardFocus += scope.FocusIn;
            combo.LostKeyboardFocus += scope.FocusOut;
            return view;
        }
        Grid BuildList() {
            // Each edit of the search box refilters the list.
            var scope = new ListScope { owner = this };
            search = Text(filter, "筛选文件名", scope.Filter);
            search.Width = 135; search.MinHeight = 32; search.Height = 32; search.Padding = M(34, 4, 8, 4);
            search.Background = BrushOf("bg"); search.BorderBrush = Brushes.Transparent;
            var lens = Margin(Glyph("search", 16, "sub"), 11, 0, 0, 0); lens.HorizontalAlignment = HorizontalAlignment.Left; lens.IsHitTestVisible = false;
            var filterControl = new Grid { VerticalAlignment = VerticalAlignment.Center }; filterControl.Children.Add(search); filterControl.Children.Add(lens);
            AutomationProperties.SetName(search, "筛选文件名");
            // The combo shows the Sorts names without the leading '按'. Changing the sort reorders
            // the list unless the order is manual.
            order = Combo(Engine.Sorts.Select(x => x.TrimStart('按')), sort, scope.Sort);
            order.ToolTip = "勾选项按完整列表的当前顺序编号，筛选仅影响显示";
            AutomationProperties.SetName(order, "文件排序");
            counter = T("0", 14, "sub");
            addFiles = Btn("添加文件", OpenFiles, "fileplus", "soft", "Ctrl + O", "press");
            addFiles.Height = 34; addFiles.Padding = M(10, 4, 10, 4);
            var more = scope.more = ToolIcon("more", "更多操作", scope.More, "open");
            var listHeading = Row(T("文件列表", 17, "ink", true), Margin(counter, 10, 0, 0, 0),
                Margin(addFiles, 23, 0, 0, 0), Margin(ToolIcon("folder", "添加文件夹或读取其中的文件", OpenFolder), 12, 0, 0, 0), Margin(ToolIcon("trash", "清空列表，不删除磁盘文件", ClearList), 4, 0, 0, 0), Margin(more, 4, 0, 0, 0));
            // Starts checked; each toggle passes the new state to CheckAll.
            checkAll = Tick("", true, scope.CheckAll, false); checkAll.ToolTip = "勾选或取消所有可见项";
            var before = scope.before = T("", 12, "sub"); var direction = scope.direction = Glyph("next", 13, "muted"); var after = scope.after = T("新文件名", 12, "sub");
            TextBlock statusHeader = Margin(T("状态", 12, "sub"), 27, 0, 0, 0);
            statusHeader.HorizontalAlignment = HorizontalAlignment.Left;
            // The header uses the same Columns layout as the rows. Its right margin adds the
            // scrollbar width plus 1 because the list's vertical scrollbar is always visible.
            var names = GridOf(Columns, Margin(checkAll, 28, 0, 0, 0), T("序号", 12, "sub"), before, direction, after, statusHeader);
            names.Margin = M(1, 0, SystemParameters.VerticalScrollBarWidth + 1, 0); names.Height = 29;
            // An out-of-range stored layout is reset to 0 before it is used as a combo index.
            if (cfg.NameLayout < 0 || cfg.NameLayout > 2) cfg.NameLayout = 0;
            // Layout 0 shows one combined name header and hides the arrow and new-name headers;
            // layouts 1 and 2 show all three.
            void NameHeaders() {
                var apart = cfg.NameLayout != 0;
                before.Text = apart ? "原文件名" : "原文件名 / 新文件名";
                Visible(direction, apart); Visible(after, apart);
            }
            scope.ShowHeader();
            // A new choice is stored, the headers are redrawn and the list is shown again so its
            // rows render in the new layout.
            layoutChoice = Combo(new[] { "上下对比", "左右换行", "同步滚动" }, cfg.NameLayout, scope.SetLayout);
            layoutChoice.ToolTip = "上下对比 · 每个文件独立分组\n左右换行 · 两列完整显示\n同步滚动 · 拖动底部滑块或按住 Shift 滚动鼠标滚轮";
            AutomationProperties.SetName(layoutChoice, "文件名对比方式");
            // Odd sort indexes get the descending icon and even ones the ascending icon; for
            // example, index 3 shows "sortdesc".
            var sorting = scope.sorting = Picker(order, i => i % 2 == 1 ? "sortdesc" : "sort", 110);
            void SortTip() { var picked = order.Items[order.SelectedIndex].ToString(); sorting.ToolTip = order.SelectedIndex == 0 ? null : picked; }
            SortTip();
            order.SelectionChanged += (s, e) => SortTip();
            order.SelectionChanged += scope.OrderChanged;
            scope.FitSorting();
            // Index 2 shows the sync icon, 1 the columns icon and anything else the compare icon.
            var layoutPicker = Picker(layoutChoice, i => i == 2 ? "sync" : i == 1 ? "columns" : "compare", 112);
            listTools = Row(sorting, ToolIcon("higher", "上移", scope.Up, "reorder"), ToolIcon("lower", "下移", scope.Down, "reorder"),
                Margin(Divider(), 10, 0, 13, 0), layoutPicker,
                Margin(filterControl, 12, 0, 0, 0));
            var tasks = GridOf("Auto * Auto", listHeading, null, listTools); tasks.Height = 58;
            counter.MaxWidth = 74;
            scopeLabel = T("", 12, "sub");
            keepVisible = Btn("仅保留可见勾选", KeepVisible, null, "link", "取消筛选范围外的勾选并重新预览，编号可能改变。", "press");
            // The scope bar holds the scope text, the keep-visible action and a clear-filter link.
            // It starts hidden.
            scopeBar = Margin(Box(GridOf("* Auto Auto", Margin(scopeLabel, 12, 0, 0, 0),
                keepVisible, Btn("清除筛选", scope.ClearSearch, null, "link", null, "press")), "faint", 3, 0), 28, 0, 28, 10);
            Visible(scopeBar, false);
            columnHeader = Stack(Line(), Box(names, "faint", 0, 0), Line());
            var all = Stack(Margin(tasks, 28, 0, 28, 0), scopeBar, columnHeader);
            var listArea = new Grid();
            // Extended selection lets Shift and Ctrl pick several rows. The horizontal scrollbar
            // is disabled so rows get the viewport's width.
            list = new ListBox { SelectionMode = SelectionMode.Extended, BorderThickness = new Thickness(0),
                Background = Brushes.Transparent, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
            list.Template = (ControlTemplate)App.FindResource("FilePreviewTemplate");
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            // With recycling, RowView containers are reused for other items as the list scrolls,
            // so a row must draw only from its current DataContext. Pixel scrolling keeps tall
            // rows from jumping.
            VirtualizingPanel.SetIsVirtualizing(list, true);
            VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
            VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Pixel);
            // The name scroller is docked below the list area (see the Docked call at the end).
            scrollDock = BuildNameScroll();
            list.ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(RowView)) };
            list.MouseDoubleClick += scope.DoubleClick;
            // Walks from the hit element up to its ListBoxItem and returns that row's Item. It
            // returns null when the source is not inside a row.
            Item ItemAt(object source) => source is DependencyObject node && ItemsControl.ContainerFromElement(list, node) is ListBoxItem row ? row.DataContext as Item : null;
            // Right-clicking an unselected row makes it the only selection, so the menu acts on
            // that row. Right-clicking inside the selection keeps a multi-selection.
            list.PreviewMouseRightButtonDown += scope.RightDown;
            list.MouseRightButtonUp += scope.RightUp;
            // Every left press records the start point and the row under the mouse for a possible
            // drag; the private "SequenceInternal" format tells a reorder apart from other drops.
            list.PreviewMouseLeftButtonDown += scope.LeftDown;
            list.PreviewMouseMove += scope.DragMove;
            list.AllowDrop = true;
            // Only the private format is claimed; other data such as dropped files is left
            // unhandled here.
            list.DragOver += (s, e) => { if (e.Data.GetDataPresent("SequenceInternal")) { e.Handled = true; e.Effects = DragDropEffects.Move; } };
            list.Drop += scope.Drop;
            // Space checks or unchecks the highlighted rows.
            list.PreviewKeyDown += scope.KeyDown;
            ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Visible);
            listArea.Children.Add(list);
            // blank shares the list's grid cell and is drawn above it; it holds the empty-state
            // content.
            blank = new Grid(); listArea.Children.Add(blank);
            var pick = Btn("选择文件", OpenFiles, "fileplus", "primary", null, "press"); pick.Width = 123; pick.Height = 40;
            var empty = scope.empty = Stack(Brand("art", 224),
                Margin(T("拖入文件或文件夹", 20, "ink", true), 0, 12, 0, 7), T("也可以按 Ctrl + V 粘贴文件", 13, "sub"),
                Margin(Row(pick, Margin(Btn("试用示例", Demo, null, "link", null, "press"), 15, 0, 0, 0)), 0, 24, 0, 0));
            foreach (FrameworkElement child in empty.Children) child.HorizontalAlignment = HorizontalAlignment.Center;
            // DownOnly lets the empty-state art shrink in a small window but never grow past its
            // natural size.
            blank.Children.Add(new Viewbox { Child = empty, StretchDirection = StretchDirection.DownOnly, Stretch = System.Windows.Media.Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
            // Each child's max width is the blank width minus 190, but never below 160. A width of
            // 500 gives 310; a width of 300 gives 160.
            blank.SizeChanged += (s, e) => { foreach (FrameworkElement child in empty.Children) child.MaxWidth = Math.Max(160, blank.ActualWidth - 190); };
            blank.SizeChanged += scope.Resized;
            var content = Docked(all, scrollDock, listArea);
            return new Grid { Children = { content } };
        }
        static void HighlightChanges(OriginalName origin, TextBlock target, string oldName, string newName) => HighlightChanges(origin.Line.Inlines, target.Inlines, oldName, newName);
        /// <summary>
        /// Marks which text elements of the old name were deleted and which of the new name were
        /// inserted. Splitting by StringInfo keeps surrogate pairs and combining marks whole. For
        /// example, "photo1.jpg" to "photo01.jpg" trims the prefix "photo" and the suffix "1.jpg",
        /// leaving an empty old middle and the new "0", which is marked inserted.
        /// </summary>
        static void HighlightChanges(InlineCollection before, InlineCollection after, string oldName, string newName) {
            string[] Elements(string name) { var e=StringInfo.GetTextElementEnumerator(name); var r=new List<string>(name.Length); while (e.MoveNext()) r.Add(e.GetTextElement()); return r.ToArray(); }
            // Consecutive elements with the same flag become one Run. Deletions get the danger
            // color and a strikethrough; insertions get the accent color, semibold text and a soft
            // background.
            void Render(InlineCollection spans, string[] elements, bool[] changed, bool insertion) {
                spans.Clear();
                for (int at = 0; at < elements.Length; ) {
                    int end = at + 1; while (end < elements.Length && changed[end] == changed[at]) end++;
                    var run = new Run(string.Join("", elements, at, end - at));
                    if (changed[at]) { run.Foreground=BrushOf(insertion?"accent":"danger"); if (insertion) {run.FontWeight=FontWeights.SemiBold;run.Background=BrushOf("soft");} else run.TextDecorations=TextDecorations.Strikethrough; }
                    spans.Add(run); at = end;
                }
            }
            var oldParts = Elements(oldName); var newParts = Elements(newName);
            int left = 0, oldEnd = oldParts.Length, newEnd = newParts.Length;
            while (left < oldEnd && left < newEnd && oldParts[left] == newParts[left]) left++;
            // The suffix loop stops at left, so prefix and suffix never overlap when one name
            // contains the other.
            while (oldEnd > left && newEnd > left && oldParts[oldEnd - 1] == newParts[newEnd - 1]) { oldEnd--; newEnd--; }
            var deleted = new bool[oldParts.Length]; var inserted = new bool[newParts.Length];
            int oldAt = left, newAt = left;
            if (oldAt < oldEnd && newAt < newEnd) {
                // lcs[i, j] holds the LCS length of the middle suffixes starting at i and j. It is
                // filled from the end so each cell reads cells already computed; the extra row and
                // column stay zero. Time and memory grow with the product of the two middle
                // lengths.
                var lcs = new ushort[oldEnd - left + 1, newEnd - left + 1];
                for (int i = oldEnd - 1; i >= left; i--)
                    for (int j = newEnd - 1; j >= left; j--)
                        lcs[i - left, j - left] = oldParts[i] == newParts[j] ? (ushort)(1 + lcs[i - left + 1, j - left + 1])
                            : Math.Max(lcs[i - left + 1, j - left], lcs[i - left, j - left + 1]);
                // Equal elements advance both sides. Otherwise the walk takes the side whose skip
                // keeps the longer remaining LCS, and ties go to deleting from the old name.
                while (oldAt < oldEnd && newAt < newEnd)
                    if (oldParts[oldAt] == newParts[newAt]) { oldAt++; newAt++; }
                    else if (lcs[oldAt - left + 1, newAt - left] >= lcs[oldAt - left, newAt - left + 1]) deleted[oldAt++] = true; else inserted[newAt++] = true;
            }
            while (oldAt < oldEnd) deleted[oldAt++] = true; while (newAt < newEnd) inserted[newAt++] = true;
            // Whatever is left of either middle after the walk has no match; both collections are
            // then redrawn from the flags.
            Render(before, oldParts, deleted, false); Render(after, newParts, inserted, true);
        }
        /// <summary>
        /// Prefixes a value with a 32-wide badge. The new name gets a bold accent label and a
        /// bottom-right leaf-colored tick; the original gets a muted top-left tick. OriginalName
        /// values get no left margin, other values get 5.
        /// </summary>
        static FrameworkElement NameBand(bool newer, FrameworkElement value) {
            var label = T(newer ? "新" : "原", 12, newer ? "accent" : "sub", newer); label.HorizontalAlignment = HorizontalAlignment.Center;
            var badge = new Grid { Width = 23, Height = 21, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            badge.Children.Add(label);
            badge.Children.Add(new Border { Width = 7, Height = 7,
                BorderBrush = BrushOf(newer ? "leaf" : "muted"), BorderThickness = newer ? M(0, 0, 1, 1) : M(1, 1, 0, 0),
                VerticalAlignment = newer ? VerticalAlignment.Bottom : VerticalAlignment.Top,
                HorizontalAlignment = newer ? HorizontalAlignment.Right : HorizontalAlignment.Left });
            return GridOf("32 *", badge, Margin(value, value is OriginalName ? 0 : 5, 0, 5, 0));
        }
        /// <summary>
        /// Discards both out values and returns only the row grid.
        /// </summary>
        Grid RenderItem(Item f) => RenderItem(f, out _, out _);
    }
}
