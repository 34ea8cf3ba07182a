/*
 * Builds the help browser window and the model-settings change check. Draw creates the search box,
 * topic list and reading pane; Filter refills the list from Handbook.Search and settles PageId;
 * Render then rebuilds the article for PageId. PageId, Matches, nav and trail are shared by these
 * steps: Navigate and the list buttons push the page being left onto trail, and GoBack pops it.
 * "try" sections run Trial, which sends one demo Item through Engine.Preview. ModelSettings
 * compares the edited fields with the saved profile and studio.cfg to report unsaved changes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;
using WinMessageBox = System.Windows.MessageBox;

namespace RenameStudio
{
public partial class Studio : Window
{
#region 搜索帮助窗口

sealed partial class HelpWindow : Window
{
    // --- 状态 ---
    readonly Dictionary<string, Button> nav = new Dictionary<string, Button>();
    /// <summary>
    /// Topics left behind, newest on top; only ids that already exist in Handbook.ById are pushed,
    /// so an unknown starting id never becomes a back target.
    /// </summary>
    readonly Stack<string> trail = new Stack<string>();
    /// <summary>
    /// Last text typed into a topic's try box, keyed by topic id, so re-rendering a page restores
    /// it instead of the sample name.
    /// </summary>
    readonly Dictionary<string, string> practice = new Dictionary<string, string>();

    /// <summary>
    /// The size is clamped to the work area: on a work area 800 wide, Width is 784 and MinWidth
    /// stays 652; on one 600 wide, Width is 584 and MinWidth drops to 584.
    /// </summary>
    public HelpWindow(string topic)
    {
        Style = (Style)App.FindResource(typeof(Window));
        Title = "序名  ·  使用帮助";
        Icon = icon.Frames.Last();
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = Math.Min(916, SystemParameters.WorkArea.Width - 16);
        Height = Math.Min(772, SystemParameters.WorkArea.Height - 18);
        MinWidth = Math.Min(652, Width);
        MinHeight = Math.Min(430, Height);
        // PageId is set before Draw, because Filter keeps it only if it is in the listed topics
        // and otherwise switches to the first match.
        PageId = topic;
        Draw();

        PreviewKeyDown += delegate(object s, KeyEventArgs e)
        {
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                Query.Focus(); Query.SelectAll();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape first clears a non-empty search; only a second press closes the window.
                if (Query.Text != "") Query.Clear();
                else Close();
            }
            else if (e.SystemKey == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt)
            {
                // With Alt held, WPF reports the arrow in SystemKey, so Key alone would not match
                // here.
                e.Handled = true; GoBack();
            }
            else if (HelpKey(e))
            {
                e.Handled = true; Navigate("keys");
            }
        };
        // The active entry can be scrolled into view only once the window exists, so this waits
        // for Loaded.
        Loaded += delegate { ShowActive(); };
    }

    // --- 界面构建 ---
    static TextBlock Paragraph(string text, string ink = "ink", double size = 13, bool bold = false)
    {
        TextBlock t = T(text, size, ink, bold);
        t.TextWrapping = TextWrapping.Wrap;
        t.TextTrimming = TextTrimming.None;
        // Line height is 1.72 times the font size, rounded up: size 13 gives 22.36, so 23.
        t.LineHeight = Math.Ceiling(size * 1.72);
        return t;
    }

    static Button Small(string label, Action act, string tip = null)
    {
        Button b = Btn(label, act, null, "link", tip, "press");
        b.Padding = M(6, 2, 6, 2); b.MinHeight = 26;
        return b;
    }

    public void Draw()
    {
        // Any search text already typed is carried into the rebuilt box, so calling Draw again
        // keeps the current filter.
        string query = Query != null ? Query.Text : "";
        Query = Text(query, "搜索帮助   Ctrl+F", null);
        Query.ToolTip = "搜索标题和正文，多个关键词用空格分开";
        AutomationProperties.SetName(Query, "搜索使用帮助");
        // The right padding of 31 leaves room for the 30-wide clear button, which shares the same
        // grid cell.
        Query.Padding = M(10, 7, 31, 7);
        clear = I("remove", "清除搜索", delegate { Query.Clear(); Query.Focus(); }, "press");
        clear.HorizontalAlignment = HorizontalAlignment.Right;
        clear.Width = 30; clear.Padding = M(0, 0, 0, 0); clear.MinHeight = 28;
        Grid box = new Grid();
        box.Children.Add(Query); box.Children.Add(clear);

        StackPanel side = Stack(
            Margin(T("主窗口按 F1 查看当前功能", 12, "sub", false), 19, 15, 8, 12),
            Margin(box, 13, 0, 13, 6));
        menu = Stack();
        sidebar = Scroll(menu);
        Border rail = Box(Docked(side, null, sidebar), "faint", 0, 0, null);

        article = Stack();
        reader = Scroll(article);
        Border divider = new Border { Background = BrushOf("divider") };
        Sheet(this, GridOf("216 1 *", rail, divider, Box(reader, "panel", 0, 0, null)), "使用帮助", true);

        Query.PreviewKeyDown += delegate(object s, KeyEventArgs e)
        {
            // Filter puts PageId into nav whenever Matches is non-empty, so this lookup finds a
            // button.
            if ((e.Key == Key.Return || e.Key == Key.Down) && Matches.Length > 0)
            { e.Handled = true; nav[PageId].Focus(); }
        };
        // Navigate raises updating while it clears the box, so the clear does not start a rebuild
        // here; Navigate then calls Filter itself.
        Query.TextChanged += delegate { if (!updating) Filter(true); };
        Filter(false);
    }

    public void Navigate(string id, bool remember = true)
    {
        // GoBack passes remember as false, so the page it returns to is not pushed again.
        if (remember && PageId != id && Handbook.ById.ContainsKey(PageId)) trail.Push(PageId);
        PageId = id;
        if (Query.Text != "")
        {
            updating = true; Query.Clear(); updating = false;
            Filter(false);
        }
        else Render();
    }

    void GoBack()
    {
        if (trail.Count > 0) Navigate(trail.Pop(), false);
    }

    /// <summary>
    /// select is true only while typing, so a new search jumps to its first match; programmatic
    /// refreshes keep the current page when they can.
    /// </summary>
    void Filter(bool select)
    {
        string q = Query.Text.Trim();
        Visible(clear, Query.Text.Length > 0);
        Matches = Handbook.Search(q);
        nav.Clear(); menu.Children.Clear();
        if (q.Length > 0)
            menu.Children.Add(Margin(T("匹配到 " + Matches.Length + " 个主题", 12, "sub", false), 21, 11, 7, 6));

        string group = "";
        foreach (Handbook.Topic t in Matches)
        {
            // A group heading is added whenever Group differs from the previous topic's, and only
            // when no query is typed.
            if (q.Length == 0 && group != t.Group)
            {
                group = t.Group;
                menu.Children.Add(Margin(T(group, 11, "sub", true), 21, 10, 3, 4));
            }
            string id = t.Id;
            Button b = Btn("", delegate
            {
                // Clicking a list entry records history directly instead of calling Navigate, so
                // the search text and filtered list stay as they are.
                if (PageId != id) trail.Push(PageId);
                PageId = id;
                Render();
            }, null, "", null, "press");
            b.MinHeight = 28; b.Padding = M(5, 3, 5, 3);
            AutomationProperties.SetName(b, t.Title);
            b.Tag = id;
            b.PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                if ((e.Key != Key.Up && e.Key != Key.Down) || Keyboard.Modifiers != ModifierKeys.None) return;
                // Arrow keys move by position in Matches: Up on the first entry returns to the
                // search box, and Down on the last is consumed but moves nowhere.
                int next = Array.IndexOf(Matches, t) + (e.Key == Key.Up ? -1 : 1);
                e.Handled = true;
                if (next < 0) Query.Focus();
                else if (next < Matches.Length) nav[Matches[next].Id].Focus();
            };
            nav[id] = b;
            menu.Children.Add(Margin(b, 11, 0, 8, 1));
        }

        // Typing a query selects Matches[0]; with an empty query PageId stays unless it is no
        // longer listed.
        if (Matches.Length != 0 && ((select && q != "") || !nav.ContainsKey(PageId))) PageId = Matches[0].Id;
        sidebar.ScrollToTop();
        Render();
    }

    // 把左侧目录中的当前主题滚动到可见处。
    void ShowActive()
    {
        Button active;
        if (!IsLoaded || !nav.TryGetValue(PageId, out active)) return;
        // If layout has not run yet, BringIntoView is retried at Loaded priority, after the
        // pending layout.
        if (active.IsArrangeValid) active.BringIntoView();
        else Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate
        {
            Button b;
            if (IsLoaded && nav.TryGetValue(PageId, out b)) b.BringIntoView();
        }));
    }

    void Render()
    {
        article.Children.Clear();
        // Example and Output are set again only if the page has a "try" section.
        Example = null; Output = null;
        back = Btn("返回", GoBack, "back", "link", "返回上一个主题  Alt+←", "back");
        reader.ScrollToTop();
        if (Matches.Length == 0)
        {
            article.Children.Add(Margin(Stack(T("没找到相关主题", 20, "ink", true),
                Margin(Paragraph("试试更短的关键词，例如「序号」「扩展名」或「撤销」。", "sub", 13, false), 0, 10, 0, 0),
                Margin(Row(Btn("清除搜索", delegate { Query.Clear(); Query.Focus(); }, null, "soft", null, "press"),
                    Btn("快速上手", delegate { Navigate("start"); }, null, "link", null, "press")), 0, 15, 0, 0)),
                30, 50, 30, 0));
            return;
        }
        foreach (KeyValuePair<string, Button> it in nav)
        {
            bool selected = it.Key == PageId;
            Button b = it.Value;
            b.Background = BrushOf(selected ? "soft" : "faint");
            // The "costs" entry is always drawn bold in the highlight colour, whether or not it is
            // selected.
            bool highlight = it.Key == "costs";
            TextBlock title = T(Handbook.ById[it.Key].Title, 13, highlight ? "helpHighlight" : selected ? "accent" : "ink", selected || highlight);
            title.Width = 156;
            b.Content = title;
        }

        Handbook.Topic t = Handbook.ById[PageId];
        StackPanel page = Stack();
        article.Children.Add(Margin(page, 29, 22, 28, 28));
        Visible(back, trail.Count > 0);
        page.Children.Add(GridOf("* Auto", Paragraph(t.Title, "ink", 22, true), back));
        page.Children.Add(Margin(Paragraph(t.Intro, "sub", 14, false), 0, 6, 0, 16));
        page.Children.Add(Line());
        // Only "step" sections advance the counter, so step, tip, step is numbered 1 then 2.
        int step = 0;
        foreach (Handbook.Section s in t.Sections)
        {
            switch (s.Kind)
            {
                case "step":
                    TextBlock number = T(++step + "", 12, "accent", true);
                    number.HorizontalAlignment = HorizontalAlignment.Center;
                    Border no = Box(number, "soft", 12, 0, null);
                    no.Width = no.Height = 24; no.VerticalAlignment = VerticalAlignment.Top;
                    page.Children.Add(Margin(GridOf("35 *", no, Stack(
                        Paragraph(s.Label, "ink", 14, true),
                        Margin(Paragraph(s.Text, "sub", 13, false), 0, 4, 0, 0))), 0, 17, 0, 0));
                    break;
                case "text":
                    page.Children.Add(Margin(Stack(
                        Paragraph(s.Label, "ink", 14, true),
                        Margin(Paragraph(s.Text, "sub", 13, false), 0, 4, 0, 0)), 0, 17, 0, 0));
                    break;
                case "tip":
                    FrameworkElement glyph = Glyph("info", 15, "accent");
                    glyph.VerticalAlignment = VerticalAlignment.Top;
                    page.Children.Add(Margin(Box(Margin(GridOf("25 *", Margin(glyph, 0, 4, 0, 0),
                        Paragraph(s.Text, "sub", 12, false)), 13, 10, 13, 10), "faint", 7, 0, null), 0, 16, 0, 0));
                    break;
                case "code":
                    TextBlock code = Paragraph(s.Text, "ink", 13, false);
                    code.FontFamily = new FontFamily("Consolas, Microsoft YaHei UI");
                    Button copy = null;
                    // copy is declared first so the click handler can change its own label.
                    copy = Small("复制", delegate
                    {
                        Clipboard.SetText(s.Text, TextDataFormat.UnicodeText);
                        copy.Content = T("已复制", 12, "accent", false);
                        // Each click starts its own timer, which puts the label back after 1.6
                        // seconds and then stops.
                        DispatcherTimer timer = new DispatcherTimer();
                        timer.Interval = TimeSpan.FromSeconds(1.6);
                        timer.Tick += delegate { timer.Stop(); copy.Content = T("复制", 13, "accent", false); };
                        timer.Start();
                    }, "复制到剪贴板");
                    page.Children.Add(Margin(Box(Margin(Stack(
                        GridOf("* Auto", T(s.Label, 12, "sub", false), copy),
                        Margin(code, 0, 2, 0, 4)), 13, 5, 9, 7), "faint", 7, 0, "divider"), 0, 12, 0, 0));
                    break;
                case "try":
                    page.Children.Add(Practice(t.Id, s));
                    break;
                case "key":
                    TextBlock key = T(s.Label, 12, "accent", true); key.HorizontalAlignment = HorizontalAlignment.Center;
                    Border border = Box(key, "soft", 6, 5, null); border.VerticalAlignment = VerticalAlignment.Top;
                    page.Children.Add(Margin(GridOf("102 16 *", border, null, Paragraph(s.Text, "sub", 13, false)), 0, 12, 0, 0));
                    break;
            }
        }

        WrapPanel links = new WrapPanel();
        links.Children.Add(Margin(T("相关主题", 12, "sub", false), 0, 5, 10, 0));
        // Related is split on single spaces, and every id must be a key in Handbook.ById, or the
        // lookup below throws.
        foreach (string id in t.Related.Split(' '))
        {
            Button b = Small(Handbook.ById[id].Title, delegate { Navigate(id); }, null);
            links.Children.Add(Margin(b, 0, 0, 5, 0));
        }
        page.Children.Add(Margin(Line(), 0, 22, 0, 11));
        page.Children.Add(links);
        // Render 在排版前同步执行，ShowActive 在未排版时延后一拍。
        ShowActive();
    }

    /// <summary>
    /// Runs a section's rename steps on one made-up file name and returns the new name, or a
    /// message with error set. error starts true so every early return counts as an error.
    /// </summary>
    public static string Trial(Handbook.Section example, string name, out bool error)
    {
        error = true;
        if (string.IsNullOrWhiteSpace(name)) return "请输入示例文件名";
        string blocked = Engine.Invalid(name, "");
        if (blocked != "") return blocked;
        // Any dot at index 1 or later counts as an extension: "a.txt" gives stem "a" and ext
        // ".txt", while ".gitignore" has no extension and stays whole as the stem.
        string ext = name.LastIndexOf('.') < 1 ? "" : Path.GetExtension(name);
        Item item = new Item { Name = name, Stem = name.Substring(0, name.Length - ext.Length), Ext = ext,
            Dir = "C:\\", PathName = "C:\\" + name, Demo = true };
        // The preview result is read back from the item itself: a non-empty Error wins, otherwise
        // Next is the new name.
        Engine.Preview(new List<Item> { item }, example.Steps.ToList(), false, CancellationToken.None, false);
        if (item.Error != "") return item.Error;
        error = false; return item.Next;
    }

    Border Practice(string id, Handbook.Section section)
    {
        string saved;
        // The box also becomes Example, and the result line becomes Output, so Render's reset
        // clears both when the page is left.
        TextBox input = Example = Text(practice.TryGetValue(id, out saved) ? saved : section.Text, "输入一个文件名", null);
        AutomationProperties.SetName(input, "示例原名");
        input.MaxLength = 255;
        TextBlock output = Output = Paragraph("", "accent", 13, true);
        TextBlock label = T("结果", 12, "sub", false);

        Action run = delegate
        {
            // The text is stored before previewing, so edits survive re-rendering even when they
            // produce an error.
            practice[id] = input.Text;
            bool bad;
            output.Text = Trial(section, input.Text, out bad);
            output.Foreground = BrushOf(bad ? "danger" : "accent");
            // The label reads 提示 on error, 未变化 when the result equals the input, and 结果 otherwise.
            label.Text = bad ? "提示" : output.Text == input.Text ? "未变化" : "结果";
        };
        input.TextChanged += delegate { run(); };
        // The first run fills the result before the panel is shown.
        run();
        // Setting Text raises TextChanged, so restoring the sample also re-runs and stores the
        // preview.
        Button reset = Small("还原示例", delegate { input.Text = section.Text; input.Focus(); input.SelectAll(); }, null);
        Grid headingRow = GridOf("* Auto", Row(T("试一试", 13, "accent", true),
            Margin(T("只在这里预览", 12, "sub", false), 10, 0, 0, 0)), reset);
        return Margin(Box(Margin(Stack(headingRow,
            Margin(GridOf("52 *", T("原名", 12, "sub", false), input), 0, 8, 0, 0),
            Margin(GridOf("52 *", label, Margin(output, 10, 0, 0, 0)), 0, 8, 0, 0)), 15, 9, 13, 13), "soft", 9, 0, null), 0, 15, 0, 0);
    }
}
#endregion
// The edited state of the settings dialog, compared with the saved settings.
sealed partial class ModelSettings
{
    // Controls of the settings form.
    public readonly CheckBox ClearCompleted, SoundOn;
    public readonly Slider Level;
    public readonly Button Listen, Create, Remove, Back, Test, Save;
    public Func<string, string, bool> Confirm;
    /// <summary>
    /// The slider value is truncated to int before comparing, so a volume of 40.7 matches a saved
    /// 40.
    /// </summary>
    bool SoundDirty
    { get {return SoundOn.IsChecked != studio.cfg.SoundEnabled || (int)Level.Value != studio.cfg.SoundVolume; } }
    readonly Studio studio;
    readonly Window window;
    /// <summary>
    /// When onlyModels is true, Unsaved ignores the sound, theme, registration and clear-completed
    /// options.
    /// </summary>
    readonly bool onlyModels, wasRegistered;
    readonly List<Provider> profiles;
    readonly ComboBox theme;
    readonly CheckBox shellMenu;
    readonly FrameworkElement existing, form, tag;
    readonly Button cancel;
    /// <summary>
    /// index is -1 while a new profile is being entered; previous then stands in for it when
    /// comparing against cfg.Active.
    /// </summary>
    int index, previous;
    bool loading, removed, committed, testing, unreadable, keyEdited;

    public int Current
    { get { return index; } }

    Provider Saved
    { get { return index >= 0 ? profiles[index] : null; } }

    // Key 以 session- 开头的是临时模型。
    bool Temporary
    { get { return Saved != null && Saved.Key != null && Saved.Key.StartsWith("session-"); } }

    // 按密钥框中是否有字符判断。
    bool HasKey
    {
        get
        {
            // Only the length is read, and the secure string is disposed right away.
            using (SecureString secret = KeyBox.SecurePassword)
            {
                return secret.Length > 0;
            }
        }
    }

    bool HasEntry
    { get { return Title.Text.Trim() != "" || Model.Text.Trim() != "" || Url.Text.Trim() != "" || HasKey; } }

    // 编辑内容与存储的对比来判断是否有改动。
    bool Modified
    {
        get
        {
            // For a saved profile each field is compared with it; the key is tracked through
            // keyEdited instead. For a new entry any typed field, or a key, counts as a change.
            return index >= 0
                ? Title.Text != Saved.Name || Model.Text != Saved.Model || Url.Text != Saved.Url || keyEdited || Session.IsChecked != Temporary
                : HasEntry;
        }
    }

    //返回值指示该设置窗口是否有未保存的更改。
    public bool Unsaved
    {
        get
        {
            // For example, with index -1, previous 2 and cfg.Active 1, the active profile differs,
            // so the result is true even if nothing was typed.
            return !(!Modified && !removed
                && (profiles.Count == 0 || (index < 0 ? previous : index) == studio.cfg.Active)
                && (onlyModels || !SoundDirty &&
                 shellMenu.IsChecked == wasRegistered && theme.SelectedIndex == studio.cfg.Theme &&
                 ClearCompleted.IsChecked == studio.cfg.ClearCompleted));
        }
    }
}
}
}
