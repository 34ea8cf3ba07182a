/*
 * Builds a snapshot of each file or folder's path, dates, size and identity, and holds rename rule
 * settings. Metadata then reads Windows shell extended properties for a snapshot through the
 * Shell.Application COM object and formats them as text for new names. Each value is read once per
 * path, identity and field index, and the cache keeps it for later calls.
 */
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using WinForms = System.Windows.Forms;

namespace RenameStudio
{
    internal static class Metadata
    {
        /// <summary>
        /// The key includes Identity, so a different file that later takes the same path gets a
        /// fresh lookup. Nothing here removes entries.
        /// </summary>
        private static ConcurrentDictionary<string, object> cache = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Indexes from 6 up map to Engine.Props[index - 6]. If the read fails inside the delegate,
        /// nothing is cached and the next call tries again.
        /// </summary>
        public static string Get(Item item, int index, string format)
        {
            if (item.Demo || item.Folder) throw new Exception("该项目没有对应属性");
            object value = cache.GetOrAdd(item.PathName + ":" + item.Identity + ":" + index, delegate (string key)
            {
                object shell = null, folder = null, file = null;
                try
                {
                    shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                    folder = ((dynamic)shell).NameSpace(item.Dir);
                    file = ((dynamic)folder).ParseName(item.Name);
                    // A null property is cached as "", so the check below reports the field as
                    // missing on every call.
                    return ((dynamic)file).ExtendedProperty(Engine.Props[index - 6]) ?? "";
                }
                finally
                {
                    // Releases the COM objects in the reverse order they were created, even when a
                    // call above throws.
                    foreach (object com in new object[] { file, folder, shell })
                        if (com != null && Marshal.IsComObject(com)) Marshal.ReleaseComObject(com);
                }
            });
            if (String.IsNullOrWhiteSpace(value.ToString())) throw new Exception("缺少" + Engine.Fields[index]);
            if (value is DateTime date) return date.ToString(format);
            if (value is string[] items) return String.Join(", ", items);
            // The duration comes in ticks, so 36,000,000,000 ticks is "01-00-00". The hours are
            // counted in full, so 25 hours gives "25-00-00".
            if (index == 8) { var span = TimeSpan.FromTicks(Convert.ToInt64(value)); return ((long)span.TotalHours).ToString("00") + span.ToString("\\-mm\\-ss"); }
            // Bitrates are divided by 1000 using integer division, so 320500 becomes "320kbps".
            if (index == 9 || index == 10) return (Convert.ToInt64(value) / 1000).ToString() + "kbps";
            return value.ToString();
        }
    }

    public class Rule
    {
        public string SortBy = "", Kind = "replace", A = "", B = "", C = "", D = "", N = "1", X = "1", Start = "1", Width = "", Offset = "0", Step = "1";
        public bool Desc, TemplateSort;
        public int Mode, Pos, Type, Source, Meta;
        public bool Ignore, First, Ext, Disabled, Trim, Spaces, Brackets, Digits, Han, Latin, Symbols, Join, Last, Keep, ByFolder;

        /// <summary>
        /// The clone is shallow, but every field is a value type or string, so editing the copy
        /// leaves the original unchanged.
        /// </summary>
        public Rule Copy() { return (Rule)MemberwiseClone(); }
    }

    public class Item
    {
        public string PathName, Name, Dir, Stem, Ext, Next, Manual, Error = "", Link = "", Info = "";
        public bool Folder, Demo, Hidden, Use = true;
        public long Size;
        public DateTime Created, Modified;
        public string Identity, ReadError = "", FolderHint = "";

        public Item Clone() { return (Item)MemberwiseClone(); }

        public bool Changed
        {
            get { return Use && Name != Next; }
        }

        /// <summary>
        /// Passing known lets the caller reuse attributes it already has instead of reading them
        /// again.
        /// </summary>
        public static Item Make(string path, bool demo = false, FileAttributes? known = null)
        {
            // Trimming the trailing backslash makes GetFileName return a folder's own name.
            path = System.IO.Path.GetFullPath(path).TrimEnd('\\');
            // "C:\" trims to "C:", which has length 2, so drive roots are rejected here.
            if (path.Length < 3 || String.IsNullOrEmpty(System.IO.Path.GetDirectoryName(path))) throw new Exception("不支持磁盘根目录");
            string name = System.IO.Path.GetFileName(path);
            Item item = new Item { PathName = path, Dir = System.IO.Path.GetDirectoryName(path), Name = name, Next = name, Demo = demo };
            if (demo)
            {
                // Demo items get fixed dates and a fixed size, never touch the disk, and leave
                // Identity null.
                item.Modified = item.Created = new DateTime(2026, 4, 17);
                item.Size = 342200;
            }
            else
            {
                item.Folder = ((known ?? File.GetAttributes(path)) & FileAttributes.Directory) != 0;
                FileSystemInfo info = item.Folder ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("已跳过链接或重解析点");
                item.Created = info.CreationTime;
                item.Modified = info.LastWriteTime;
                if (!item.Folder) item.Size = ((FileInfo)info).Length;
                item.Identity = Disk.Id(path, item.Folder, out item.Hidden);
            }
            // A dot only at index 0, as in ".gitignore", gives no extension. "a.txt" splits into
            // Stem "a" and Ext ".txt".
            item.Ext = item.Folder || name.LastIndexOf('.') < 1 ? "" : System.IO.Path.GetExtension(name);
            item.Stem = name.Substring(0, name.Length - item.Ext.Length);
            return item;
        }
    }

    public partial class Studio
    {
        /// <summary>
        /// A second launch hands its paths to the running window through the inbox and exits. The
        /// first one creates the application with its resources, opens the window, imports the
        /// paths it was given and polls the gate for later launches while it runs.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The Explorer entry runs "<exe>" --add "%1"; every path after --add is imported.
            string[] files = args.SkipWhile(a => a != "--add").Skip(1).ToArray();
            using (var gate = new InstanceGate())
            {
                if (gate.Redirect(ref files)) return;
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                app.Resources[typeof(Window)] = new Style(typeof(Window)) { Setters = { new Setter(Control.FontFamilyProperty, new System.Windows.Media.FontFamily("Microsoft YaHei UI")) } };
                app.Resources["StudioMenu"] = new Style(typeof(ContextMenu));
                app.Resources["SoundSlider"] = new Style(typeof(Slider));
                // The list virtualizes its rows, so the template keeps the items presenter inside
                // a scroll viewer that scrolls by item container.
                app.Resources["FilePreviewTemplate"] = XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ListBox'>" +
                    "<ScrollViewer Focusable='False' CanContentScroll='True' Padding='{TemplateBinding Padding}'><ItemsPresenter/></ScrollViewer></ControlTemplate>");
                using (Stream data = typeof(Studio).Assembly.GetManifestResourceStream("Studio.Icon"))
                    icon = new System.Windows.Media.Imaging.IconBitmapDecoder(data, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                Studio window = new Studio();
                app.MainWindow = window;
                var poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                // A wake that arrives while a task runs is kept in receiving until the window is
                // free again.
                poll.Tick += delegate
                {
                    if (gate.Woken()) window.receiving = true;
                    if (window.receiving && !window.busy) { window.receiving = false; window.Receive(); }
                };
                poll.Start();
                window.Loaded += async delegate { if (files.Length > 0) await window.Import(files); };
                app.Run(window);
            }
        }
    }
}
