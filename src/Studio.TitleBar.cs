/*
 * Builds the title bar and custom maximize-button behavior, the selectable original-name text with
 * its copy and find actions, the public AI rule request, template saving and the before/after
 * review list. CaptionHit claims window messages over the maximize button, records the press in
 * zoomDown and overZoom, and lets the button's mouse-up raise Click. A public request runs
 * GeneratePublic → PublicPreview → FetchPublic → ParsePublicResponse and only replaces the rules
 * after every check passes. PrepareTemplate sets templateDraft, orderedTemplate and draftTitle.
 * TemplateCopy, SaveTemplate and TemplateBar then read that shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;

namespace RenameStudio
{
    public partial class Studio : Window
    {
        /// <summary>
        /// Adds the minimize, maximize and close buttons after the caller's tools and returns a
        /// 60-pixel caption grid. Tool buttons are marked hit-test visible in the window chrome so
        /// clicks on them inside the caption area reach the buttons.
        /// </summary>
        Grid MainBar(FrameworkElement brand, StackPanel tools)
        {
            foreach (UIElement child in tools.Children)
            {
                if (child is Button)
                    WindowChrome.SetIsHitTestVisibleInChrome(child, true);
            }
            Button min = ChromeIcon("WindowMinimize", "minimize", "最小化", () => { WindowState = WindowState.Minimized; }, "press");
            maximizeButton = ChromeIcon("WindowZoom", "maximize", "最大化", ToggleMaximized, "press");
            // If capture is lost mid-press, the pressed state is cleared so the button does not
            // stay painted as pressed.
            maximizeButton.LostMouseCapture += delegate { zoomDown = false; ZoomFeedback(false); };
            // The press comes from CaptionHit capturing the mouse, so the release is finished
            // here. Click is raised only when the pointer is still over the button, just like a
            // normal button.
            maximizeButton.PreviewMouseLeftButtonUp += delegate (object sender, MouseButtonEventArgs e)
            {
                if (!zoomDown)
                    return;
                e.Handled = true;
                var button = (Button)sender;
                bool inside = new Rect(button.RenderSize).Contains(e.GetPosition(button));
                zoomDown = false;
                button.ReleaseMouseCapture();
                ZoomFeedback(false);
                if (inside)
                    button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };
            var close = ChromeIcon("WindowClose", "remove", "关闭", Close, "close");
            // Hovering turns the close glyph to the danger color; leaving restores the transparent
            // background and mid color.
            close.MouseEnter += delegate { close.Background = BrushOf("hover"); close.Content = Glyph("remove", 16, "danger"); };
            close.MouseLeave += delegate { close.Background = Brushes.Transparent; close.Content = Glyph("remove", 16, "mid"); };
            var windowButtons = Row(min, maximizeButton, close);
            var bar = Margin(GridOf("* Auto Auto Auto", brand, tools, Margin(Divider(16), 12, 0, 12, 0), windowButtons), 26, 0, 11, 0);
            bar.Height = BarHeight; bar.Name = "MainCaption";
            return bar;
        }
        void ToggleMaximized()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
        /// <summary>
        /// Hooked window procedure. The maximize button is handled only while it is visible,
        /// enabled and arranged, because its RenderSize and screen mapping are needed.
        /// </summary>
        IntPtr CaptionHit(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            var button = maximizeButton;
            if (button == null || !button.IsVisible || !button.IsEnabled || !button.IsArrangeValid)
                return IntPtr.Zero;
            if (message == HitTest)
            {
                // lParam packs screen coordinates as two signed 16-bit values, x in the low word
                // and y in the next. For example, 0x0064_00C8 gives x=200, y=100. The short casts
                // keep negative coordinates from monitors left of or above the primary one.
                long value = lParam.ToInt64();
                var point = button.PointFromScreen(new Point((short)value, (short)(value >> 16)));
                if (new Rect(button.RenderSize).Contains(point))
                {
                    handled = true;
                    // Claims the point with code MaxButton. The non-client move and press messages below
                    // compare wParam against the same code.
                    return new IntPtr(MaxButton);
                }
            }
            else if (message == NcMove)
                ZoomFeedback(wParam == new IntPtr(MaxButton));
            else if (message == NcLeave || message == ClientMove)
                ZoomFeedback(false);
            else if (message == NcDown && wParam == new IntPtr(MaxButton))
            {
                if (!IsActive) Activate();
                // Capturing the mouse makes the client-side PreviewMouseLeftButtonUp handler
                // receive the release and finish the click.
                zoomDown = button.CaptureMouse();
                if (zoomDown)
                {
                    ZoomFeedback(true);
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }
        void ZoomFeedback(bool hover)
        {
            // Skips work when no state needs repainting: not pressed, not previously hovered and
            // no new hover. The background then picks pressed over hover over transparent.
            if (maximizeButton == null || (!zoomDown && !overZoom && !hover)) return;
            overZoom = hover;
            maximizeButton.Background = zoomDown ? BrushOf("pressed") : hover ? BrushOf("wash") : Brushes.Transparent;
        }
        /// <summary>
        /// Walks up from an event source to the enclosing OriginalName. It stops at a ListBoxItem
        /// or ListBox so a click elsewhere in a row or list returns null. Content elements such as
        /// Runs are not visuals, so they climb through their logical or content parent.
        /// </summary>
        static OriginalName OriginalAt(object source)
        {
            var current = source as DependencyObject;
            while (current != null)
            {
                var item = current as OriginalName;
                if (item != null) return item;
                if (current is ListBoxItem || current is ListBox) return null;
                var content = current as FrameworkContentElement;
                if (content != null)
                    current = content.Parent ?? ContentOperations.GetParent(content);
                else if (current is Visual)
                    current = VisualTreeHelper.GetParent(current);
                else
                    current = LogicalTreeHelper.GetParent(current);
            }
            return null;
        }
        /// <summary>
        /// Returns true when the key has been handled or must be swallowed. Space, Backspace,
        /// Delete, Enter, F2 and Ctrl+V/X/Z/Y are consumed without action. Any other key returns
        /// false.
        /// </summary>
        bool OriginalKey(OriginalName text, Key key, bool ctrl)
        {
            if (ctrl && key == Key.A)
                text.SelectAll();
            else if (ctrl && (key == Key.C || key == Key.Insert))
                CopyFragment(text.SelectedFragment);
            else if (ctrl && key == Key.F && findInput != null)
                SendToFind(text.SelectedFragment);
            else if (key == Key.Escape)
            {
                // Escape collapses the selection to the caret and hands focus back to the list.
                text.Selection.Select(text.CaretPosition, text.CaretPosition);
                list.Focus();
            }
            else if (key == Key.Space || key == Key.Back || key == Key.Delete || key == Key.Return || key == Key.F2 || (ctrl && (key == Key.V || key == Key.X || key == Key.Z || key == Key.Y)))
                return true;
            else
                return false;
            return true;
        }
        void SendToFind(string fragment)
        {
            // Ignored while busy, when there is no find box, or with an empty selection. The caret
            // is placed after the inserted text.
            if (busy || findInput == null || string.IsNullOrEmpty(fragment)) return;
            findInput.Text = fragment;
            Sounds.Play("paste");
            findInput.Focus();
            findInput.CaretIndex = fragment.Length;
            findInput.BringIntoView();
        }
        /// <summary>
        /// An ExternalException means the clipboard is held
        /// by another process, and the user is asked to retry.
        /// </summary>
        void CopyFragment(string fragment)
        {
            if (string.IsNullOrEmpty(fragment))
                return;
            try
            {
                writeClipboard(fragment);
                Sounds.Play("copy");
            }
            catch (ExternalException)
            {
                Info("剪贴板正被占用，请稍后再复制。");
            }
        }
        /// <summary>
        /// Wires one original-name text: a tooltip, a Copy command binding limited to the
        /// selection, and a context menu. The menu copies the whole name through the captured name
        /// argument rather than the displayed text.
        /// </summary>
        void BindOriginal(OriginalName text, string name, string details)
        {
            text.ToolTip = "拖选原名后按 Ctrl+C 复制。\n" + details;
            text.ToolTipOpening += delegate (object sender, ToolTipEventArgs e)
            {
                // Suppressed while the left button is down so the tooltip does not pop up during a
                // drag selection. The text is rebuilt on each opening because findInput may appear
                // or vanish after binding.
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    e.Handled = true;
                    return;
                }
                text.ToolTip = (findInput == null ? "拖选原名后按 Ctrl+C 复制。" : "拖选原名后按 Ctrl+C 复制，或按 Ctrl+F 填入查找。") + "\n" + details;
            };
            text.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, delegate (object sender, ExecutedRoutedEventArgs e)
            {
                e.Handled = true;
                CopyFragment(text.SelectedFragment);
            }, delegate (object sender, CanExecuteRoutedEventArgs e)
            {
                // Copy is enabled only with a non-empty selection. The event is marked handled so
                // outer bindings cannot override it.
                e.CanExecute = !text.Selection.IsEmpty;
                e.Handled = true;
            }));
            var copy = MenuEntry("复制选中文字", () => CopyFragment(text.SelectedFragment), "Ctrl+C");
            var use = MenuEntry("填入查找", () => SendToFind(text.SelectedFragment), "Ctrl+F");
            var menu = NewMenu(
                copy,
                use,
                MenuEntry("复制完整原名", () => CopyFragment(name)),
                MenuEntry("全选原名", delegate { text.Focus(); text.SelectAll(); }, "Ctrl+A", "press")
            );
            menu.Opened += delegate
            {
                // While the menu has focus, the inactive selection highlight keeps the selected
                // text visible. The selection-dependent entries and the find entry are refreshed
                // on each opening.
                text.IsInactiveSelectionHighlightEnabled = true;
                copy.IsEnabled = use.IsEnabled = text.SelectedFragment.Length > 0;
                Visible(use, findInput != null);
            };
            menu.Closed += delegate { text.IsInactiveSelectionHighlightEnabled = false; };
            text.ContextMenu = menu;
        }
        /// <summary>
        /// Reads the host from the embedded "RulesHost" resource. It returns null unless the host
        /// is at most 253 characters, contains a dot, uses only lowercase letters, digits, dots and
        /// hyphens, and is a DNS name. A null endpoint is reported to the user as the offline
        /// message.
        /// </summary>
        static Uri ReadEndpoint()
        {
            using (Stream data = Assembly.GetExecutingAssembly().GetManifestResourceStream("RulesHost"))
            {
                if (data == null) return null;
                using (var reader = new StreamReader(data, Encoding.ASCII))
                {
                    string host = reader.ReadToEnd().Trim();
                    if (host.Length > 253 || !host.Contains(".") || !Regex.IsMatch(host, @"\A[a-z0-9.-]+\z") || Uri.CheckHostName(host) != UriHostNameType.Dns)
                        return null;
                    return new Uri("https://" + host + "/v1/rules");
                }
            }
        }
        /// <summary>
        /// The public service is off when aiNames is set. Otherwise the user's explicit choice
        /// applies, and without one it is on only when no personal APIs are configured.
        /// </summary>
        bool IsPublic { get { return !aiNames && (choosePublic ?? cfg.Apis.Count == 0); } }
        /// <summary>
        /// Counts Unicode code points rather than UTF-16 units, so a surrogate pair counts once.
        /// For example, "a😀" has Length 3 but counts 2 against PublicPromptLimit.
        /// </summary>
        static int PublicLength(string text)
        {
            int count = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsSurrogatePair(text, i)) i++;
                count++;
            }
            return count;
        }
        /// <summary>
        /// Creates the home folder and reuses a stored 32-hex-digit ("N" format) GUID. If the file
        /// is missing or unparsable, a new one is written, so the id stays stable across runs.
        /// </summary>
        static string InstallId()
        {
            Directory.CreateDirectory(Disk.Home);
            string file = Path.Combine(Disk.Home, "rules-installation");
            Guid stored;
            if (File.Exists(file) && Guid.TryParseExact(File.ReadAllText(file), "N", out stored))
                return stored.ToString("N");
            string value = Guid.NewGuid().ToString("N");
            File.WriteAllText(file, value, Encoding.ASCII);
            return value;
        }
        /// <summary>
        /// Maps a reason code from the service to a message. Null or unknown codes fall to the
        /// default, which says the current preview is kept.
        /// </summary>
        static string PublicError(string code)
        {
            switch (code)
            {
                case "cooldown": return "请求太频繁，请稍后再试。每次生成请间隔 3 分钟。";
                case "ip_daily": case "daily": return "今日公共 AI 免费调用已达上限（每天最多 " + PublicDailyLimit + " 次）。明天可以继续生成，已保存的模板随时可用。";
                case "busy": return "公共 AI 正忙，请稍后再试。";
                case "invalid": return "请用一行简短的文字描述重命名规则，最多 " + PublicPromptLimit + " 个字符。";
                case "budget": return "公共 AI 当前可用预算已用完。请明天或下月再试，已保存的模板仍可使用。";
                case "unsupported": return "公共 AI 只能生成通用的重命名规则。请简化要求，逐项改写或翻译需自备 API。";
                case "offline": return "公共 AI 暂未开放或已暂停。已保存的模板不受影响。";
                default: return "公共 AI 暂不可用，请稍后再试。已保留原预览。";
            }
        }
        /// <summary>
        /// Checks the raw JSON before it is turned into rules. The root must be exactly one key,
        /// "rules", holding 1 to 6 objects. Each object needs Kind, uses only PublicFields names,
        /// and has strings of at most 112 characters without control characters, or ints and bools.
        /// Any violation throws FormatException.
        /// </summary>
        static List<Rule> ParsePublicResponse(string json)
        {
            var root = Engine.Json.DeserializeObject(json) as Dictionary<string, object>;
            object value;
            var items = root == null || root.Count != 1 || !root.TryGetValue("rules", out value) ? null : value as object[];
            if (items == null || items.Length < 1 || items.Length > 6) throw new FormatException();
            foreach (object item in items)
            {
                var row = item as Dictionary<string, object>;
                if (row == null || !row.ContainsKey("Kind") || row.Keys.Any(k => !PublicFields.Contains(k))) throw new FormatException();
                foreach (var pair in row)
                {
                    string text = pair.Value as string;
                    if (text != null) { if (text.Length > 112 || text.Any(char.IsControl)) throw new FormatException(); }
                    else if (!(pair.Value is int) && !(pair.Value is bool)) throw new FormatException();
                }
            }
            // The validated objects are round-tripped through the serializer to produce typed Rule
            // instances.
            var rules = Engine.Json.Deserialize<List<Rule>>(Engine.Json.Serialize(items));
            foreach (var rule in rules)
            {
                // A, B and D must be present and within length limits, and Ext and Disabled must
                // be off.
                if (rule.A == null || rule.B == null || rule.D == null || rule.B.Length > 48 || rule.D.Length > 32 || rule.Ext || rule.Disabled)
                    throw new FormatException();
                if (rule.Kind == "replace" && rule.Mode == 8)
                {
                    // Regex replacements need a non-empty pattern and may not use the $', $` or $_
                    // substitution tokens. Building the Regex with Engine.Timeout throws on an
                    // invalid pattern, so a bad pattern fails here rather than at preview time.
                    if (rule.A.Length == 0 || rule.B.Contains("$'") || rule.B.Contains("$`") || rule.B.Contains("$_")) throw new FormatException();
                    new Regex(rule.A, RegexOptions.None, Engine.Timeout);
                }
            }
            return rules;
        }
        /// <summary>
        /// Posts version, language and prompt as UTF-8 JSON with the installation id header and a
        /// 16-second timeout. A caller-supplied handler replaces the default transport.
        /// </summary>
        async static Task<List<Rule>> FetchPublic(Uri endpoint, string prompt, HttpMessageHandler transport, System.Threading.CancellationToken token)
        {
            using (var http = transport == null ? new HttpClient() : new HttpClient(transport))
            {
                http.Timeout = TimeSpan.FromSeconds(16);
                var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Headers.Add("X-RenameStudio-Installation", InstallId());
                string body = Engine.Json.Serialize(new { version = 1, lang = Copy.Lang, prompt });
                request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                using (var reply = await http.SendAsync(request, token).ConfigureAwait(false))
                {
                    string raw = await reply.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!reply.IsSuccessStatusCode)
                    {
                        string code = null;
                        // The failure reason is read from the error body. If the body is not a
                        // JSON object with "reason", code stays null and the generic message is
                        // used.
                        try { code = (Engine.Json.DeserializeObject(raw) as Dictionary<string, object>)["reason"] as string; } catch (Exception) { }
                        throw new InvalidOperationException(PublicError(code));
                    }
                    // Replies that declare a length above 8192 bytes are rejected.
                    if (reply.Content.Headers.ContentLength > 8192) throw new FormatException();
                    return ParsePublicResponse(raw);
                }
            }
        }
        /// <summary>
        /// Throws the offline message if the public service is unavailable. Otherwise the request
        /// runs as a cancellable preview task.
        /// </summary>
        Task PublicPreview(Uri endpoint, string text, HttpMessageHandler transport = null)
        {
            if (aiNames || !IsPublic || endpoint == null)
                throw new InvalidOperationException(PublicError("offline"));
            return PreviewTask("取消生成", "公共 AI 正在生成规则…", "已取消生成 · 原预览已保留", async token =>
            {
                var generated = await FetchPublic(endpoint, text, transport, token);
                // A cancel that arrives after the reply is checked again here so a late response
                // cannot replace the rules.
                token.ThrowIfCancellationRequested();
                SetRules(generated, true);
                Sounds.Play("receive");
            });
        }
        async Task GeneratePublic()
        {
            // The trimmed prompt must fit PublicPromptLimit code points and contain no control
            // characters. The user must then confirm before anything is sent.
            string text = prompt.Trim();
            if (PublicEndpoint == null) { Info(PublicError("offline")); return; }
            if (PublicLength(text) > PublicPromptLimit || text.Any(char.IsControl)) { Info(PublicError("invalid")); return; }
            if (!Ask("将指令发送到 " + PublicEndpoint.Host + "，由 DeepSeek 生成规则。请勿填写密钥或敏感内容。\n\n序名不会自动附带文件名、路径或文件内容。公共服务会处理必要的设备和网络信息，用于限制调用次数。\n\n本次只生成预览，不会调用你的个人 API。", "确认请求")) return;
            Sounds.Play("send");
            await PublicPreview(PublicEndpoint, text);
        }
        /// <summary>
        /// Encodes the first rule's sort as index × 2 plus 1 for descending. For example, key index
        /// 2 descending gives 5. It returns -1 when SortBy is not a known key.
        /// </summary>
        static int RuleSort(Rule first)
        {
            int field = Array.IndexOf(sortKeys, first.SortBy);
            return field < 0 ? -1 : field * 2 + (first.Desc ? 1 : 0);
        }
        /// <summary>
        /// Picks a short step label from Kind, Mode, B, Pos and the flags. Mode 8 replace is the
        /// regex form, and other non-zero replace modes take their label from Engine.Finds.
        /// </summary>
        static string StepName(Rule r)
        {
            if (r.Kind == "replace" && r.Mode == 8) return r.B == "" ? "正则删除" : "正则替换";
            if (r.Kind == "replace") return r.Mode == 0 ? (r.B == "" ? "删除文字" : "替换文字") : Engine.Finds[r.Mode];
            if (r.Kind == "insert") return r.Mode == 0 ? (r.Pos == 0 ? "添加前缀" : r.Pos == 2 ? "添加后缀" : "插入文字") : r.Mode == 1 ? "插入序号" : "插入文件信息";
            if (r.Kind == "number") return r.ByFolder ? "分文件夹编号" : "自动编号";
            return r.Brackets ? "清理括号" : r.Spaces ? "清理空格" : "字符清理";
        }
        /// <summary>
        /// Joins the first two distinct step labels and appends the total rule count when a third
        /// distinct label exists. It then appends " (2)", " (3)", … until the title is unused. For
        /// example, an existing "删除文字 · 自动编号" gives "删除文字 · 自动编号 (2)".
        /// </summary>
        string SuggestTitle()
        {
            string[] used = rules.Select(StepName).Distinct().Take(3).ToArray();
            string title = string.Join(" · ", used.Take(2)) + (used.Length > 2 ? " 等 " + rules.Count + " 步" : "");
            string result = title;
            for (int i = 2; cfg.Templates.ContainsKey(result); i++) result = title + " (" + i + ")";
            return result;
        }
        /// <summary>
        /// Requires a non-empty rule list. The sort is read from rules[0] before the loop below
        /// clears the per-rule sort fields, so this order matters. The captured sort then goes to
        /// the order selector.
        /// </summary>
        void PrepareTemplate(bool fromAI, string template)
        {
            updateTemplateButton = null;
            int sort = fromAI || rules[0].TemplateSort ? RuleSort(rules[0]) : -1;
            orderedTemplate = sort >= 0;
            // The rules count as a template draft when they came from AI, from a named template or
            // carry a template sort. Only drafts get a suggested title.
            templateDraft = fromAI || template != null || orderedTemplate ? rules : null;
            draftTitle = template ?? (templateDraft == null ? "" : SuggestTitle());
            if (template != null) lastTemplate = template;
            foreach (var r in rules) { r.SortBy = ""; r.Desc = r.TemplateSort = false; }
            if (orderedTemplate) order.SelectedIndex = sort;
        }
        /// <summary>
        /// Deep-copies the rules. The sort is written back onto the first copy only when the
        /// current rules are the draft, it is ordered, and sort is in 0–7. sort / 2 and sort % 2
        /// reverse the RuleSort encoding.
        /// </summary>
        List<Rule> TemplateCopy()
        {
            var saved = rules.Select(r => r.Copy()).ToList();
            if (rules == templateDraft && orderedTemplate && sort >= 0 && sort < 8)
            {
                saved[0].TemplateSort = true;
                saved[0].SortBy = sortKeys[sort / 2];
                saved[0].Desc = sort % 2 == 1;
            }
            return saved;
        }
        string TemplateDetails(List<Rule> steps)
        {
            // A template with a stored sort shows the sort label first, then each step summary
            // joined by arrows.
            int sortIndex = steps.Count > 0 && steps[0].TemplateSort ? RuleSort(steps[0]) : -1;
            return (sortIndex >= 0 ? Engine.Sorts[sortIndex] + "  →  " : "") + string.Join("  →  ", steps.Select(Summary));
        }
        /// <summary>
        /// Blank titles are refused, and overwriting needs confirmation. If saving preferences
        /// throws, the previous template is restored or the new key removed before rethrowing, so
        /// memory matches disk.
        /// </summary>
        bool SaveTemplate(string title, Window owner)
        {
            string key = title.Trim();
            if (key == "") return false;
            bool exists = cfg.Templates.TryGetValue(key, out var previous);
            var saved = TemplateCopy();
            if (exists && !Ask("将用当前规则替换模板「" + key + "」。", "替换模板", owner)) return false;
            cfg.Templates[key] = saved;
            try { cfg.Save(); }
            catch (Exception)
            {
                if (exists) cfg.Templates[key] = previous;
                else cfg.Templates.Remove(key);
                throw;
            }
            lastTemplate = key;
            if (rules == templateDraft) draftTitle = key;
            return true;
        }
        FrameworkElement TemplateBar(FrameworkElement steps)
        {
            // active pins the rule list this bar was built for. Edits and saves are ignored once
            // the list has been replaced.
            var active = rules;
            var name = Text(draftTitle, "输入模板名称");
            name.Name = "TemplateTitle";
            var layout = Input("模板名称", name); layout.Width = 234;
            var save = Btn("存为模板", () =>
            {
                // Saving is blocked while busy, in modes 1 and 4, or after the rule list changed.
                if (busy || rules != active || mode == 1 || mode == 4 || !SaveTemplate(name.Text, this)) return;
                name.Text = draftTitle;
                updateTemplateButton?.Invoke();
            }, "templates", "soft", null, "snap");
            save.Name = "QuickSaveTemplate"; save.Height = 38; save.Width = 108; save.Padding = M(6, 0, 6, 0);
            string lastState = null;
            updateTemplateButton = delegate
            {
                string key = name.Text.Trim();
                bool exists = cfg.Templates.TryGetValue(key, out var saved);
                // The saved template and the current copy are compared as serialized JSON, so an
                // identical template disables the button and shows "已保存".
                bool unchanged = exists && Engine.Json.Serialize(saved) == Engine.Json.Serialize(TemplateCopy());
                string label = unchanged ? "已保存" : exists ? "更新模板" : "存为模板";
                save.IsEnabled = key != "" && !unchanged;
                save.ToolTip = unchanged ? "已保存到「模板」。修改名称可另存一份。" : key == "" ? "请输入模板名称" : (exists ? "确认后更新同名模板" : "保存当前全部规则") + (orderedTemplate && sort < 8 ? "，含" + Engine.Sorts[sort] : "") + "。不保存指令和文件列表。";
                // The button content is rebuilt only when the label text changes. The tooltip and
                // enabled state are refreshed on every call.
                if (lastState == label) return;
                lastState = label;
                save.Content = Row(Glyph(unchanged ? "check" : "templates", 16, "accent"), Margin(T(label, 13, "accent", true), 7, 0, 0, 0));
                AutomationProperties.SetName(save, label);
            };
            name.TextChanged += delegate { if (rules == active) { draftTitle = name.Text; updateTemplateButton?.Invoke(); } };
            updateTemplateButton.Invoke();
            // Without caller-supplied steps, a default header naming the first rule's step is
            // used, which needs rules to be non-empty.
            steps = steps ?? Row(Glyph("templates", 16, "accent"), Margin(T("可复用规则", 13), 8, 0, 0, 0), Margin(Divider(16), 12, 0, 12, 0), T(StepName(rules[0]), 13, "ink", true));
            return GridOf("* Auto", steps, Margin(Row(layout, Margin(save, 10, 0, 0, 0)), 14, 0, 0, 0));
        }
        /// <summary>
        /// Shows file names only. The folder line goes above both names, indented 37 pixels past
        /// the number and icon columns, and only when ShowFolder is set. The index is two-digit
        /// padded, so 7 shows as "07".
        /// </summary>
        static FrameworkElement DrawReviewRow(ReviewEntry item)
        {
            var move = item.Move;
            string from = Path.GetFileName(move.From), to = Path.GetFileName(move.To);
            var before = Wrapped("", 14); before.LineHeight = 21;
            before.Name = "Before";
            var after = Wrapped("", 14, "ink"); after.LineHeight = 21;
            after.Name = "After";
            HighlightChanges(before.Inlines, after.Inlines, from, to);
            string folder = Path.GetDirectoryName(move.From);
            var content = Stack(NameBand(false, before), Margin(NameBand(true, after), 0, 4, 0, 0));
            if (item.ShowFolder)
            {
                var path = T(folder, 12, "sub");
                path.ToolTip = folder;
                content.Children.Insert(0, Margin(path, 37, 0, 0, 5));
            }
            var index = T(item.Index.ToString("00"), 12);
            index.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            var grid = GridOf("32 40 *", index, Glyph(move.Folder ? "folder" : "file", 16, "muted"), content);
            grid.ToolTip = move.From + "\n" + move.To;
            AutomationProperties.SetName(grid, from + " → " + to);
            return Margin(grid, 7, 11, 16, 11);
        }
        /// <summary>
        /// Builds a virtualizing, recycling list with pixel scrolling for long plans. Entries are
        /// numbered from 1 in plan order, and every entry shares the same folder flag.
        /// </summary>
        static ListBox ReviewList(List<Change> plan, bool paths)
        {
            var lv = new ListBox { Background = Brushes.Transparent, BorderThickness = M(0, 0, 0, 0), Padding = M(0, 0, 0, 0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, Name = "ReviewList" };
            ScrollViewer.SetHorizontalScrollBarVisibility(lv, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(lv, ScrollBarVisibility.Auto);
            ScrollViewer.SetCanContentScroll(lv, true);
            VirtualizingPanel.SetIsVirtualizing(lv, true);
            VirtualizingPanel.SetVirtualizationMode(lv, VirtualizationMode.Recycling);
            VirtualizingPanel.SetScrollUnit(lv, ScrollUnit.Pixel);
            lv.ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(ReviewRow)) };
            lv.ItemsSource = plan.Select((c, i) => new ReviewEntry { Index = i + 1, Move = c, ShowFolder = paths }).ToList();
            AutomationProperties.SetName(lv, "原名与新名对比，共 " + plan.Count + " 项");
            return lv;
        }
    }
}
