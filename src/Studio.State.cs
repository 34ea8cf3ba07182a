/*
 * Holds the main window's shared state and its constructor, the hand-off of files from a second
 * launch, and the confirmation window that shows a rename plan before Commit runs it. The
 * constructor loads the saved settings, sizes and pins the window from them, installs the frame,
 * attaches the key handler and the drop of outside files, and builds the window. Receive reads the
 * inbox files written by InstanceGate.Redirect, imports their paths and brings the window forward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace RenameStudio
{
    public partial class Studio : Window
    {
        List<Item> data = new List<Item>();
        List<Rule> rules;
        Settings cfg;
        string filter = "";
        Dictionary<int, (List<Rule>, int)> drafts = new Dictionary<int, (List<Rule>, int)>();
        List<Rule> storedRules = new List<Rule>();
        string manualInput = "", status = "", prompt = "", lastTemplate, draftTitle = "";
        Action<string> writeClipboard = Clipboard.SetText;
        /// <summary>
        /// Second launches leave their paths here as JSON string arrays, one file each.
        /// </summary>
        static string Inbox { get { return Path.Combine(Disk.Home, "Inbox"); } }

        public Studio()
        {
            cfg = Settings.Load();
            Sounds.Configure(cfg.SoundEnabled, cfg.SoundVolume);
            rules = new List<Rule> { NewRule(0) };
            Style = (Style)App.FindResource(typeof(Window));
            Title = "序名"; Icon = icon.Frames.Last();
            Width = cfg.W; Height = cfg.H; MinWidth = 900; MinHeight = 600; Topmost = cfg.Pin;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            InstallMainFrame();
            PreviewKeyDown += Keys;
            AllowDrop = true;
            // Files dragged in from outside are imported; the list's own reorder drag is handled
            // by ListScope.Drop, which marks its event handled.
            Drop += async (s, e) => { if (!e.Handled && e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Handled = true; await Import((string[])e.Data.GetData(DataFormats.FileDrop)); } };
            Closing += (s, e) => { if (WindowState == WindowState.Normal) { cfg.W = Width; cfg.H = Height; } cfg.Save(); };
            Build();
        }

        /// <summary>
        /// Reads and deletes every inbox file, imports the paths they name and comes to the front.
        /// </summary>
        async void Receive()
        {
            var paths = new List<string>();
            if (Directory.Exists(Inbox))
                foreach (string file in Directory.GetFiles(Inbox, "*.json"))
                {
                    try { paths.AddRange((string[])Disk.Read(file, typeof(string[]))); }
                    finally { File.Delete(file); }
                }
            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (WindowState == WindowState.Minimized) ShowWindow(handle, 9);
            SetForegroundWindow(GetLastActivePopup(handle));
            if (paths.Count > 0) { Sounds.Play("receive"); await Import(paths.ToArray()); }
        }

        /// <summary>
        /// Shows the planned before and after names with the note; ShowDialog returns true only
        /// when the user confirms.
        /// </summary>
        Window Review(List<Change> changes, string note, Record record = null)
        {
            var w = Dialog(record == null ? "确认重命名" : "确认还原", 720, 590, "list");
            bool folders = changes.Select(c => Path.GetDirectoryName(c.From)).Distinct(Engine.CI).Count() > 1;
            var text = Note((record == null ? "将重命名 " + changes.Count + " 项" : "将按 " + record.Time + " 的记录还原 " + changes.Count + " 项") + note + "。确认后执行，可在历史记录中撤销。");
            var ok = Btn(record == null ? "执行重命名" : "确认还原", () => w.DialogResult = true, null, "primary", null, "press");
            Sheet(w, Docked(Margin(text, 22, 15, 22, 10), Footer(null, Btn("取消", w.Close, null, "border", null, "cancel"), ok), ReviewList(changes, folders)), null, true);
            return w;
        }

        private sealed partial class ManualScope
        {
            public Studio owner;
            public TextBox area;
            public TextBlock modeHint, detail;
            public CheckBox start;
        }

        partial class HelpWindow
        {
            TextBox Query, Example;
            TextBlock Output;
            string PageId;
            Handbook.Topic[] Matches;
            Button clear, back;
            StackPanel menu, article;
            ScrollViewer sidebar, reader;
            bool updating;
        }

        /// <summary>
        /// The language the public rules service is asked to answer in.
        /// </summary>
        static class Copy
        {
            internal const string Lang = "zh-CN";
        }
    }
}
