/*
 * Defines the nested pieces of the main Studio window. RowView and ReviewRow rebuild their content
 * whenever their DataContext changes, asking Studio to draw an Item or a ReviewEntry. Symbol draws
 * a named icon from frozen path geometry scaled to any size. EditorArea caps the editor's height,
 * and NameClip scrolls a long name sideways as a scrollbar moves. RegexGuide fills a tabbed panel
 * of clickable regex snippets. InstanceGate decides at startup whether this process runs the
 * window or hands its file list to the process that does, using a per-user mutex, a lock file
 * holding the owner's process id, and an auto-reset wake event.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace RenameStudio
{
    public partial class Studio : Window
    {
        /// <summary>
        /// Row host whose content is built by the Studio window from an Item rather than by a data
        /// template.
        /// </summary>
        public class RowView : Border
        {
            public RowView()
            {
                DataContextChanged += (s, e) =>
                {
                    Item i = e.NewValue as Item;
                    // Cleared first so that a recycled row never keeps its old content when the
                    // new DataContext is not an Item or no Studio window is available.
                    Child = null;
                    if (i != null)
                    {
                        // Rows can only be drawn once App.MainWindow holds a Studio. Until then
                        // they stay empty.
                        Studio owner = App.MainWindow as Studio;
                        if (owner != null)
                        {
                            Child = owner.RenderItem(i);
                        }
                    }
                };
            }
        }
        /// <summary>
        /// Lightweight icon element that draws its geometry directly in OnRender, with no child
        /// visuals.
        /// </summary>
        private sealed class Symbol : FrameworkElement
        {
            /// <summary>
            /// Geometry is authored on a square grid of GridSize units and scaled at draw time.
            /// Outline is stroked, and Solid is filled with the same colour.
            /// </summary>
            public sealed class Shape
            {
                public readonly Geometry Outline;
                public readonly Geometry Solid;
                public readonly double GridSize;
                public readonly double Stroke;
                public readonly bool SquareCorners;
                /// <summary>
                /// An empty or null outline or solid string leaves that part null, so only the
                /// other part is drawn. For example, "more" has only a filled part.
                /// </summary>
                public Shape(int grid, double stroke, string outline, string solid = null, bool square = false)
                {
                    GridSize = grid;
                    Stroke = stroke;
                    SquareCorners = square;
                    Outline = PathData(outline);
                    Solid = PathData(solid);
                }
            }
            /// <summary>
            /// Shared icon table keyed by the id passed to the Symbol constructor. The second
            /// argument is the stroke width in grid units, so it scales together with the icon.
            /// </summary>
            private static readonly Dictionary<string, Shape> Shapes = new Dictionary<string, Shape> {
                { "swap", new Shape(20, 1.6, "M2.25 9.15V6.25Q2.25 5.5 3 5.5H17.4M13.65 1.6L17.55 5.5L13.65 9.4M17.75 10.85V13.75Q17.75 14.5 17 14.5H2.6M6.35 18.4L2.45 14.5L6.35 10.6", null, false) },
                { "ai", new Shape(20, 1.6, "M2 7V2H7M13 18H18V13M10 3.5C10.96 7.63 12.37 9.04 16.5 10C12.37 10.96 10.96 12.37 10 16.5C9.04 12.37 7.63 10.96 3.5 10C7.63 9.04 9.04 7.63 10 3.5Z", null, true) },
                { "add", new Shape(20, 1.6, "M6.2 2.5H2.5V17.5H6.2M13.8 2.5H17.5V17.5H13.8M6 10H14M10 6V14", null, true) },
                { "num", new Shape(20, 1.6, "M2.7 6.7H18.4M1.6 13.3H17.3M8.3 1.7L5.2 18.3M14.8 1.7L11.7 18.3", null, false) },
                { "edit", new Shape(20, 1.6, "M2 6.05V2H6.05M13.95 18H18V13.95M2.55 17.45L3.4 13.2L13.92 2.68Q14.6 2 15.28 2.68L17.32 4.72Q18 5.4 17.32 6.08L6.8 16.6ZM11.8 4.8L15.2 8.2", null, true) },
                { "clean", new Shape(20, 1.6, "M6.95 17.2L2.55 12.8Q1.65 11.9 2.55 11L11 2.55Q11.9 1.65 12.8 2.55L17.45 7.2Q18.35 8.1 17.45 9L9.25 17.2ZM6.05 7.5L12.5 13.95M9.25 17.2H18.75", null, false) },
                { "fileplus", new Shape(16, 1.5, "M6.85 14.5H3.3Q2.25 14.5 2.25 13.45V2.55Q2.25 1.5 3.3 1.5H8.75L13.25 6H8.75V1.55M11.65 8.5V15M8.4 11.75H14.9", null, false) },
                { "folder", new Shape(16, 1.5, "M1.15 3.65Q1.15 2.45 2.35 2.45H6.22L8.47 4.7H13.65Q14.85 4.7 14.85 5.9V12Q14.85 13.2 13.65 13.2H2.35Q1.15 13.2 1.15 12Z", null, false) },
                { "file", new Shape(16, 1.5, "M2.5 2.5Q2.5 1.5 3.5 1.5H9L13.5 6V13.5Q13.5 14.5 12.5 14.5H3.5Q2.5 14.5 2.5 13.5ZM9 1.6V6H13.35", null, false) },
                { "templates", new Shape(16, 1.5, "M6.8 1.5H1.5V6.8M9.2 14.5H14.5V9.2M4.8 5.8H14.5M1.5 10.2H11.2", null, false) },
                { "history", new Shape(16, 1.5, "M1.45 1.55V6.05H5.85M1.66 5.98A6.52 6.52 0 1 1 1.86 10.75M8.12 4.25V8.15L11.27 10", null, false) },
                { "help", new Shape(16, 1.5, "M14.6 8A6.6 6.6 0 1 1 1.4 8A6.6 6.6 0 1 1 14.6 8ZM5.8 6.28C5.8 3.6 10.15 3.63 10.15 6.03C10.15 7.9 8 7.74 8 9.55", "M8.86 11.64a0.86 0.86 0 1 1 -1.72 0 a0.86 0.86 0 1 1 1.72 0Z", false) },
                { "pin", new Shape(16, 1.5, "M8 1.1L14.9 8M9.23 2.33L5.52 5.71L3.55 5.71L2.13 7.13L8.87 13.87L10.29 12.45V10.48L13.67 6.77M5.5 10.5L1.18 14.82", null, false) },
                { "theme", new Shape(16, 1.5, "M14.3 8A6.3 6.3 0 1 1 1.7 8A6.3 6.3 0 1 1 14.3 8Z", "M3.545 12.455L12.455 3.545A6.3 6.3 0 0 1 3.545 12.455Z", false) },
                { "settings", new Shape(16, 1.5, "M.8 4.4H4M8 4.4H15.2M.8 11.6H8M12 11.6H15.2M4 2.4H8V6.4H4ZM8 9.6H12V13.6H8Z", null, false) },
                { "search", new Shape(16, 1.5, "M11.97 6.7A5.27 5.27 0 1 1 1.43 6.7A5.27 5.27 0 1 1 11.97 6.7M10.4 10.4L14.85 14.85", null, false) },
                { "undo", new Shape(16, 1.5, "M5.8 2.57L1.5 6.7L5.8 10.83M1.8 6.7H10.35C15.92 6.7 15.92 13.75 10.35 13.75H6.8", null, false) },
                { "trash", new Shape(16, 1.5, "M.9 4.55H15.1M5.65 1.2H10.35M2.8 4.65L3.35 13.45Q3.4 14.5 4.55 14.5H11.45Q12.6 14.5 12.65 13.45L13.2 4.65M6.35 7.35V11.65M9.65 7.35V11.65", null, false) },
                { "link", new Shape(16, 1.5, "M5.26 10.74L10.74 5.26M7.1 4.18L8.78 2.5A3.34 3.34 0 1 1 13.5 7.22L11.82 8.9M8.9 11.82L7.22 13.5A3.34 3.34 0 1 1 2.5 8.78L4.18 7.1", null, false) },
                { "more", new Shape(16, 1.5, "", "M3.75 8a1.25 1.25 0 1 1 -2.5 0 a1.25 1.25 0 1 1 2.5 0ZM9.25 8a1.25 1.25 0 1 1 -2.5 0 a1.25 1.25 0 1 1 2.5 0ZM14.75 8a1.25 1.25 0 1 1 -2.5 0 a1.25 1.25 0 1 1 2.5 0Z", false) },
                { "check", new Shape(16, 1.9, "M1.5 8L6 12.4L14.5 3.65", null, false) },
                { "plus", new Shape(16, 1.5, "M8 1.5V14.5M1.5 8H14.5", null, false) },
                { "folderplus", new Shape(16, 1.5, "M7.5 13.5H2Q1 13.5 1 12.5V4Q1 3 2 3H6L8 5H14Q15 5 15 6V8M9 12H15M12 9V15", null, false) },
                { "next", new Shape(16, 1.5, "M1 8H14.1M9.4 3.4L14.1 8L9.4 12.6", null, false) },
                { "down", new Shape(16, 1.75, "M2.2 5.2L8 10.95L13.8 5.2", null, false) },
                { "right", new Shape(16, 1.75, "M5.2 2.2L10.95 8L5.2 13.8", null, false) },
                { "higher", new Shape(16, 1.5, "M8 15V1.5M2.65 6.9L8 1.5L13.35 6.9", null, false) },
                { "lower", new Shape(16, 1.5, "M8 1V14.5M2.65 9.1L8 14.5L13.35 9.1", null, false) },
                { "moresteps", new Shape(16, 1.5, "M.75 2.6H14M.75 7.3H8.1M.75 12H5.7M8.1 11.5H15.1M11.6 8V15", null, false) },
                { "sort", new Shape(16, 1.5, "M.7 3.5H6.6M.7 8H5.6M.7 12.5H4.6M11.7 14.65V1.85M8.4 5.15L11.7 1.85L15 5.15", null, false) },
                { "compare", new Shape(16, 1.5, "M2.9 2H13.1Q14.1 2 14.1 3V5Q14.1 6 13.1 6H2.9Q1.9 6 1.9 5V3Q1.9 2 2.9 2ZM2.9 10H13.1Q14.1 10 14.1 11V13Q14.1 14 13.1 14H2.9Q1.9 14 1.9 13V11Q1.9 10 2.9 10Z", null, false) },
                { "reset", new Shape(16, 1.5, "M1.45 1.55V6.05H5.85M1.66 5.98A6.52 6.52 0 1 1 1.86 10.75", null, false) },
                { "minimize", new Shape(16, 1.4, "M2.2 8H13.8", null, false) },
                { "maximize", new Shape(16, 1.4, "M2.5 2.5H13.5V13.5H2.5Z", null, false) },
                { "restore", new Shape(16, 1.4, "M2 5H11V14H2ZM5 3V2H14V11H13", null, false) },
                { "remove", new Shape(16, 1.5, "M2.35 2.35L13.65 13.65M13.65 2.35L2.35 13.65", null, false) },
                { "run", new Shape(16, 1.5, "M3 3H13V13H3Z", null, false) },
                { "up", new Shape(16, 1.5, "M2.2 10.8L8 5.05L13.8 10.8", null, false) },
                { "left", new Shape(16, 1.5, "M10.8 2.2L5.05 8L10.8 13.8", null, false) },
                { "back", new Shape(16, 1.5, "M15 8H1.9M6.6 3.4L1.9 8L6.6 12.6", null, false) },
                { "info", new Shape(16, 1.5, "M14.6 8A6.6 6.6 0 1 1 1.4 8A6.6 6.6 0 1 1 14.6 8ZM8 4V5.65M8 7V11.9", null, false) },
                { "columns", new Shape(16, 1.5, "M2 2H6V14H2ZM10 2H14V14H10Z", null, false) },
                { "sync", new Shape(16, 1.5, "M1 5H15M1 11H15M4.5 1.5L1 5L4.5 8.5M11.5 7.5L15 11L11.5 14.5", null, false) },
                { "sortdesc", new Shape(16, 1.5, "M.7 3.5H4.6M.7 8H5.6M.7 12.5H6.6M11.7 1.35V14.15M8.4 10.85L11.7 14.15L15 10.85", null, false) }
            };
            private readonly Shape shape;
            private readonly Pen stroke;
            private readonly Brush fill;
            private readonly Transform scale;
            /// <summary>
            /// Frozen geometry is immutable and can be shared by every Symbol drawing the same
            /// icon.
            /// </summary>
            internal static Geometry PathData(string value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    return null;
                }
                Geometry g = Geometry.Parse(value);
                g.Freeze();
                return g;
            }
            /// <summary>
            /// The id must be a key of Shapes, or the lookup throws KeyNotFoundException. The scale
            /// maps the shape's grid onto size: a 16-unit icon drawn at size 20 is scaled by 1.25
            /// on both axes.
            /// </summary>
            public Symbol(string id, double size, string color)
            {
                Width = Height = size;
                VerticalAlignment = VerticalAlignment.Center;
                HorizontalAlignment = HorizontalAlignment.Center;
                shape = Shapes[id];
                fill = BrushOf(color);
                stroke = new Pen(fill, shape.Stroke)
                {
                    LineJoin = shape.SquareCorners ? PenLineJoin.Miter : PenLineJoin.Round
                };
                stroke.Freeze();
                scale = new ScaleTransform(size / shape.GridSize, size / shape.GridSize);
                scale.Freeze();
            }
            protected override void OnRender(DrawingContext dc)
            {
                // The transform scales the pen width along with the path, so stroke thickness
                // stays proportional to the icon size.
                dc.PushTransform(scale);
                if (shape.Outline != null)
                {
                    dc.DrawGeometry(null, stroke, shape.Outline);
                }
                if (shape.Solid != null)
                {
                    dc.DrawGeometry(fill, null, shape.Solid);
                }
                dc.Pop();
            }
        }
        /// <summary>
        /// Gives its child a height derived from the space it is offered instead of the full
        /// constraint.
        /// </summary>
        private sealed class EditorArea : Decorator
        {
            public FrameworkElement FilterNotice;
            protected override Size MeasureOverride(Size constraint)
            {
                // Reserves 216 units of the constraint for surrounding content while FilterNotice
                // is visible, otherwise 192. The rest is clamped to 150–340. Example: constraint
                // height 500 with the notice hidden gives 308, and 300 with it visible gives 84,
                // which is raised to 150. FilterNotice must be set before the first measure, or
                // this dereference fails.
                double chrome = FilterNotice.Visibility == Visibility.Visible ? 216 : 192;
                double height = Math.Max(150, Math.Min(340, constraint.Height - chrome));
                return base.MeasureOverride(new Size(constraint.Width, height));
            }
        }
        /// <summary>
        /// One row of the review list, carrying the Change to show, its Index and the ShowFolder
        /// flag.
        /// </summary>
        private sealed class ReviewEntry
        {
            internal int Index;
            internal Change Move;
            internal bool ShowFolder;
        }
        /// <summary>
        /// Review list row whose content comes from DrawReviewRow, which must be a static member of
        /// Studio because it is called here without an instance.
        /// </summary>
        public sealed class ReviewRow : Border
        {
            public ReviewRow()
            {
                DataContextChanged += delegate(object sender, DependencyPropertyChangedEventArgs e)
                {
                    ReviewEntry entry = e.NewValue as ReviewEntry;
                    Child = entry == null ? null : DrawReviewRow(entry);
                };
            }
        }
        /// <summary>
        /// Ownership takes two locks: the mutex, and an exclusive-write handle on window.lock. The
        /// handle stays open until Dispose, so other processes can read the owner's id but cannot
        /// write to the file.
        /// </summary>
        private sealed class InstanceGate : IDisposable
        {
            private readonly Mutex owner;
            private readonly EventWaitHandle wake;
            private readonly string lease = Path.Combine(Disk.Home, "window.lock");
            private FileStream stream;
            private bool acquired;
            [DllImport("user32.dll")]
            private static extern bool AllowSetForegroundWindow(int pid);
            public InstanceGate()
            {
                // The session-local name includes the user's SID, so each user in a session gets
                // their own gate.
                string name = @"Local\RenameStudio." + WindowsIdentity.GetCurrent().User.Value;
                owner = new Mutex(false, name);
                // Auto-reset means a single successful WaitOne consumes the signal. Several Sets
                // before a check therefore collapse into one wake.
                wake = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Wake");
            }
            /// <summary>
            /// Returns true only when this process holds both the mutex and the lock file, and has
            /// written its process id into the file.
            /// </summary>
            private bool Claim()
            {
                if (!acquired)
                {
                    try
                    {
                        // Zero timeout polls without blocking. An abandoned mutex is still
                        // acquired by this thread, which is why that exception counts as success.
                        acquired = owner.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        acquired = true;
                    }
                    if (!acquired)
                    {
                        return false;
                    }
                }
                try
                {
                    // Only IOExceptions whose low 16 bits equal 32 are treated as "another owner";
                    // any other failure propagates to the caller. The mutex stays held in that
                    // case, and acquired stays true, so Dispose still releases it.
                    stream = File.Open(lease, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                }
                catch (IOException error) when ((error.HResult & 0xFFFF) == 32)
                {
                    return false;
                }
                byte[] id;
                using (Process self = Process.GetCurrentProcess())
                {
                    id = BitConverter.GetBytes(self.Id);
                }
                // Writes the 4-byte id, then truncates the file to exactly those bytes so nothing
                // from earlier content follows it.
                stream.Write(id, 0, id.Length);
                stream.SetLength(id.Length);
                stream.Flush();
                return true;
            }
            /// <summary>
            /// Returns false when this process becomes the owner and should open its own window.
            /// Otherwise it passes files to the owner, signals it, and returns true. The ref
            /// parameter is replaced with an empty array once the files are handed off, so the
            /// caller does not also process them.
            /// </summary>
            public bool Redirect(ref string[] files)
            {
                // The lock file and the inbox live under Disk.Home, so it must exist before Claim
                // opens the lease.
                Directory.CreateDirectory(Disk.Home);
                if (Claim())
                {
                    return false;
                }
                try
                {
                    // ReadWrite sharing is needed because the owner keeps its own read/write
                    // handle open. An empty file makes ReadInt32 throw EndOfStreamException, an
                    // IOException, which is ignored like any other read failure.
                    using (BinaryReader r = new BinaryReader(File.Open(lease, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        int pid = r.ReadInt32();
                        if (pid > 0)
                        {
                            // Lets the owner process bring its window to the foreground when it
                            // wakes. Without this it may not be allowed to take focus from this
                            // process.
                            AllowSetForegroundWindow(pid);
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                if (files.Length > 0)
                {
                    // Each handoff gets its own GUID-named file, so several launches in quick
                    // succession do not overwrite each other even though their wake signals merge.
                    Disk.Save(Path.Combine(Inbox, Guid.NewGuid().ToString() + ".json"), files);
                    files = Array.Empty<string>();
                }
                // The second Claim returns true only if ownership is now free. In that case this
                // process runs the window itself, with files already emptied.
                wake.Set();
                return !Claim();
            }
            /// <summary>
            /// Non-blocking poll that also consumes the pending signal.
            /// </summary>
            public bool Woken()
            {
                return wake.WaitOne(0);
            }
            public void Dispose()
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
                // ReleaseMutex throws when the mutex is not owned, and it must run on the thread
                // that acquired it.
                if (acquired)
                {
                    owner.ReleaseMutex();
                }
                owner.Dispose();
                wake.Dispose();
            }
        }
        private sealed partial class RegexGuide
        {
            /// <summary>
            /// Tab captions, indexed by the same position as Tabs, so Tabs must not hold more than
            /// three entries.
            /// </summary>
            private static readonly string[] labels = { "常用语法", "文件名示例", "分组替换" };
            /// <summary>
            /// Builds one snippet button. Clicking it inserts token into the pattern box, or into
            /// the replacement box when toReplacement is set. codeWidth and textWidth size the two
            /// columns of its content. Tag keeps the raw token, and the automation name lets screen
            /// readers announce the meaning and the token.
            /// </summary>
            private Button Entry(string token, string meaning, string detail, bool toReplacement = false, int codeWidth = 48, int textWidth = 65)
            {
                TextBox field = toReplacement ? replacement : pattern;
                Button b = Btn("", delegate
                {
                    Insert(field, token);
                }, null, "", null, "paste");
                b.MinHeight = 25;
                b.Padding = M(2, 2, 2, 2);
                b.Tag = token;
                b.Content = GridOf(codeWidth + " " + textWidth, Code(token), T(meaning, 12, "ink", false));
                b.ToolTip = detail + "\n点击插入「" + (toReplacement ? "替换成" : "正则表达式") + "」";
                AutomationProperties.SetName(b, meaning + "，插入 " + token);
                return b;
            }
            /// <summary>
            /// Rebuilds the guide for page 0, 1 or 2: it restyles every tab, highlights the
            /// selected one, and replaces all content under entries.
            /// </summary>
            private void Page(int page)
            {
                for (int i = 0; i < Tabs.Length; i++)
                {
                    Tabs[i].Background = BrushOf(i == page ? "soft" : "faint");
                    Tabs[i].Content = T(labels[i], 12, i == page ? "accent" : "sub", i == page);
                }
                entries.Children.Clear();
                // Column counts match each page's button count. Page 0's 12 entries fill 2 rows of
                // 6, and page 1's 6 examples fill 2 rows of 3. Page 2 lays out its pairs directly
                // and never adds this grid.
                UniformGrid tiles = new UniformGrid { Columns = page == 0 ? 6 : page == 1 ? 3 : 2 };
                // On page 2 each pair gets its own row with a 4-unit gap. On the other pages both
                // buttons flow into the shared tiles grid.
                Action<Button, Button> Pair = delegate(Button left, Button right)
                {
                    if (page == 2)
                    {
                        entries.Children.Add(GridOf("* 4 *", left, null, right));
                        return;
                    }
                    tiles.Children.Add(left);
                    tiles.Children.Add(right);
                };
                Action<string, string, string> Example = delegate(string token, string sample, string detail)
                {
                    tiles.Children.Add(Entry(token, sample, detail, false, 134, 104));
                };
                // The grid is added before it is filled. Later additions to tiles still appear
                // because the grid is already in the visual tree.
                if (page != 2)
                {
                    entries.Children.Add(tiles);
                }
                if (page == 0)
                {
                    Pair(Entry("\\d+", "连续数字", "匹配 7、10、2026"), Entry("\\d{2}", "两位数字", "匹配 01、23 等两个连续数字"));
                    Pair(Entry("\\.", "英文句点", "只匹配 . 本身"), Entry(".", "任意字符", "除换行符外的单个字符"));
                    Pair(Entry("\\s+", "空白字符", "匹配一处或多处连续空白"), Entry("[a-z]", "小写字母", "匹配 a 到 z 之间的一个字母"));
                    Pair(Entry("^", "开头", "例如 ^IMG_ 匹配开头的 IMG_"), Entry("$", "末尾", "例如 _old$ 匹配结尾的 _old"));
                    Pair(Entry("+", "一次以上", "前一项出现至少一次，如 a+"), Entry("*", "零次以上", "前一项出现任意次，如 a*"));
                    Pair(Entry("?", "可选一次", "前一项出现零次或一次，如 -?"), Entry("|", "或者", "例如 png|jpg 匹配其中任意一项"));
                    caption.Text = "点击插入查找框，悬停查看用法。";
                }
                else if (page == 1)
                {
                    Example("\\.Episode\\.\\d+\\.", ".Episode.10.", "匹配带英文句点的集数，可在「替换成」中填入 -");
                    Example("^IMG_", "IMG_ 前缀", "匹配开头的 IMG_，留空替换即可移除");
                    Example("[-_ ]+", "-、_、空格", "匹配连续分隔符，可统一替换为一个短横线");
                    Example("\\[[^\\]]*\\]", "[高清]", "匹配一对英文方括号及其中的内容");
                    Example("\\d{4}-\\d{2}-\\d{2}", "2026-12-12", "按年、月、日的位数匹配，不校验日期");
                    Example("\\(\\d+\\)$", "(2) 后缀", "匹配文件主名末尾括号中的编号及括号");
                    caption.Text = "点击插入左侧正则，右侧为示例。";
                }
                else
                {
                    Pair(Entry("(\\d+)", "捕获数字", "捕获一个或多个数字，按括号顺序编号"), Entry("(.+?)", "捕获文本", "尽可能少地匹配至少一个字符，通常配合后续条件"));
                    Pair(Entry("$1", "第 1 组", "引用第一组括号捕获的内容", true), Entry("$2", "第 2 组", "引用第二组括号捕获的内容", true));
                    Pair(Entry("$&", "整段匹配", "保留整个匹配结果", true), Entry("$$", "美元符号", "输出一个普通的 $", true));
                    // After the group and reference pairs, a separator and one worked example join
                    // a pattern button with a replacement button. Both insert their token when
                    // clicked.
                    entries.Children.Add(Margin(Line(), 0, 5, 0, 5));
                    entries.Children.Add(Row(Entry("第(\\d+)集", "", "匹配集数，捕获数字", false, 78, 0), T("   →   ", 12, "muted", false), Entry("EP$1", "", "引用捕获的集数", true, 58, 0)));
                    caption.Text = "第一行插入查找框，其余分组引用插入替换框。示例效果    第12集  →  EP12";
                }
            }
        }
        /// <summary>
        /// Shows a single line of text at its natural width inside a narrower slot, shifting it
        /// left as the bound scrollbar moves.
        /// </summary>
        private sealed class NameClip : Decorator
        {
            /// <summary>
            /// AffectsArrange re-runs ArrangeOverride on every scrollbar change, without
            /// re-measuring.
            /// </summary>
            private static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(double), typeof(NameClip), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));
            public NameClip(FrameworkElement text, ScrollBar bar)
            {
                Child = text;
                ClipToBounds = true;
                SetBinding(ProgressProperty, new Binding("Value") { Source = bar, Mode = BindingMode.OneWay });
            }

            protected override Size MeasureOverride(Size available)
            {
                // Infinite width lets the child report its full unwrapped width. The returned
                // width never exceeds the space offered.
                Child.Measure(new Size(double.PositiveInfinity, available.Height));
                return new Size(Math.Min(Child.DesiredSize.Width, available.Width), Child.DesiredSize.Height);
            }

            protected override Size ArrangeOverride(Size area)
            {
                // limit is how far the text can shift. Example: text 300.4 wide rounds up to 301;
                // in a 200-wide area limit is 101, and a bar Value of 0.25 gives offset
                // round(25.25) = 25. When the text fits, limit is 0 and the text never moves.
                double text = Math.Ceiling(Child.DesiredSize.Width);
                double limit = Math.Max(0, text - area.Width);
                double offset = Math.Round((double)GetValue(ProgressProperty) * limit);
                // The child is placed at a negative x and is at least as wide as the area.
                // ClipToBounds hides whatever falls outside.
                Child.Arrange(new Rect(-offset, 0, Math.Max(text, area.Width), area.Height));
                return area;
            }
        }
    }
}
