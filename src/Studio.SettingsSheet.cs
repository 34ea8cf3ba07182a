/*
 * Builds the settings sheet for model connections and general preferences, a read-only view of an
 * original file name, and a collapsible regex cheat sheet. ModelSettings edits a private copy of
 * the profile list. Load fills the fields while a loading flag makes the change handlers ignore
 * those edits, and Update then recomputes the heading, badge and button states. SaveChanges writes
 * the copy and preferences into the owner's cfg and rolls every value back if anything throws.
 * OriginalName sizes itself to its text when asked for a single line. RegexGuide shows and hides
 * its panel, fills the first page on first open, and handles Esc from its text boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Drawing;
using WinForms = System.Windows.Forms;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RenameStudio
{
	public partial class Studio : Window
	{
		private sealed partial class ModelSettings
		{
			/// <summary>
			/// Starts empty; Load resets ItemsSource to the current profile names on every call.
			/// </summary>
			public readonly ComboBox Pick = Combo(new string[0], -1, null);
			public readonly TextBox Title = Text("", "选填，默认使用模型名称", null);
			public readonly TextBox Model = Text("", "填入服务商提供的模型 ID", null);
			public readonly TextBox Url = Text("", "https://服务域名/v1", null);
			public readonly PasswordBox KeyBox = new PasswordBox { Height = 34, Padding = M(6d, 7d, 6d, 5d), Margin = M(3d, 0d, 3d, 0d), BorderThickness = new Thickness(0d), Background = BrushOf("panel"), Foreground = BrushOf("ink"), CaretBrush = BrushOf("accent") };
			public readonly CheckBox Session = Tick("密钥仅本次使用，不写入磁盘", false, null);
			private readonly TextBlock heading = T("", 15, "ink", true);
			private readonly TextBlock notice = Note("");
			private readonly TextBlock badge = T("", 12, "accent", true);
			private readonly TextBlock keyHint = Note("");

			/// <summary>
			/// When only is true, the theme, sound, clean-up and shell options are left out of the
			/// form and out of SaveChanges, and the sound settings are never pushed to Sounds.
			/// </summary>
			public ModelSettings(Studio owner, Window w, bool only)
			{
				studio = owner;
				window = w;
				Confirm = delegate(string message, string caption) { return Ask(message, caption, w); };
				onlyModels = only;
				// A copy, so edits and removals leave owner.cfg.Apis untouched until SaveChanges
				// succeeds.
				profiles = new List<Provider>(owner.cfg.Apis);
				theme = Combo(new[] { "跟随系统", "浅色", "深色" }, owner.cfg.Theme, null);
				// The state when the sheet opened, so SaveChanges calls Register only when the box
				// was toggled and can restore it on failure.
				wasRegistered = Registered();
				shellMenu = Tick("在资源管理器右键菜单中显示「添加到序名」", wasRegistered, null);
				ClearCompleted = Tick("改名并核对成功后，从列表移除已改名项", owner.cfg.ClearCompleted, null);
				ClearCompleted.ToolTip = "仅整理列表，未改名项保留。仍可从历史记录撤销。";
				SoundOn = new CheckBox { Content = "交互音效", IsChecked = owner.cfg.SoundEnabled, MinHeight = 24d, VerticalAlignment = VerticalAlignment.Center, ToolTip = "使用 UI SFX 的 Studio 音效。取消勾选即可静音。" };
				Level = new Slider
				{
					Minimum = 0d, Maximum = 100d, SmallChange = 1d, LargeChange = 10d, TickFrequency = 1d,
					IsSnapToTickEnabled = true, IsMoveToPointEnabled = true, Value = owner.cfg.SoundVolume,
					MinHeight = 28d, VerticalAlignment = VerticalAlignment.Center,
					Style = (Style)App.FindResource("SoundSlider"), ToolTip = "仅调整序名的音量"
				};
				System.Windows.Automation.AutomationProperties.SetName(Level, "交互音效音量");
				TextBlock percent = T("", 12, "mid", false);
				percent.TextAlignment = TextAlignment.Right;
				Listen = Btn("试听", delegate { Sounds.Play("snap"); }, null, "link", "试听添加规则的声音", null);
				// With preview true, the unsaved choice is pushed to Sounds so it can be heard at
				// once. For example, sound on at level 0 enables the slider, disables Listen and
				// shows "0%".
				Action<bool> sound = delegate(bool preview)
				{
					bool on = SoundOn.IsChecked == true;
					int level = (int)Level.Value;
					Level.IsEnabled = on;
					Listen.IsEnabled = on && level > 0;
					percent.Text = level + "%";
					percent.Foreground = BrushOf(on ? "mid" : "muted");
					if (preview && !onlyModels) Sounds.Configure(on, level);
				};
				// The first call passes false, so it only sets the control states and does not
				// touch Sounds.
				sound(false);
				SoundOn.Click += delegate { sound(true); if (SoundOn.IsChecked == true) Sounds.Play("toggle-on"); };
				Level.ValueChanged += delegate { sound(true); };
				Level.PreviewMouseLeftButtonUp += delegate { Sounds.Play("volume-change"); };
				// These keys change the slider's value, so the cue plays after keyboard changes as
				// well as mouse releases.
				Level.PreviewKeyUp += delegate(object s, System.Windows.Input.KeyEventArgs e)
				{
					if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Home || e.Key == Key.End || e.Key == Key.PageUp || e.Key == Key.PageDown)
						Sounds.Play("volume-change");
				};
				Grid soundLines = GridOf("Auto * 42 Auto", Row(SoundOn, Margin(T("Studio", 12, "sub", false), 8d, 0d, 0d, 0d)), Margin(Level, 21d, 0d, 4d, 0d), percent, Margin(Listen, 10d, 0d, 0d, 0d));
				StackPanel extras = Stack(GridOf("* 176", T("界面主题", 13, "ink", false), theme), Margin(soundLines, 0d, 10d, 0d, 0d), Margin(ClearCompleted, 0d, 8d, 0d, 0d), Margin(shellMenu, 0d, 8d, 0d, 0d), Note("Windows 11 可从「显示更多选项」进入。移动程序前请先关闭此项。"), Margin(Line(), 0d, 10d, 0d, 15d));
				Create = Btn("添加模型配置", delegate { SwitchTo(-1); }, "plus", "soft", null, "press");
				Remove = Btn("移除配置", Delete, null, "danger", null, "press");
				Back = Btn("返回已有配置", delegate { SwitchTo(previous); }, "back", "link", null, "back");
				Pick.ToolTip = "选择要编辑的配置，保存后使用所选模型";
				existing = Margin(GridOf("* 10 Auto 4 Auto", Pick, null, Create, null, Remove), 0d, 8d, 0d, 14d);
				tag = Box(Margin(badge, 8d, 4d, 8d, 4d), "soft", 5d, 0d, null);
				Grid title = GridOf("* Auto Auto", heading, tag, Back);
				TextBlock note = Note("兼容 OpenAI Chat Completions 接口，自动补全 /chat/completions。");
				Border keyBoxFrame = Box(KeyBox, "panel", 3d, 0d, "line");
				KeyBox.IsKeyboardFocusWithinChanged += delegate { keyBoxFrame.BorderBrush = BrushOf(KeyBox.IsKeyboardFocusWithin ? "accent" : "line"); };
				StackPanel key = Field("API 密钥", keyBoxFrame);
				key.Margin = M(0d, 0d, 0d, 8d);
				notice.Margin = M(0d, 7d, 0d, 0d);
				// When only is true, null takes the place of the extras block in the stack.
				form = Stack(only ? null : extras, title, Margin(note, 0d, 6d, 0d, 6d), existing, PairFields(Field("配置名称", Title), Field("模型名称", Model)), Field("API 地址", Url), key, Session, keyHint, notice);
				Test = Btn("测试连接", TestConnection, null, "border", "仅发送一条测试消息，不会保存配置", "press");
				cancel = Btn("取消", delegate { w.Close(); }, null, "link", null, "cancel");
				Save = Btn("保存设置", Commit, null, "primary", null, "press");
				Grid bottom = GridOf("Auto * Auto 8 Auto", Test, null, cancel, null, Save);
				Sheet(w, Docked(null, Stack(Line(), Margin(bottom, 22d, 12d, 22d, 12d)), Scroll(Margin(form, 22d, 16d, 22d, 12d))), null, true);
				// The loading and index checks stop the programmatic selection made by Load or by
				// SwitchTo's revert from starting another switch.
				Pick.SelectionChanged += delegate { if (!loading && Pick.SelectedIndex >= 0 && Pick.SelectedIndex != index) SwitchTo(Pick.SelectedIndex); };
				Title.TextChanged += Changed;
				Model.TextChanged += Changed;
				Url.TextChanged += Changed;
				Session.Click += Changed;
				KeyBox.ContextMenu = EditMenu(KeyBox, true);
				// keyEdited is set only for user typing, because Load assigns the password with
				// loading set. Read relies on it to decide whether to keep the stored key.
				KeyBox.PasswordChanged += delegate { if (!loading) { keyEdited = true; Changed(null, null); } };
				w.Closed += delegate
				{
					// After a save, cfg already holds the new values, so this reapplies them.
					// Otherwise it undoes any live preview.
					if (!onlyModels) Sounds.Configure(owner.cfg.SoundEnabled, owner.cfg.SoundVolume);
				};
				w.Closing += delegate (object s, System.ComponentModel.CancelEventArgs e)
				{
					// committed is set only at the end of a successful SaveChanges, so closing
					// after a save does not prompt.
					if (!committed && Unsaved && !Confirm("关闭后将丢弃本次尚未保存的修改。确定放弃吗？", "放弃未保存的修改")) e.Cancel = true;
				};
				w.PreviewKeyDown += delegate (object s, System.Windows.Input.KeyEventArgs e)
				{
					// Esc is left to an open drop-down, so the first press closes only its list.
					if (e.Key == Key.Escape && !Pick.IsDropDownOpen && !theme.IsDropDownOpen)
					{
						e.Handled = true;
						w.Close();
					}
				};
				// Clamps the active index into range. For example, Active 5 with 3 profiles loads
				// 2, a negative Active loads 0, and no profiles loads -1, the new-entry form.
				Load(profiles.Count == 0 ? -1 : Math.Min(Math.Max(owner.cfg.Active, 0), profiles.Count - 1));
			}

			/// <summary>
			/// An empty value hides the notice. A non-empty one is scrolled into view only once the
			/// window is showing.
			/// </summary>
			private void Message(string value, string color = "sub")
			{
				notice.Text = value;
				notice.Foreground = BrushOf(color);
				Visible(notice, value != "");
				if (value != "" && window.IsVisible) notice.BringIntoView();
			}

			private void Changed(object sender, RoutedEventArgs e)
			{
				if (loading) return;
				Message("", "sub");
				Update();
			}

			/// <summary>
			/// saved means an existing profile is being edited, and clean means the list is empty.
			/// Badge priority is unsaved edits, then a pending removal, then a pending switch away
			/// from cfg.Active. Save stays enabled on an empty list after a removal, so removing
			/// the last profile can still be saved.
			/// </summary>
			private void Update()
			{
				bool saved = index >= 0, clean = profiles.Count == 0;
				if (saved) heading.Text = onlyModels ? "编辑模型配置" : "智能重命名 · 编辑配置";
				else if (!clean) heading.Text = "新增模型配置";
				else heading.Text = removed ? "暂无模型配置" : onlyModels ? "添加首个模型" : "智能重命名 · 首次配置";
				keyHint.Text = Session.IsChecked == true ? "退出程序后，下一次使用此配置需要重新填写密钥。" : "密钥将由当前 Windows 账户加密保存。";
				badge.Text = Modified ? "未保存" : removed ? "移除待保存" : saved && index != studio.cfg.Active ? "切换待保存" : "";
				Visible(tag, badge.Text != "");
				Visible(Back, !saved && !clean);
				Visible(existing, saved);
				Test.IsEnabled = !testing && Model.Text.Trim() != "" && Url.Text.Trim() != "";
				Save.IsEnabled = !testing && (saved || HasEntry || (clean && (!onlyModels || removed)));
				((TextBlock)Save.Content).Text = (saved || HasEntry) ? "保存并使用" : "保存设置";
			}

			private void Load(int next)
			{
				// The finally resets loading even if a field assignment throws. previous keeps the
				// last real index for the Back button.
				loading = true;
				try
				{
					index = next;
					if (index >= 0) previous = index;
					Pick.ItemsSource = profiles.Select(delegate(Provider x) { return x.Name; }).ToArray();
					Pick.SelectedIndex = index;
					Provider p = Saved ?? new Provider();
					Title.Text = p.Name;
					Model.Text = p.Model;
					Url.Text = p.Url;
					Session.IsChecked = Temporary;
					keyEdited = false;
					unreadable = false;
					// A key that can't be unprotected leaves the box empty and sets unreadable,
					// which makes Read demand a new key.
					try { KeyBox.Password = Unprotect(p.Key); }
					catch { KeyBox.Clear(); unreadable = true; }
					Message(unreadable ? "旧密钥无法解密。请重新填写密钥，原配置仍保留。" : (Temporary && !HasKey ? "临时密钥已失效，请重新填写。" : ""), "warn");
				}
				finally { loading = false; }
				Update();
			}

			private void SwitchTo(int next)
			{
				// If the user declines, the combo goes back to the current index under loading, so
				// SelectionChanged does not re-enter.
				if (Modified && !Confirm("当前配置有未保存的内容。要放弃修改并" + (next < 0 ? "新增配置" : "切换到「" + profiles[next].Name + "」") + "吗？", "放弃未保存的修改"))
				{
					loading = true;
					try { Pick.SelectedIndex = index; } finally { loading = false; }
					return;
				}
				Load(next);
				if (next < 0) Title.Focus();
			}

			private void Delete()
			{
				// Removes the profile only from the local copy. Removing index 2 of 3 loads min(2,
				// 1) = 1, and removing the only profile loads -1.
				if (index < 0 || !Confirm("移除「" + Saved.Name + "」" + (Modified ? "及其未保存的修改" : "") + "？\n保存设置后生效，取消设置可撤回。", "移除模型配置")) return;
				profiles.RemoveAt(index);
				removed = true;
				Load(Math.Min(index, profiles.Count - 1));
				Message("已暂时移除配置。保存后生效，取消可撤回。", "warn");
			}

			/// <summary>
			/// Validates the form and builds a Provider. Each exception message is user-facing text
			/// that the callers show through Message.
			/// </summary>
			public Provider Read(bool forTest)
			{
				string model = Model.Text.Trim(), api = Url.Text.Trim(), name = Title.Text.Trim();
				if (model == "") throw new Exception("请填写模型名称。");
				if (api == "") throw new Exception("请填写 API 地址。");
				Uri uri = Address(api);
				if (name == "") name = model;
				// Name clashes with other profiles are checked case-insensitively, and the current
				// profile is excluded. With "GPT" and "Fast" saved, renaming "Fast" to "gpt" is
				// rejected.
				if (!forTest && profiles.Where(delegate(Provider x, int i) { return i != index; }).Any(delegate(Provider x) { return string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase); }) && !string.Equals(name, Saved == null ? null : Saved.Name, StringComparison.OrdinalIgnoreCase))
					throw new Exception("已有同名配置，请换一个配置名称。");
				string key = KeyBox.Password.Trim();
				if ((unreadable || (Temporary && Unprotect(Saved.Key) == "")) && key == "") throw new Exception("旧密钥不可用，请重新填写密钥。");
				if (Saved != null && !unreadable && key != "" && Address(Saved.Url).GetLeftPart(UriPartial.Authority) != uri.GetLeftPart(UriPartial.Authority) && Unprotect(Saved.Key) == key) throw new Exception("服务地址已变更，请先清空旧密钥，再填写新服务的密钥。");
				// The stored key is reused as-is only when saving an existing profile whose key is
				// readable and untouched and whose session flag is unchanged. Otherwise it is
				// protected again, and tests always pass true, the same as session-only keys.
				bool keepKey = !forTest && Saved != null && !keyEdited && !unreadable && Session.IsChecked == Temporary;
				return new Provider { Name = name, Url = api, Model = model, Key = keepKey ? Saved.Key : Protect(key, forTest || Session.IsChecked == true) };
			}

			private static void Forget(Provider p)
			{
				// Only keys with the "session-" prefix have an entry in transient, so other keys
				// and null are ignored.
				if (p != null && p.Key?.StartsWith("session-") == true) transient.Remove(p.Key);
			}

			/// <summary>
			/// Exceptions are caught inside because the method is async void. The form stays
			/// disabled during the request, and the finally always forgets the probe's key and
			/// re-enables the form.
			/// </summary>
			private async void TestConnection()
			{
				Provider probe = null;
				try
				{
					probe = Read(true);
					if (!Confirm("向 " + Address(probe.Url).Host + " 发送一条测试消息，可能产生费用。继续吗？", "测试连接")) return;
					testing = true;
					form.IsEnabled = false;
					Update();
					Message("正在测试连接…", "sub");
					await Request(probe, "Reply OK.", "test", null);
					// The window may have closed during the await, so success is reported only
					// while it is still showing.
					if (window.IsVisible)
					{
						Sounds.Play("success");
						Message("连接成功。测试不会自动保存配置。", "accent");
					}
				}
				catch (Exception ex) { Sounds.Play("error"); Message(ex.Message, "danger"); }
				finally
				{
					Forget(probe);
					testing = false;
					form.IsEnabled = true;
					Update();
				}
			}

			/// <summary>
			/// Snapshots every live value first. Any failure restores them, forgets a newly made
			/// key that no old profile uses, reverts the shell registration and rethrows.
			/// </summary>
			public void SaveChanges()
			{
				List<Provider> next = new List<Provider>(profiles);
				int nextIndex = index;
				Provider changed = null;
				Settings live = studio.cfg;
				List<Provider> oldApis = live.Apis;
				int oldActive = live.Active, oldTheme = live.Theme, oldVolume = live.SoundVolume;
				bool oldSound = live.SoundEnabled, oldClear = live.ClearCompleted;
				bool shellChanged = !onlyModels && shellMenu.IsChecked != wasRegistered;
				try
				{
					if (Modified)
					{
						changed = Read(false);
						if (index >= 0) next[index] = changed;
						else { nextIndex = next.Count; next.Add(changed); }
					}
					else if (index < 0 && profiles.Count > 0) throw new Exception("请填写新模型信息，或返回已有配置。");
					if (shellChanged) Register(shellMenu.IsChecked == true);
					live.Apis = next;
					// An empty list leaves nextIndex at -1, which is stored as 0.
					live.Active = Math.Max(0, nextIndex);
					if (!onlyModels)
					{
						live.Theme = theme.SelectedIndex;
						live.ClearCompleted = ClearCompleted.IsChecked == true;
						live.SoundEnabled = SoundOn.IsChecked == true;
						live.SoundVolume = (int)Level.Value;
					}
					studio.cfg.Save();
					if (!onlyModels) Sounds.Configure(live.SoundEnabled, live.SoundVolume);
				}
				catch
				{
					live.Apis = oldApis;
					live.Active = oldActive;
					live.Theme = oldTheme;
					live.ClearCompleted = oldClear;
					live.SoundEnabled = oldSound;
					live.SoundVolume = oldVolume;
					if (changed != null && !oldApis.Any(delegate(Provider x) { return x.Key == changed.Key; })) Forget(changed);
					if (shellChanged && Registered() != wasRegistered) Register(wasRegistered);
					throw;
				}
				// Keys are compared by value, so a profile whose key carried over unchanged is not
				// forgotten.
				foreach (Provider p in oldApis)
					if (!next.Any(delegate(Provider x) { return x.Key == p.Key; })) Forget(p);
				committed = true;
			}

			/// <summary>
			/// On failure the error is shown and the window stays open. On success the window
			/// closes before studio.Build runs.
			/// </summary>
			private void Commit()
			{
				try { SaveChanges(); }
				catch (Exception ex) { Sounds.Play("error"); Message(ex.Message, "danger"); return; }
				window.Close();
				studio.Build();
			}

		}

		/// <summary>
		/// 只读但可自由选中复制的原文件名
		/// </summary>
		private sealed class OriginalName : System.Windows.Controls.RichTextBox
		{
			/// <summary>
			/// Added on each side of the measured width. A text 100.3 wide gives Ceiling(100.3) +
			/// 10 = 111.
			/// </summary>
			public const double TextInset = 5d;
			public readonly System.Windows.Documents.Paragraph Line;

			/// <summary>
			/// The selected text can end with the paragraph's line break, which is trimmed off.
			/// </summary>
			public string SelectedFragment { get { return Selection.Text.TrimEnd('\r', '\n'); } }

			public OriginalName(string name, bool singleLine)
			{
				IsReadOnly = true;
				IsUndoEnabled = false;
				AllowDrop = false;
				IsTabStop = false;
				AutoWordSelection = false;
				IsReadOnlyCaretVisible = false;
					FocusVisualStyle = null;
				Cursor = System.Windows.Input.Cursors.IBeam;
				// FlatTemplate's only element is the ScrollViewer named PART_ContentHost, the part
				// the RichTextBox puts its document into, so none of the default chrome appears.
				Template = FlatTemplate;
				Padding = BorderThickness = new Thickness(0d);
				Background = System.Windows.Media.Brushes.Transparent;
				Foreground = BrushOf("sub");
				SelectionBrush = BrushOf("selection");
				SelectionOpacity = 0.44d;
				VerticalAlignment = VerticalAlignment.Center;
				VerticalScrollBarVisibility = HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
				Line = new System.Windows.Documents.Paragraph { Margin = new Thickness(0d), LineHeight = 21d, TextAlignment = TextAlignment.Left };
				Document = new System.Windows.Documents.FlowDocument(Line)
				{
					PagePadding = new Thickness(0d),
					FontSize = 14d,
					FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI"),
					Foreground = BrushOf("sub")
				};
				// The same Display mode is set on the measuring TextBlock below, so the measured
				// width matches the rendered text.
				System.Windows.Media.TextOptions.SetTextFormattingMode(Document, System.Windows.Media.TextFormattingMode.Display);
				if (singleLine)
				{
					System.Windows.Controls.TextBlock measure = new System.Windows.Controls.TextBlock { Text = name, FontFamily = Document.FontFamily, FontSize = Document.FontSize };
					System.Windows.Media.TextOptions.SetTextFormattingMode(measure, System.Windows.Media.TextFormattingMode.Display);
					// Measuring with infinite space keeps the name on one line.
					measure.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
					Width = Math.Ceiling(measure.DesiredSize.Width) + TextInset * 2d;
					HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
				}
				System.Windows.Automation.AutomationProperties.SetName(this, "原文件名，只读，可选中复制");
			}
			private static readonly ControlTemplate FlatTemplate = new ControlTemplate(typeof(System.Windows.Controls.RichTextBox))
			{
				VisualTree = new FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer), "PART_ContentHost")
			};
		}

		private sealed partial class RegexGuide
		{
			private readonly TextBox pattern, replacement;
			public readonly Border Panel;
			public readonly Button Toggle;
			public readonly Button[] Tabs = new Button[3];
			private readonly StackPanel entries = Stack();
			private readonly TextBlock caption = T("", 11, "sub", false);

			public RegexGuide(TextBox find, TextBox replace)
			{
				pattern = find;
				replacement = replace;
				// Flips the panel based on its current visibility.
				Toggle = Btn("", delegate { bool show = Panel.Visibility != Visibility.Visible; Sounds.Play(show ? "expand" : "collapse"); Open(show); }, null, "link", null, null);
				Toggle.Name = "RegexHelp";
				Toggle.MinHeight = 24d;
				Toggle.Padding = M(6d, 1d, 4d, 1d);
				Grid tabs = GridOf("* * *");
				for (int i = 0; i < labels.Length; i++)
				{
					// A copy of i, so each tab's closure keeps its own page number.
					int page = i;
					Button tab = Tabs[i] = Btn("", delegate { Page(page); }, null, "", null, "select");
					tab.MinHeight = 26d;
					tab.Padding = M(2d, 2d, 2d, 2d);
					Grid.SetColumn(tab, i);
					tabs.Children.Add(tab);
				}
				Button close = Btn("", delegate { Open(false); }, null, "link", null, "collapse");
				// Shared by both text boxes, the toggle and the panel, and active only while the
				// panel is open. Focus returns to the pattern box unless Esc came from the
				// replacement box.
				System.Windows.Input.KeyEventHandler esc = delegate (object s, System.Windows.Input.KeyEventArgs e)
				{
					if (e.Key == Key.Escape && Panel.Visibility == Visibility.Visible)
					{
						e.Handled = true;
						Open(false);
						if (s != replacement) pattern.Focus();
					}
				};
				close.Content = Row(T("收起", 11, "accent", false), Margin(Glyph("up", 9, "accent"), 4d, 0d, 0d, 0d));
				close.MinHeight = 20d;
				close.Padding = M(2d, 0d, 2d, 0d);
				close.ToolTip = "收起速查表  Esc";
				Panel = Margin(Box(Stack(tabs, Margin(Line(), 0d, 6d, 0d, 4d), entries, Margin(GridOf("* Auto", caption, close), 4d, 4d, 0d, 0d)), "faint", 3d, 7d, "line"), 0d, 10d, 0d, 0d);
				Panel.Name = "RegexReference";
				pattern.PreviewKeyDown += esc;
				replacement.PreviewKeyDown += esc;
				Toggle.PreviewKeyDown += esc;
				Panel.PreviewKeyDown += esc;
				// The panel starts hidden, and this call also sets the toggle's label and tooltip.
				Open(false);
			}

			private void Open(bool show)
			{
				// Records whether a visible, attached panel is being hidden, so the view can
				// scroll back to the toggle.
				bool wasOpen = Panel.Visibility == Visibility.Visible && Panel.Parent != null;
				Visible(Panel, show);
				Toggle.Content = Row(T(show ? "收起速查表" : "正则速查表", 12, "accent", false), Margin(Glyph(show ? "up" : "down", 10, "accent"), 5d, 0d, 0d, 0d));
				Toggle.ToolTip = show ? "收起速查表  Esc" : "常用语法、文件名示例及分组引用";
				// The first page is filled only on the first show.
				if (show && entries.Children.Count == 0) Page(0);
				if (show || wasOpen)
				{
					// Layout is updated first so BringIntoView uses the panel's new size.
					Panel.UpdateLayout();
					if (show) Panel.BringIntoView();
					else Toggle.BringIntoView();
				}
			}

			private static TextBlock Code(string value)
			{
				TextBlock block = T(value, 13, "accent", true);
				// Consolas is the first choice, with Microsoft YaHei UI as the fallback for other
				// characters.
				block.FontFamily = new System.Windows.Media.FontFamily("Consolas, Microsoft YaHei UI");
				return block;
			}

			private static void Insert(TextBox field, string snippet)
			{
				// Captured before Focus, then used to put the caret after the snippet. A caret at
				// 4 and the snippet "(\d+)" leave it at 9.
				int at = field.SelectionStart;
				field.Focus();
				// BeginChange and EndChange group the replacement into one change, and the finally
				// closes the group even if the edit throws.
				field.BeginChange();
				try
				{
					field.SelectedText = snippet;
					field.Select(at + snippet.Length, 0);
				}
				finally { field.EndChange(); }
				field.BringIntoView();
			}
		}
	}
}
