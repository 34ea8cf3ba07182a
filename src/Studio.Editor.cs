/*
 * Builds the rule editor card, the manual-name panel, the per-file name dialog, the template
 * dialog, F1 help routing and the main window frame. Editor throws away the card contents and
 * rebuilds them from mode and rules[current] on every call. Each panel binds its controls straight
 * to fields of the Rule it was given, and every edit calls Refresh. Choices that change which
 * fields exist also call Editor again, so the layout always matches the current rule. Templates
 * are read from and written to cfg.Templates, and cfg.Save is called after each change.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace RenameStudio {
	public partial class Studio : Window {
		/// <summary>
		/// Rebuilds the card from scratch on every call. ruleTitle, findInput and
		/// updateTemplateButton are cleared first so they never point at controls from the previous
		/// build; a panel may set them again, as Replacement does with findInput in Mode 0.
		/// </summary>
		void Editor() {
			RenderTabs(); ruleTitle = null; findInput = null; updateTemplateButton = null;
			var s = Stack(); var reset = Btn("重置", Reset, "reset", "quiet", null, "press"); reset.MinHeight = 24; reset.Padding = M(5, 0, 0, 0);
			if (mode == 4) ManualPanel(s, reset);
			else if (mode == 1) AiPanel(s, reset);
			else {
				var r = rules[current];
				// The step strip appears when there is more than one rule, or when the only rule
				// is disabled. One active rule gets no strip.
				var stages = rules.Count > 1 || r.Disabled ? Steps() : null;
				// TemplateBar receives the strip, which may be null, and its result replaces it.
				if (rules == templateDraft) stages = TemplateBar(stages);
				if (stages != null) s.Children.Add(Margin(stages, 0, 0, 0, 12));
				// add is declared first because a lambda cannot use a local inside that local's
				// own initializer, and the popup needs the button as its anchor.
				var add = default(Button);
				add = Btn("叠加步骤", () => Popup(add, StepMenu()), "moresteps", "soft", "按顺序加入其他规则，支持重排和停用", "snap");
				// Adds another rule of the current rule's kind, found by its index in
				// Engine.Kinds.
				var addAnother = Btn(r.Kind == "replace" ? "添加替换规则" : "再加一条", () => AddRule(Array.IndexOf(Engine.Kinds, r.Kind)), "plus", "border", null, "snap");
				foreach (var b in new[] { add, addAnother }) { b.Height = 38; b.Padding = M(14, 0, 14, 0); }
				var actions = Margin(Row(addAnother, Margin(add, 10, 0, 0, 0)), 22, 0, 0, 0);
				// Any other kind adds nothing beyond the step strip.
				switch (r.Kind) {
				case "replace": Replacement(s, r, actions, reset); break;
				case "number": Sequence(s, r, actions, reset); break;
				case "insert": Insertion(s, r, actions, reset); break;
				case "clean": Cleaning(s, r, actions, reset); break;
				}
			}
			// A full card (step strip, fields, options, details makes four children) gets smaller
			// top and bottom margins, 12 and 10 instead of 21 and 18.
			var more = s.Children.Count >= 4;
			card.Child = Scroll(Margin(s, 28, more ? 12 : 21, 28, more ? 10 : 18));
		}

		#region Editor controls

		/// <summary>
		/// These wrappers write the new value into the rule and then call Refresh. Pick calls
		/// Editor first, unless layout is false, so fields that depend on the choice are rebuilt
		/// before the refresh.
		/// </summary>
		TextBox Bind(string v, string hint, Action<string> put) => Text(v, hint, x => { put(x); Refresh(); });
		CheckBox Flag(string label, bool v, Action<bool> put) => Tick(label, v, x => { put(x); Refresh(); }, false);
		ComboBox Pick(string[] names, int index, Action<int> put, bool layout = true)
			=> Combo(names, index, i => { put(i); if (layout) Editor(); Refresh(); });
		static Grid PairFields(UIElement a, UIElement b) => GridOf("* 11 *", a, null, b);
		/// <summary>
		/// Wraps a control in a 38-pixel frame with a label and a divider, and removes the
		/// control's own border. Clicking the label focuses the control, or opens the list of a
		/// ComboBox. The frame border follows keyboard focus, and the label text becomes the
		/// accessible name.
		/// </summary>
		static Border Input(string title, Control edit) {
			edit.BorderThickness = M(0, 0, 0, 0); edit.Background = Brushes.Transparent; edit.MinHeight = 34;
			var label = Margin(T(title, 12, "sub"), 12, 0, 12, 0);
			var frame = Box(GridOf("Auto 1 *", label, Divider(16), edit), "panel", 3, 0, "line"); frame.Height = 38;
			label.Cursor = edit is ComboBox ? Cursors.Hand : Cursors.IBeam;
			label.MouseLeftButtonDown += (s, e) => { edit.Focus(); if (edit is ComboBox picker) picker.IsDropDownOpen = true; e.Handled = true; };
			System.Windows.Automation.AutomationProperties.SetName(edit, title);
			edit.IsKeyboardFocusWithinChanged += (s, e) => frame.BorderBrush = BrushOf(edit.IsKeyboardFocusWithin ? "brand" : "line");
			if (edit is ComboBox pick) {
				pick.DropDownOpened += (s, e) => frame.BorderBrush = BrushOf("brand");
				// When the list closes, the highlight stays only if focus is still inside the
				// combo.
				pick.DropDownClosed += (s, e) => frame.BorderBrush = BrushOf(pick.IsKeyboardFocusWithin ? "brand" : "line");
			}
			return frame;
		}
		static Grid Options(UIElement contents, UIElement reset) => Margin(GridOf("* Auto", contents, reset), 0, 12, 0, 0);
		static Grid WithActions(UIElement contents, UIElement actions) => GridOf("* Auto", contents, actions);

		/// <summary>
		/// The field layout depends on r.Mode. Mode 3 shows start X and a count. Modes 1 and 2 show
		/// only a count. All other modes show a text box bound to r.A, and modes 6 and 7 add a
		/// count beside it. Mode 8 attaches a RegexGuide to the find box and the replacement box.
		/// </summary>
		void Replacement(StackPanel p, Rule r, UIElement actions, Button reset) {
			var opts = Row();
			void Option(UIElement x) => opts.Children.Add(x);
			Border Count() => Input("字符数", Bind(r.N, "1", v => r.N = v));
			var range = Input("查找范围", Pick(Engine.Finds, r.Mode, i => r.Mode = i));
			var to = Bind(r.B, "留空即删除匹配内容", v => r.B = v);
			RegexGuide regex = null;
			FrameworkElement find;
			if (r.Mode == 3) find = PairFields(Input("起始位 X", Bind(r.X, "1", v => r.X = v)), Count());
			else if (r.Mode == 1 || r.Mode == 2) find = Count();
			else {
				var input = Bind(r.A, r.Mode == 8 ? "例如  \\d+" : r.Mode == 0 ? "输入要替换的文字" : "例如  -", v => r.A = v);
				if (r.Mode == 0) findInput = input;
				if (r.Mode == 8) regex = new RegexGuide(input, to);
				find = Input(r.Mode == 0 ? "查找" : r.Mode == 8 ? "正则表达式" : "定位字符", input);
				if (r.Mode == 6 || r.Mode == 7) find = PairFields(find, Count());
			}
			// Modes 3 to 7 get a wider first column. Their action buttons move down to the options
			// row, because they do not fit beside the fields.
			var wide = r.Mode >= 3 && r.Mode <= 7;
			var fields = GridOf((wide ? "254" : r.Mode == 8 ? "181" : "166") + " 11 * 40 *", range, null, find, Glyph("next", 16, "sub"), Input("替换成", to));
			p.Children.Add(wide ? fields : WithActions(fields, actions));
			// Only literal find (Mode 0) and regex (Mode 8) get the case and first-match options
			// and the advanced toggle.
			var text = r.Mode == 0 || r.Mode == 8;
			if (text) {
				Option(Flag("忽略大小写", r.Ignore, v => r.Ignore = v));
				Option(Flag("只替换首处", r.First, v => r.First = v));
			}
			if (r.Mode >= 4 && r.Mode < 8) Option(Flag("定位最后一次出现的字符", r.Last, v => r.Last = v));
			// Rebuilds the layout, because the extension note added below depends on r.Ext.
			Option(Tick("仅替换文件扩展名", r.Ext, v => { r.Ext = v; Editor(); Refresh(); }, false));
			var regexDetails = Stack();
			if (text) {
				// Unticking always sets Mode back to 0, whatever mode was used before regex.
				var useRegex = Tick("使用正则表达式", r.Mode == 8, v => { r.Mode = v ? 8 : 0; Editor(); Refresh(); }, false);
				var details = Margin(Row(useRegex, Margin(T("支持 $1 分组引用。普通文本查找无需此项。", 12, "sub", false), 18, 0, 0, 0)), 0, 10, 0, 0);
				regexDetails.Children.Add(details);
				Visible(details, false);
				void Expand(bool open) => Visible(details, open);
				// The button toggles a panel that starts hidden.
				var more = Btn("高级选项", () => Expand(details.Visibility != Visibility.Visible), null, "quiet", null, null);
				more.Padding = M(2, 0, 3, 0); more.MinHeight = 24;
				Expand(false);
				Option(more);
				if (regex != null) { Option(regex.Toggle); regexDetails.Children.Add(regex.Panel); }
			} else opts.Children.Add(T("位置从 1 开始，定位字符本身保留。", 12, "sub", false));
			// In wide modes the actions sit left of reset; otherwise they are already beside the
			// fields.
			p.Children.Add(Options(opts, wide ? Row(actions, Margin(reset, 20, 0, 0, 0)) : (UIElement)reset));
			if (r.Ext) regexDetails.Children.Add(Note("不含开头的点。扩展名改变不会转换文件格式。"));
			p.Children.Add(regexDetails);
		}

		/// <summary>
		/// Also called by Insertion when it inserts a sequence, so r.Kind may be "insert" here. A
		/// Source of 0 shows start and step. Any other Source shows a single offset. The width
		/// field appears only for Type 0, and the per-folder option only for Source 0.
		/// </summary>
		void Sequence(StackPanel p, Rule r, UIElement actions, Button reset) {
			var source = Input("编号方式", Pick(new[] { "按当前顺序编号", "提取原名第一组数字", "提取原名最后一组数字" }, r.Source, i => r.Source = i));
			FrameworkElement start = r.Source != 0
				? Input("偏移量", Bind(r.Offset, "可为负数", v => r.Offset = v))
				: (FrameworkElement)PairFields(Input("开始序号", Bind(r.Start, "1", v => r.Start = v)), Input("步长", Bind(r.Step, "1", v => r.Step = v)));
			var type = Input("序号类型", Pick(Engine.Types, r.Type, i => r.Type = i));
			var before = Input("序号前面字符", Bind(r.A, "如 产品_", v => r.A = v));
			var after = Input("序号后面字符", Bind(r.B, "可留空", v => r.B = v));
			// When called from Insertion, the actions were already placed in its header row, so
			// this row gets only a top margin.
			if (r.Kind == "number") p.Children.Add(WithActions(GridOf("* 11 255 11 *", before, null, source, null, after), actions));
			else p.Children.Add(Margin(GridOf("* 11 255 11 *", before, null, source, null, after), 0, 12, 0, 0));
			var width = r.Type == 0 ? Input("固定位数", Bind(r.Width, "3 → 001", v => r.Width = v)) : null;
			var byFolder = r.Source == 0 ? Flag("每个文件夹独立编号", r.ByFolder, v => r.ByFolder = v) : null;
			var grid = GridOf("2* 11 217 Auto Auto", start, null, type, width == null ? null : Margin(width, 11, 0, 0, 0), byFolder == null ? null : Margin(byFolder, 22, 0, 0, 0));
			if (width != null) width.Width = 164;
			p.Children.Add(Margin(grid, 0, 12, 0, 0));
			var note = r.Source == 0 ? "勾选项按列表顺序编号，关联文件跟随主文件。" : "保留原有数字间隔。未找到数字时将暂停执行。";
			// The extra warning is shown only when a number rule has at least one enabled rule
			// before it in the list.
			if (r.Kind == "number" && rules.Take(current).Any(x => !x.Disabled))
				note += "  自动编号会替换前面步骤生成的主名。要保留主名，请用「插入内容 → 序号」。";
			p.Children.Add(Options(Margin(Note(note), 0, 0, 0, 0), reset));
		}

		/// <summary>
		/// r.Mode picks the content: 0 is fixed text in r.A, 1 is a sequence, 2 is a file field
		/// picked by r.Meta. Pos 1 adds a skip count in r.X and a from-end flag in r.Last.
		/// </summary>
		void Insertion(StackPanel p, Rule r, UIElement actions, Button reset) {
			var content = Input("内容", Pick(new[] { "固定文本", "序号", "文件信息" }, r.Mode, i => r.Mode = i));
			var pos = Input("位置", Pick(new[] { "开头", "指定位置", "末尾" }, r.Pos, i => r.Pos = i));
			var value = r.Mode == 0 ? Input("固定文本", Bind(r.A, "输入插入内容", v => r.A = v))
				: r.Mode == 2 ? Input("文件信息", Pick(Engine.Fields, r.Meta, i => r.Meta = i)) : null;
			var skip = r.Pos == 1 ? GridOf("177 16 Auto *", Input("跳过字符数", Bind(r.X, "0", v => r.X = v)), null, Flag("从末尾计算", r.Last, x => r.Last = x)) : null;
			if (r.Mode == 1) {
				var head = skip == null ? PairFields(content, pos) : GridOf("147 11 147 11 *", content, null, pos, null, skip);
				p.Children.Add(WithActions(head, actions));
				// Sequence adds its own rows and its own reset row, so this method returns early.
				Sequence(p, r, actions, reset);
				return;
			}
			p.Children.Add(WithActions(GridOf("172 11 172 11 *", content, null, pos, null, value), actions));
			if (r.Mode == 2) {
				// Meta values 1, 2 and 6 get a third field bound to r.D. r.A and r.B are shared
				// with other modes, so switching modes keeps their text.
				var time = new[] { 1, 2, 6 }.Contains(r.Meta);
				p.Children.Add(Margin(GridOf(time ? "* 11 * 11 *" : "* 11 *",
					Input("信息前字符", Bind(r.A, "可留空", v => r.A = v)), null,
					Input("信息后字符", Bind(r.B, "可留空", v => r.B = v)), null,
					time ? Input("时间格式", Bind(r.D, "yyyyMMdd_HHmmss", v => r.D = v)) : null), 0, 12, 0, 0));
			}
			var hint = r.Mode == 2 && r.Meta >= 6 ? "读取 Windows 文件属性。缺失的字段会在列表中提示。" : "插入内容会保留原有文件名和扩展名。";
			// When the skip grid exists, it replaces the hint row. Its free star column, column 3,
			// shows the hint only for Meta 6 and above; otherwise no hint is shown.
			if (skip != null && r.Mode == 2 && r.Meta >= 6) {
				var note = Margin(T(hint, 12, "sub", false), 25, 0, 0, 0);
				Grid.SetColumn(note, 3);
				skip.Children.Add(note);
			}
			p.Children.Add(Options(skip ?? (UIElement)T(hint, 12, "sub", false), reset));
		}

		void Cleaning(StackPanel p, Rule r, UIElement actions, Button reset) {
			// Pick is called with layout false, because these choices never change which fields
			// exist.
			var convert = Input("文字转换", Pick(new[] { "不转换", "英文转小写", "英文转大写", "繁体转简体", "简体转繁体", "全角转半角", "半角转全角" }, r.Mode, i => r.Mode = i, false));
			// Two flags map to three choices: Spaces off gives 0, Spaces on without Keep gives 1,
			// Spaces on with Keep gives 2. Choosing 0 clears both flags.
			var spaces = Input("空格处理", Pick(new[] { "保留空格", "移除所有空格", "合并连续空格" }, !r.Spaces ? 0 : r.Keep ? 2 : 1, x => { r.Spaces = x > 0; r.Keep = x == 2; }, false));
			p.Children.Add(WithActions(PairFields(convert, spaces), actions));
			// Seven flags in four columns wrap into two rows.
			var flags = new UniformGrid { Columns = 4 };
			foreach (var flag in new[] {
				Flag("清除首尾空白", r.Trim, x => r.Trim = x),
				Flag("删除括号和其中的内容", r.Brackets, x => r.Brackets = x),
				Flag("合并重复的下划线和连字符", r.Join, x => r.Join = x),
				Flag("删除数字", r.Digits, x => r.Digits = x),
				Flag("删除中文汉字", r.Han, x => r.Han = x),
				Flag("删除英文字母", r.Latin, x => r.Latin = x),
				Flag("删除标点和符号", r.Symbols, x => r.Symbols = x) })
				flags.Children.Add(Margin(flag, 0, 0, 6, 3));
			p.Children.Add(Margin(flags, 0, 12, 0, 0));
			p.Children.Add(Options(T("清理仅应用于名称主体，扩展名保持不变。", 12, "sub", false), reset));
		}
		#endregion

		/// <summary>
		/// Edits the shared fields manualInput, manualFull and manualStart. Every text change
		/// refreshes the mode hint and the preview.
		/// </summary>
		void ManualPanel(StackPanel p, Button reset) {
			var fullName = Tick("新名包含扩展名", manualFull, v => manualFull = v, false);
			var startRow = Tick("从高亮行开始", manualStart, v => manualStart = v, false);
			var modeHint = T("", 12, "accent", true);
			var detail = Note("");
			var manual = new ManualScope { owner = this, modeHint = modeHint, detail = detail, start = startRow };
			var area = manual.area = Text(manualInput, "每行一个新名，或粘贴两列", v => { manual.SetInput(v); Refresh(); });
			area.AcceptsReturn = true; area.Height = 94; area.VerticalContentAlignment = VerticalAlignment.Top; area.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; area.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			void UpdateHint() {
				string ext = Path.GetExtension(data.FirstOrDefault()?.Name ?? "");
				// Without Multiline, $ matches only at the end of the text, so only the last line
				// is checked. "a\nb.txt" matches, but "a.txt\nb" does not. Ticking the extension
				// option skips this check.
				bool full = !manualFull && new Regex(@"\.[^/\r\n.]{1,8}$").IsMatch(manual.area?.Text ?? "");
				modeHint.Text = full ? "新名已包含扩展名" : manualFull ? "包含扩展名" : "不含扩展名";
				// The extension comes from the first item only. With "photo.jpg" first and no
				// extension typed, the note names ".jpg". With no extension found, or the
				// extension option ticked, the generic note is shown.
				detail.Text = full ? "已提供扩展名，将替换原有扩展名，不会追加。" : string.IsNullOrEmpty(ext) || manualFull ? "每行对应当前顺序中的一个文件。" : "未包含扩展名时将保留 " + ext + "。";
			}
			manual.ShowMode();
			var status = Stack(modeHint, Margin(detail, 0, 5, 0, 1), Row(fullName, Margin(startRow, 17, 0, 0, 0)));
			// The extract button fills the box with the targets' current names, one per line. The
			// fill button reads the box into manual names for the targets.
			var tools = PairFields(Btn("提取原名", manual.FillArea, null, "border", null, "press"), Btn("填入预览", manual.Paste, null, "soft", null, "paste"));
			var files = PairFields(Btn("导入名单", ImportNames, null, "link", null, "press"), Btn("导出列表", ExportNames, null, "link", null, "press"));
			p.Children.Add(GridOf("310 20 * 20 192", status, null, area, null, Stack(tools, Margin(files, 0, 10, 0, 0))));
			p.Children.Add(Options(T("双击新名可单独编辑，也可从 Excel 粘贴一列新名或两列对照名单。", 12, "sub", false), reset));
		}
		/// <summary>
		/// Starts from an earlier manual name, or else from f.Next. Clearing sets Manual to null.
		/// Applying stores the text as the full name and sets Use.
		/// </summary>
		void EditOne(Item f) {
			var w = Dialog("编辑目标名称", 500, 286, "manual");
			var input = Text(f.Manual ?? f.Next, "", null);
			DialogBody(w, Stack(Note(f.Name), Field("完整文件名（含扩展名）", input)),
				Btn("清除手动修改", () => { f.Manual = null; w.Close(); Refresh(); }, null, "link", null, "press"),
				Btn("应用到预览", () => { f.Manual = input.Text; f.Use = true; w.Close(); Refresh(); }, null, "primary", null, "press"));
			// A folder has its whole name selected. A file has only its base name selected:
			// "report.pdf" selects the first 6 characters.
			w.Loaded += (s, e) => { input.Focus(); input.Select(0, f.Folder ? input.Text.Length : Path.GetFileNameWithoutExtension(input.Text).Length); };
			w.ShowDialog();
		}

		#region Templates and help

		void Templates() {
			var w = Dialog("规则模板", 530, 512, "templates");
			var names = cfg.Templates.Keys.ToArray();
			// Starts at lastTemplate if it is still saved, or else at the first name; Max turns
			// IndexOf's -1 into 0. With no templates nothing is selected.
			var pick = Combo(names, names.Length == 0 ? -1 : Math.Max(0, Array.IndexOf(names, lastTemplate)), null);
			var title = Text("", "输入新模板名称", null);
			var desc = Note("");
			void Describe() {
				// Copies the chosen name into the title box, so saving with it unchanged
				// overwrites that template after the prompt.
				if (pick.SelectedIndex >= 0) { title.Text = pick.SelectedItem.ToString(); desc.Text = TemplateDetails(cfg.Templates[pick.SelectedItem.ToString()]); }
				else desc.Text = "选择已保存的规则模板后可查看详情和操作。";
			}
			var scope = new TemplatesScope { desc = desc, pick = pick, owner = this, w = w, title = title };
			pick.SelectionChanged += scope.PickChanged;
			scope.ShowDetails();
			var apply = Btn("应用模板", scope.Apply, null, "soft", null, "press"); apply.Name = "ApplyTemplate";
			var export = Btn("导出", scope.Export, null, "link", null, "press");
			var delete = Btn("删除", scope.Remove, null, "danger", null, "press");
			apply.IsEnabled = export.IsEnabled = delete.IsEnabled = names.Length != 0;
			var body = Stack(Field("已保存的模板", pick), desc, Row(apply, export, delete), Margin(Line(), 0, 15, 0, 12));
			// Modes 1 and 4 have no savable rule set, so the save field is replaced by a note.
			bool canSave = mode != 1 && mode != 4;
			if (canSave) {
				body.Children.Add(Field("将当前规则另存为", title));
				body.Children.Add(Note(TemplateDetails(TemplateCopy()) + "\n仅保存规则和参数，不包含文件、手动名称及密钥。"));
			} else body.Children.Add(Note(mode == 1 ? "选择「生成本地规则」的处理方式，生成后可直接存为模板。" : "逐项生成的名称和手动输入的名称无法存为规则模板。"));
			// Offered only when earlier rules were stored: the rules of the last executed batch.
			if (storedRules.Count > 0) body.Children.Insert(0, Margin(Btn("载入上次执行的规则", scope.Restore, null, "soft", null, "press"), 0, 0, 0, 12));
			var import = Btn("导入并预览", scope.Import, null, "border", null, "press");
			// Saving asks before it replaces a template of the same name, and the dialog stays
			// open when that is refused.
			var save = scope.save = Btn("保存当前规则", scope.SaveAs, null, "primary", null, "press");
			save.IsEnabled = false;
			// Save stays disabled until a title is typed.
			title.TextChanged += scope.TitleChanged;
			Visible(save, canSave);
			DialogBody(w, body, import, save);
			w.ShowDialog();
			// Rebuilds the editor after the dialog closes whenever the draft is open and could
			// have been saved.
			if (rules == templateDraft && canSave) Editor();
		}

		/// <summary>
		/// Checks are ordered so that focus in list controls wins, then the compare area, then the
		/// file list (issues when any item has an error), then the mode, and last the rule kind. A
		/// replace rule in Mode 8 maps to "regex".
		/// </summary>
		string CurrentTopic() {
			if (search.IsKeyboardFocusWithin || checkAll.IsKeyboardFocusWithin || order.IsKeyboardFocusWithin) return "list";
			if (layoutChoice.IsKeyboardFocusWithin || OriginalAt(Keyboard.FocusedElement) != null) return "compare";
			if (list.IsKeyboardFocusWithin) return data.Any(x => x.Error != "") ? "issues" : "list";
			if (mode == 1 || mode == 4) return Engine.Kinds[mode];
			var r = rules[current];
			return r.Kind == "replace" && r.Mode == 8 ? "regex" : r.Kind;
		}
		/// <summary>
		/// Keeps at most one owned help window. A second request restores it if minimized and
		/// navigates it, instead of opening another.
		/// </summary>
		static HelpWindow OpenHelp(Window parent, string topic) {
			var w = parent.OwnedWindows.OfType<HelpWindow>().FirstOrDefault();
			if (w == null) { w = new HelpWindow(topic) { Owner = parent }; w.Show(); }
			else { if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal; w.Navigate(topic, true); }
			w.Activate(); return w;
		}
		static bool HelpKey(KeyEventArgs e) => e.Key == Key.F1 && Keyboard.Modifiers == ModifierKeys.None;
		/// <summary>
		/// A held F1 is marked handled on every repeat but opens help only on the first press.
		/// </summary>
		static void AttachHelp(Window parent, string topic) { parent.PreviewKeyDown += (s, e) => { if (!HelpKey(e)) return; e.Handled = true; if (!e.IsRepeat) OpenHelp(parent, topic); }; }
		#endregion

		#region Main window chrome

		/// <summary>
		/// The custom chrome uses a 54-pixel caption and 6-pixel resize borders, with the system
		/// caption buttons turned off. The window hook can be added only after SourceInitialized,
		/// when the HwndSource exists, and it is removed when the window closes. Losing activation
		/// calls ZoomFeedback(false).
		/// </summary>
		void InstallMainFrame() {
			WindowChrome.SetWindowChrome(this, new WindowChrome {
				CaptionHeight = 54, ResizeBorderThickness = new Thickness(ResizeEdge), GlassFrameThickness = M(0, 0, 0, 0), CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false
			});
			StateChanged += FrameState;
			SourceInitialized += (s, e) => {
				var source = (System.Windows.Interop.HwndSource)PresentationSource.FromVisual(this);
				source.AddHook(CaptionHit);
				Closed += (sender, args) => source.RemoveHook(CaptionHit);
			};
			Deactivated += (s, e) => ZoomFeedback(false);
		}

		#endregion
	}
}
