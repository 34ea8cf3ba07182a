/*
 * Event handlers for the main window, each kept in a small nested class that holds the controls
 * and owner reference its handlers need. Most handlers change the owner's shared state (data list,
 * cfg, filter, sort, selection) and then call Refresh, ShowList or Editor to redraw. Adding files
 * runs in two background passes: first resolving root paths and attributes, then a depth-first
 * walk. Between the two passes a folder-scope prompt runs on the UI thread, but only when a root
 * is a directory. A failure on one path is recorded in a message list and the batch goes on, while
 * cancellation always propagates. Dialog handlers close their window only after their action
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace RenameStudio
{
    public partial class Studio : Window
    {
        private sealed partial class ManualScope
        {
            internal void ShowMode()
            {
                // A tab anywhere in the input switches to two-column matching by original name;
                // with no tab, lines fill the targets in order.
                bool twoColumns = owner.manualInput.Contains("\t");
                modeHint.Text = twoColumns ? "两列 · 按原名匹配" : "单列 · 按列表顺序填入";
                detail.Text = twoColumns ? "左列填含扩展名的原名或完整路径，右列填新名。不要复制表头。同名文件请用完整路径。" : "按可见勾选项的顺序填入，空行跳过对应项。手动名称优先生效。";
                // start is shown only in single-column mode.
                Visible(start, !twoColumns);
            }

            internal void SetInput(string text)
            {
                // Storing the text and then calling ShowMode keeps the hint and detail text in
                // step with the current input.
                owner.manualInput = text;
                ShowMode();
            }

            internal void FillArea()
            {
                // Puts one name per line, joined with CRLF, in the order Targets yields.
                area.Text = string.Join("\r\n", owner.Targets().Select(NameOf));
            }

            internal string NameOf(Item f)
            {
                // manualFull chooses the name with its extension; otherwise only the stem is used.
                return owner.manualFull ? f.Name : f.Stem;
            }

            internal void Paste()
            {
                // The current manualFull and manualStart settings are passed along, so the pasted
                // text is read with whatever the user last chose.
                owner.FillPaste(area.Text, owner.manualFull, owner.manualStart);
            }
        }

        private sealed class TemplatesScope
        {
            public TextBlock desc;
            public ComboBox pick;
            public Studio owner;
            public Window w;
            public TextBox title;
            public Button save;

            internal void ShowDetails()
            {
                string name = pick.SelectedItem as string;
                // With nothing selected (for example, no saved templates), a placeholder is shown.
                // Otherwise the selected name is used as the key into cfg.Templates.
                desc.Text = name != null ? owner.TemplateDetails(owner.cfg.Templates[name]) : "尚未保存模板。";
            }

            internal void PickChanged(object s, SelectionChangedEventArgs e)
            {
                ShowDetails();
            }

            internal void Apply()
            {
                string name = pick.SelectedItem as string;
                if (name != null)
                {
                    // The template name is passed along with its rules. The dialog closes only
                    // when a template was actually applied.
                    owner.SetRules(owner.cfg.Templates[name], false, name);
                    w.Close();
                }
            }

            internal void Export()
            {
                string name = pick.SelectedItem as string;
                if (name == null)
                    return;
                SaveFileDialog dialog = new SaveFileDialog { Filter = "规则模板|*.json", FileName = name };
                if (dialog.ShowDialog(w).GetValueOrDefault())
                {
                    // CheckExport runs before the write, so if it throws, no file is written and
                    // the dialog stays open.
                    owner.CheckExport(dialog.FileName);
                    Disk.Save(dialog.FileName, owner.cfg.Templates[name]);
                }
            }

            internal void Remove()
            {
                string name = pick.SelectedItem as string;
                if (name == null || !Ask("移除模板「" + name + "」？", "移除模板", w))
                    return;
                // The entry is kept so it can be put back. If cfg.Save throws, the in-memory
                // templates are restored to match what was last stored, the exception is rethrown,
                // and the window stays open.
                List<Rule> removed = owner.cfg.Templates[name];
                owner.cfg.Templates.Remove(name);
                try
                {
                    owner.cfg.Save();
                }
                catch
                {
                    owner.cfg.Templates[name] = removed;
                    throw;
                }
                w.Close();
            }

            internal void Restore()
            {
                // Applies storedRules with no template name attached.
                owner.SetRules(owner.storedRules, false, null);
                w.Close();
            }

            internal void Import()
            {
                OpenFileDialog dialog = new OpenFileDialog { Filter = "规则模板|*.json" };
                if (dialog.ShowDialog(w).GetValueOrDefault())
                {
                    // Rules loaded from a file replace the current rules without a template name,
                    // because the file is not one of the saved templates.
                    owner.SetRules((List<Rule>)Disk.Read(dialog.FileName, typeof(List<Rule>)), false, null);
                    w.Close();
                }
            }

            internal void SaveAs()
            {
                // SaveTemplate reports whether it saved. On false the dialog stays open so the
                // title can be changed.
                if (owner.SaveTemplate(title.Text, w))
                    w.Close();
            }

            internal void TitleChanged(object s, TextChangedEventArgs e)
            {
                // A title that is empty or only whitespace keeps Save disabled.
                save.IsEnabled = !string.IsNullOrWhiteSpace(title.Text);
            }
        }

        private sealed class ScopeDialog
        {
            public TextBlock note;
            public ComboBox pick;
            public FolderScope scope;
            public Window w;

            internal void ShowNote()
            {
                // The selected index picks from a fixed array of three notes. Their order must
                // match the combo's items and the scope array in Confirm; an index of -1 would
                // throw.
                note.Text = new[] { "只加入所选文件夹内的文件，跳过子目录。", "递归加入所有层级的文件，文件夹名称不变。", "只将所选文件夹加入改名列表，不展开其中的文件。" }[pick.SelectedIndex];
            }

            internal void PickChanged(object s, SelectionChangedEventArgs e)
            {
                ShowNote();
            }

            internal void Confirm()
            {
                // scope is set only here. Closing the window any other way leaves scope unchanged,
                // and Load treats a result still equal to Ask as a cancelled add.
                scope = new[] { FolderScope.Current, FolderScope.All, FolderScope.Folder }[pick.SelectedIndex];
                w.Close();
            }
        }

        private sealed class AddJob
        {
            public string[] paths;
            public List<string> bad;
            public FolderScope scope;
            public Studio owner;

            /// <summary>
            /// Resolves the roots off the UI thread, asks for a folder scope if needed, walks the
            /// roots off the UI thread, then merges the results into the owner's list on the
            /// calling context. Per-path errors collect in bad; cancellation ends the whole job.
            /// </summary>
            internal async Task Load(CancellationToken token)
            {
                AddWalk walk = new AddWalk { job = this, token = token };
                walk.roots = await Task.Run(() => walk.Roots(), walk.token);
                walk.token.ThrowIfCancellationRequested();
                // The prompt appears only when scope is still Ask and at least one root is a
                // directory. Dropping plain files never shows it.
                if (scope == FolderScope.Ask && walk.roots.Any(x => (x.Item2 & FileAttributes.Directory) != 0))
                {
                    // PauseForScope runs before the modal prompt and cancelDelay.Start after it.
                    // If the user dismisses the prompt, pendingPreview is cancelled and nothing is
                    // added.
                    owner.PauseForScope();
                    scope = owner.ChooseScope();
                    if (scope == FolderScope.Ask)
                    {
                        owner.pendingPreview.Cancel();
                        return;
                    }
                    owner.cancelDelay.Start();
                }
                List<Item> found = await Task.Run(() => walk.Walk(), walk.token);
                walk.token.ThrowIfCancellationRequested();
                if (found.Count > 0)
                {
                    // The first real add replaces demo content. It clears the list and drafts,
                    // drops the template draft, resets to a single new rule with every mode index
                    // at 0, and rebuilds the editor.
                    if (owner.demo)
                    {
                        owner.data.Clear();
                        owner.demo = false;
                        owner.drafts.Clear();
                        owner.templateDraft = null;
                        owner.rules = new List<Rule> { owner.NewRule(0) };
                        owner.mode = owner.draftMode = owner.current = 0;
                        owner.Editor();
                    }
                    owner.data.AddRange(found);
                    // MarkFolders runs over the whole merged list, not just the new items.
                    Engine.MarkFolders(owner.data);
                    // The filter and the search box are both cleared so that the newly added items
                    // are visible.
                    owner.filter = owner.search.Text = "";
                    // Sort index 8 keeps the list's own order, so new items stay appended at the
                    // end. Any other index re-sorts the whole list.
                    if (owner.sort != 8)
                        owner.data.Sort(Compare);
                    // The drop sound plays only when no path failed.
                    if (bad.Count == 0)
                        Sounds.Play("drop");
                }
            }

            internal int Compare(Item a, Item b)
            {
                return Engine.Compare(a, b, owner.sort);
            }
        }

        private sealed class AddWalk
        {
            public CancellationToken token;
            public List<(string, FileAttributes)> roots;
            public AddJob job;

            internal List<(string, FileAttributes)> Roots()
            {
                List<(string, FileAttributes)> found = new List<(string, FileAttributes)>();
                // Duplicate input paths are removed using Engine.CI before any disk access.
                foreach (string path in job.paths.Distinct(Engine.CI))
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // The full path is stored together with the attributes read now. A path
                        // whose attributes can't be read is reported in bad and left out.
                        found.Add((Path.GetFullPath(path), File.GetAttributes(path)));
                    }
                    catch (Exception ex)
                    {
                        job.bad.Add(path + " · " + ex.Message);
                    }
                }
                return found;
            }

            internal List<Item> Walk()
            {
                List<Item> found = new List<Item>();
                // known is seeded with the paths already listed, so those aren't added twice. In
                // demo mode it starts empty, because the demo list is about to be cleared.
                HashSet<string> known = new HashSet<string>(job.owner.demo ? Enumerable.Empty<string>() : job.owner.data.Select(f => f.PathName), Engine.CI);
                HashSet<string> seen = new HashSet<string>(Engine.CI);
                // The roots are pushed in reverse so that popping returns them in their original
                // order. For example, roots A and B pop A first, then A's children, then B.
                Stack<(string, FileAttributes?)> pending = new Stack<(string, FileAttributes?)>(roots.AsEnumerable().Reverse().Select(x => (x.Item1, (FileAttributes?)x.Item2)));
                while (pending.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    (string, FileAttributes?) next = pending.Pop();
                    string path = next.Item1;
                    try
                    {
                        // Trailing backslashes are trimmed so "dir\" and "dir" count as the same
                        // path in seen and known.
                        string key = path.TrimEnd('\\');
                        if (!seen.Add(key))
                            continue;
                        // Roots reuse the attributes read in Roots. Children are pushed with null
                        // and read fresh here.
                        FileAttributes attributes = next.Item2 ?? File.GetAttributes(path);
                        // A root read as a directory is read again, because the scope prompt may
                        // have waited a long time. If it has turned into a file, it is reported
                        // and skipped.
                        if (next.Item2.HasValue && (attributes & FileAttributes.Directory) != 0)
                        {
                            attributes = File.GetAttributes(path);
                            if ((attributes & FileAttributes.Directory) == 0)
                                throw new IOException("文件夹类型已变，请重新加入");
                        }
                        // Links and junctions are reported and never entered or added, which keeps
                        // the walk from following them.
                        if ((attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            job.bad.Add(path + " · 已跳过链接");
                            continue;
                        }
                        // Under Folder scope a directory is not expanded; it falls through to the
                        // else branch and is added as an item itself.
                        if ((attributes & FileAttributes.Directory) != 0 && job.scope != FolderScope.Folder)
                        {
                            // Guards against a directory reaching this point while scope is still
                            // Ask, since no scope was chosen for it.
                            if (job.scope == FolderScope.Ask)
                                throw new IOException("文件类型已变，请重新加入");
                            // Current lists only files, so subdirectories are skipped. All also
                            // lists directories, which get pushed and walked in turn.
                            IEnumerable<string> entries = job.scope == FolderScope.Current ? Directory.EnumerateFiles(path) : Directory.EnumerateFileSystemEntries(path);
                            List<string> children = new List<string>();
                            // The entries are collected first so cancellation is checked per
                            // entry, then pushed in reverse so the children pop in enumeration
                            // order.
                            foreach (string child in entries)
                            {
                                token.ThrowIfCancellationRequested();
                                children.Add(child);
                            }
                            for (int n = children.Count - 1; n >= 0; n--)
                            {
                                token.ThrowIfCancellationRequested();
                                pending.Push((children[n], null));
                            }
                        }
                        else if (known.Add(key))
                        {
                            token.ThrowIfCancellationRequested();
                            found.Add(Item.Make(path, false, attributes));
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        job.bad.Add(path + " · " + ex.Message);
                    }
                }
                return found;
            }
        }

        private sealed class TopBarScope
        {
            public Studio owner;
            public Button pin;
            public Button history;
            public Button guide;
            public EditorArea region;

            internal void Help()
            {
                OpenHelp(owner, "start");
            }

            internal void ShowPin()
            {
                // The glyph colour and the background both reflect cfg.Pin.
                pin.Content = Glyph("pin", 16, owner.cfg.Pin ? "accent" : "mid");
                pin.Background = owner.cfg.Pin ? BrushOf("soft") : Brushes.Transparent;
                string tip = owner.cfg.Pin ? "取消置顶" : "窗口置顶";
                pin.ToolTip = tip;
                // The automation name follows the tooltip, so screen readers announce the action
                // that the next click will perform.
                AutomationProperties.SetName(pin, tip);
            }

            internal void TogglePin()
            {
                owner.cfg.Pin = !owner.cfg.Pin;
                // Topmost is set from cfg.Pin right after the toggle, so the window state and the
                // setting stay in step.
                owner.Topmost = owner.cfg.Pin;
                ShowPin();
                Sounds.Play(owner.cfg.Pin ? "toggle-on" : "toggle-off");
            }

            internal void ToggleTheme()
            {
                // Toggles the stored theme: while dark it becomes 1, otherwise 2. Build then
                // recreates the window contents.
                owner.cfg.Theme = owner.dark ? 1 : 2;
                Sounds.Play(owner.cfg.Theme == 2 ? "toggle-on" : "toggle-off");
                owner.Build();
            }

            internal void OpenPreferences()
            {
                owner.Preferences(false);
            }

            internal void BarResized(object s, SizeChangedEventArgs e)
            {
                // Below 995 px of bar width the two labels are shortened. This depends on each
                // button's content being a StackPanel whose second child is a TextBlock; the casts
                // throw otherwise.
                bool narrow = e.NewSize.Width < 995;
                ((TextBlock)((StackPanel)history.Content).Children[1]).Text = narrow ? "历史" : "历史记录";
                ((TextBlock)((StackPanel)guide.Content).Children[1]).Text = narrow ? "帮助" : "使用帮助";
            }

            internal void AreaChanged(object s, DependencyPropertyChangedEventArgs e)
            {
                region.InvalidateMeasure();
            }

            internal void Run()
            {
                owner.Execute();
            }

            internal void Link(bool linked)
            {
                // Stores the linked flag before Refresh so the redraw uses the new value.
                owner.linked = linked;
                owner.Refresh();
            }
        }

        private sealed class PickerScope
        {
            public Border mark;
            public Func<int, string> glyph;
            public ComboBox combo;
            public Grid view;

            internal void ShowMark()
            {
                // The glyph delegate maps the combo's selected index to a glyph name.
                mark.Child = Glyph(glyph(combo.SelectedIndex), 16, "sub");
            }

            internal void PickChanged(object s, SelectionChangedEventArgs e)
            {
                ShowMark();
            }

            internal void FocusIn(object s, KeyboardFocusChangedEventArgs e)
            {
                // The whole view is highlighted while focus is anywhere inside it, and cleared
                // when focus leaves.
                view.Background = BrushOf("soft");
            }

            internal void FocusOut(object s, KeyboardFocusChangedEventArgs e)
            {
                view.Background = null;
            }
        }

        private sealed class ListScope
        {
            public Studio owner;
            public Button more;
            public TextBlock before;
            public FrameworkElement direction;
            public TextBlock after;
            public FrameworkElement sorting;
            public Item dragItem;
            public Point dragStart;
            public StackPanel empty;

            internal void Filter(string text)
            {
                // The filter is stored before ShowList so the list is drawn with it, and then the
                // summary bar is updated.
                owner.filter = text;
                owner.ShowList();
                owner.SummaryBar(null);
            }

            internal void Sort(int index)
            {
                // Index 8 only records the choice and keeps the current manual order. Any other
                // index sorts data in place; List.Sort is not stable, so items that compare equal
                // may swap.
                owner.sort = index;
                if (index != 8)
                    owner.data.Sort((a, b) => Engine.Compare(a, b, index));
                owner.Refresh();
            }

            internal void More()
            {
                owner.ListMenu(more);
            }

            internal void CheckAll(bool value)
            {
                // Only the items Shown returns are changed, so items hidden by the filter keep
                // their check state.
                foreach (Item item in owner.Shown())
                    item.Use = value;
                owner.Refresh();
            }

            internal void ShowHeader()
            {
                // Layout 0 shows a single comparison header spanning three columns and hides the
                // arrow and the new-name header.
                bool compare = owner.cfg.NameLayout == 0;
                before.Text = compare ? "文件名对比" : "原文件名";
                before.Margin = M(compare ? 47 : 23, 0, 0, 0);
                Grid.SetColumnSpan(before, compare ? 3 : 1);
                Visible(direction, !compare);
                Visible(after, !compare);
            }

            internal void SetLayout(int index)
            {
                owner.cfg.NameLayout = index;
                ShowHeader();
                // The shared name scroll is reset so a layout change doesn't start partly
                // scrolled.
                owner.nameScroll.Value = 0;
                owner.ShowList();
            }

            internal void FitSorting()
            {
                // Order indices 4 through 7 get a wider sort box (139 instead of 110).
                sorting.Width = owner.order.SelectedIndex >= 4 && owner.order.SelectedIndex <= 7 ? 139 : 110;
            }

            internal void OrderChanged(object s, SelectionChangedEventArgs e)
            {
                FitSorting();
            }

            internal void Up()
            {
                owner.Shift(-1);
            }

            internal void Down()
            {
                owner.Shift(1);
            }

            internal void ClearSearch()
            {
                owner.search.Clear();
            }

            internal void DoubleClick(object s, MouseButtonEventArgs e)
            {
                // Events for which OriginalAt returns a value are left to that element.
                if (OriginalAt(e.OriginalSource) != null)
                    return;
                ListBoxItem row = ItemsControl.ContainerFromElement(owner.list, e.OriginalSource as DependencyObject) as ListBoxItem;
                Item item = row?.DataContext as Item;
                // The first 42 pixels of a row don't open the editor. The same threshold applies
                // to starting a drag in LeftDown.
                if (item != null && e.GetPosition(row).X > 42)
                {
                    Sounds.Play("open");
                    owner.EditOne(item);
                }
            }

            internal void RightDown(object s, MouseButtonEventArgs e)
            {
                if (OriginalAt(e.OriginalSource) != null)
                    return;
                ListBoxItem row = ItemsControl.ContainerFromElement(owner.list, e.OriginalSource as DependencyObject) as ListBoxItem;
                // Right-clicking a row outside the selection selects only that row. Right-clicking
                // inside a multi-selection keeps it, so the menu acts on all of it.
                if (row != null && !row.IsSelected)
                    owner.list.SelectedItem = row.DataContext;
            }

            internal void RightUp(object s, MouseButtonEventArgs e)
            {
                if (OriginalAt(e.OriginalSource) == null)
                {
                    Sounds.Play("open");
                    owner.ListMenu(owner.list);
                }
            }

            internal void LeftDown(object s, MouseButtonEventArgs e)
            {
                // dragItem is cleared on every press so a stale row can't start a drag.
                dragItem = null;
                if (OriginalAt(e.OriginalSource) != null)
                    return;
                ListBoxItem row = ItemsControl.ContainerFromElement(owner.list, e.OriginalSource as DependencyObject) as ListBoxItem;
                if (row != null && e.GetPosition(row).X > 42)
                {
                    dragItem = row.DataContext as Item;
                    dragStart = e.GetPosition(owner.list);
                }
            }

            internal void DragMove(object s, MouseEventArgs e)
            {
                // A drag needs: not busy, no filter, the left button still held, and at least 9 px
                // of vertical movement. For example, pressing at Y=100 and moving to 108 does
                // nothing, while 109 starts the drag.
                if (owner.busy || dragItem == null || owner.filter != "" || e.LeftButton != MouseButtonState.Pressed || Math.Abs(e.GetPosition(owner.list).Y - dragStart.Y) < 9)
                    return;
                Item item = dragItem;
                // Clearing dragItem makes one press start at most one drag.
                dragItem = null;
                if (!owner.list.SelectedItems.Contains(item))
                    owner.list.SelectedItem = item;
                Sounds.Play("drag-start");
                // The custom format marks this as an internal reorder, so Drop ignores other
                // dragged data.
                DragDrop.DoDragDrop(owner.list, new DataObject("SequenceInternal", "move"), DragDropEffects.Move);
            }

            internal void Drop(object s, DragEventArgs e)
            {
                if (owner.busy || owner.filter != "" || !e.Data.GetDataPresent("SequenceInternal"))
                    return;
                e.Handled = true;
                ListBoxItem row = ItemsControl.ContainerFromElement(owner.list, e.OriginalSource as DependencyObject) as ListBoxItem;
                // moving keeps the selected items in list order, not in the order they were
                // selected. Dropping onto one of the moving rows does nothing.
                HashSet<Item> selected = owner.list.SelectedItems.Cast<Item>().ToHashSet();
                List<Item> moving = owner.data.Where(selected.Contains).ToList();
                Item target = row?.DataContext as Item;
                if (target != null && moving.Contains(target))
                    return;
                owner.data.RemoveAll(selected.Contains);
                // The index is taken after removal. The lower half of the target row inserts after
                // it, and with no target row the items are appended. Example: A B C D with A
                // selected, dropped on the lower half of C, gives B C D, then index 1+1=2, so the
                // result is B C A D.
                int at = target == null ? owner.data.Count : owner.data.IndexOf(target) + (e.GetPosition(row).Y > row.ActualHeight / 2 ? 1 : 0);
                owner.data.InsertRange(at, moving);
                // Switching to order 8 keeps the new manual order from being re-sorted.
                owner.order.SelectedIndex = 8;
                owner.Refresh();
                Sounds.Play("reorder");
            }

            internal void KeyDown(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Space && OriginalAt(e.OriginalSource) == null)
                {
                    Item[] items = owner.list.SelectedItems.Cast<Item>().ToArray();
                    // If any selected item is unchecked, Space checks them all; otherwise it
                    // unchecks them all.
                    bool use = items.Any(x => !x.Use);
                    foreach (Item item in items)
                        item.Use = use;
                    if (items.Length != 0)
                        Sounds.Play(use ? "check" : "uncheck");
                    // Marking the event handled stops the list's default Space handling. The sound
                    // plays only when something is selected.
                    e.Handled = true;
                    owner.Refresh();
                }
            }

            internal void Resized(object s, SizeChangedEventArgs e)
            {
                // The bottom margin is the height minus 280, clamped to the range 0 to 63. For
                // example, a height of 300 gives 20, and 400 gives 63.
                empty.Margin = M(0, 0, 0, Math.Min(63, Math.Max(0, e.NewSize.Height - 280)));
            }
        }

        private sealed class RowScope
        {
            public Item f;
            public Studio owner;

            internal void SetUse(bool use)
            {
                f.Use = use;
                owner.Refresh();
            }

            internal FrameworkElement Clip(FrameworkElement block)
            {
                // Only layout 2 wraps the block in a NameClip tied to the shared name scroll;
                // other layouts return it unchanged.
                if (owner.cfg.NameLayout != 2)
                    return block;
                return new NameClip(block, owner.nameScroll);
            }
        }

        private sealed class RecoveryScope
        {
            public Window w;
            public Studio owner;

            internal void Recover()
            {
                if (Ask("将上次中断的批次恢复到原名？", "恢复原名", w))
                {
                    // After recovery the window closes and the list is emptied before the redraw.
                    Disk.Recover();
                    w.Close();
                    owner.data.Clear();
                    owner.Refresh();
                }
            }
        }

        private sealed class UndoFileScope
        {
            public string path;
            public RecoveryScope recovery;

            internal void Undo()
            {
                // The recovery window is closed before UndoFile runs.
                recovery.w.Close();
                recovery.owner.UndoFile(path);
            }
        }

        private sealed class RecordScope
        {
            public Record entry;
            public bool? wasUndo;
            public Button more;
            public Border details;
            public UndoFileScope undoFile;

            internal void ShowHeader(bool open)
            {
                string kind;
                // Without UndoOf the record is a plain rename. Otherwise wasUndo picks the label:
                // true means undo, false means reapply, and null means reverse rename.
                if (entry.UndoOf == null)
                    kind = "重命名";
                else if (wasUndo == true)
                    kind = "撤销重命名";
                else
                    kind = wasUndo == false ? "重新应用" : "反向改名";
                string text = entry.Time + "     " + kind + " · " + entry.Moves.Count + " 项";
                more.Content = GridOf("24 *", new UIElement[] { Glyph(open ? "down" : "right", 13, "sub"), T(text, 13, "mid", false) });
                AutomationProperties.SetName(more, (open ? "收起" : "展开") + text);
            }

            internal void Toggle()
            {
                // The open state is read from the current visibility. The move list is built only
                // when opening and discarded when closing.
                bool open = details.Visibility != Visibility.Visible;
                details.Child = open ? ReviewList(entry.Moves, true) : null;
                Visible(details, open);
                ShowHeader(open);
                Sounds.Play(open ? "expand" : "collapse");
            }

            /// <summary>
            /// async void, so every failure must be caught here. Errors from Disk.Inspect become
            /// the message text shown to the user.
            /// </summary>
            internal async void Inspect()
            {
                Window w = undoFile.recovery.w;
                // The window is disabled during the check and re-enabled in finally, even on
                // error. The result is shown only if the window is still visible.
                w.IsEnabled = false;
                string result;
                try
                {
                    result = await Task.Run(() => Disk.Inspect(entry));
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
                finally
                {
                    w.IsEnabled = true;
                }
                if (w.IsVisible)
                    Prompt("核对文件", result, "知道了", true, null, w).ShowDialog();
            }
        }

        private sealed class AiScope
        {
            public Studio owner;
            public TextBox box;
            public Button task;

            internal void ChooseSource(int index)
            {
                // Index 0 sets choosePublic and index 2 sets aiNames; index 1 clears both flags.
                owner.choosePublic = index == 0;
                owner.aiNames = index == 2;
            }

            internal void SetPrompt(string value)
            {
                owner.prompt = value;
            }

            internal void Costs()
            {
                OpenHelp(owner, "costs");
            }

            internal void SetActive(int index)
            {
                owner.cfg.Active = index;
            }

            internal void OpenSettings()
            {
                owner.Preferences(true);
            }

            internal void Back()
            {
                // choosePublic is cleared before Editor redraws.
                owner.choosePublic = false;
                owner.Editor();
            }

            internal void OpenSettingsFromTask()
            {
                owner.Preferences(true);
            }
        }

        private sealed partial class PromptGuard
        {
            public TextBlock count;
            public AiScope ai;
        }
    }
}
