/*
 * Holds the part of the main window that reads and writes name lists, runs and reverses rename
 * batches, shows the history, adds or removes the Explorer menu entry, stores the service key and
 * calls the chat service. A forward rename goes through Execute, which calls Disk.Plan and then
 * Review, and finally Commit. Commit runs the changes off the UI thread, reloads every item and
 * checks it against its change, then resets the editor. Undo starts in UpdateUndo, which reads the
 * newest record and follows its UndoOf chain to pick a label; UndoFile then reverses that record
 * and passes the log path to Commit. PreviewTask wraps cancellable work, and all of these share
 * the busy, dirty, data, lastLog and pendingPreview state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace RenameStudio {
  public partial class Studio : Window {
    /// <summary>
    /// Applies nothing itself; it either returns a full map of item to new name or throws at the
    /// first bad row, so ImportNames never applies part of a file. Each row needs exactly three
    /// cells, a path that matches a checked target under Engine.CI and has not been used yet, and a
    /// new name for which Engine.Invalid returns an empty string.
    /// </summary>
    static Dictionary<Item, string> MatchCsv(List<Item> items, List<List<string>> rows) {
      if (rows.Count < 2 || !rows[0].SequenceEqual(new[] { "原路径", "原名", "新名" })) throw new IOException("CSV 需要原路径、原名、新名三列表头和至少一行数据。");
      // ToDictionary throws if two targets have the same path under this comparer.
      var map = items.ToDictionary(f => f.PathName, Engine.CI);
      var result = new Dictionary<Item, string>();
      for (int n = 1; n < rows.Count; n++) {
        var r = rows[n];
        string where = "CSV 第 " + (n + 1) + " 行";
        Item item;
        if (r.Count != 3 || !map.TryGetValue(r[0], out item) || result.ContainsKey(item)) throw new IOException(where + "的路径缺失、重复或与当前勾选项不匹配。");
        // Also accepts the SafeCell form because ExportNames writes original names through
        // SafeCell.
        if (r[1] != item.Name && r[1] != SafeCell(item.Name)) throw new IOException(where + "的原名与路径不匹配，请检查是否单独排序过某一列。");
        string name = Uncell(r[2]);
        string error = Engine.Invalid(name, item.Dir);
        if (error != "") throw new IOException(where + "的新名无效，" + error + "。");
        result.Add(item, name);
      }
      return result;
    }

    void ImportNames() {
      var open = new OpenFileDialog { Filter = "UTF-8 名单|*.txt;*.csv" };
      if (open.ShowDialog(this) != true) return;
      // The strict decoder throws on bytes that are not valid UTF-8, so a file in another encoding
      // fails instead of importing garbled names.
      string[] lines = File.ReadAllLines(open.FileName, new UTF8Encoding(false, true));
      List<string[]> sheet = null;
      if (open.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) {
        var rows = lines.Select(ParseLine).ToList();
        // Only the first cell is checked here; MatchCsv then requires the full three-column
        // header.
        if (rows.Count > 0 && rows[0].FirstOrDefault() == "原路径") {
          foreach (var pair in MatchCsv(Targets(), rows)) pair.Key.Manual = pair.Value;
          Refresh();
          return;
        }
        // A CSV where every row has one cell is treated as a plain list, with each row's first
        // cell used as the line.
        if (rows.Any(r => r.Count > 1)) sheet = rows.Select(r => r.ToArray()).ToList();
        else lines = rows.Select(r => r[0]).ToArray();
      }
      // Tabs mark a sheet only when the CSV branch has not already made one.
      if (sheet == null && lines.Any(x => x.Contains("\t"))) sheet = lines.Select(x => x.Split('\t')).ToList();
      // A null result means the extension prompt was cancelled, and nothing is changed.
      bool? ext = ImportExtension(sheet != null);
      if (ext == null) return;
      if (sheet != null) FillSheet(sheet, ext.Value);
      else FillNames(lines, ext.Value, false);
    }

    /// <summary>
    /// Refuses while the preview is dirty, because f.Next would not yet match the rules. A .csv
    /// export writes the header that MatchCsv expects, with names passed through SafeCell so they
    /// read back. Any other extension writes one new name per line. Both are written as UTF-8 with
    /// a BOM.
    /// </summary>
    void ExportNames() {
      if (dirty) {
        Info("预览尚未就绪，请等预览更新完成再导出。");
        return;
      }
      var targets = Targets();
      if (targets.Count == 0) return;
      var save = new SaveFileDialog { Filter = "原路径、原名与新名|*.csv|新名称（每行一个）|*.txt", FileName = "命名列表" };
      if (save.ShowDialog(this) != true) return;
      // Throws before the file is written, so a blocked path leaves the disk untouched.
      CheckExport(save.FileName);
      File.WriteAllLines(save.FileName, save.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
        ? new[] { "原路径,原名,新名" }.Concat(targets.Select(f => Csv(f.PathName) + "," + Csv(SafeCell(f.Name)) + "," + Csv(SafeCell(f.Next))))
        : targets.Select(f => f.Next), new UTF8Encoding(true));
    }

    /// <summary>
    /// Blocks any path that Disk.ProtectedPath flags and any path already in the list, so an export
    /// cannot overwrite a file that is about to be renamed.
    /// </summary>
    void CheckExport(string path) {
      if (Disk.ProtectedPath(path, false) || data.Any(f => Engine.CI.Equals(f.PathName, path))) throw new IOException("请勿覆盖列表中的文件、序名程序或操作记录。");
    }

    async void Execute() {
      // Returns without a message when the preview is stale, another task runs, demo data is
      // shown, any item is outside, or any checked item has an error.
      if (dirty || busy || demo || Outside() > 0 || data.Any(f => f.Use && f.Error != "")) return;
      List<Change> changes = Disk.Plan(data);
      if (changes.Count == 0) return;
      var dialog = Review(changes, NumbersNote());
      if (dialog.ShowDialog() != true) return;
      // A null log marks a forward batch built from the current list.
      await Commit(changes, null);
    }

    /// <summary>
    /// Rebuilds the item from disk. If the path is a batch destination, its Identity must equal the
    /// Key saved in the plan, and its hidden flag must match when one was saved. Any failure
    /// returns a placeholder from Item.Make(path, true) that is unchecked and carries ReadError,
    /// and Commit counts that item as unverified.
    /// </summary>
    static Item Reload(string path, Dictionary<string, Change> destinations) {
      try {
        Item result = Item.Make(path, false);
        Change change;
        if (destinations.TryGetValue(path, out change)) {
          if (result.Identity != change.Key) throw new IOException("文件身份或大小、修改时间已变");
          if (change.OriginalHidden.HasValue && result.Hidden != change.OriginalHidden.Value) throw new IOException("隐藏属性已变");
        }
        return result;
      } catch (Exception ex) {
        string message = "无法核对，请重新导入 · " + ex.Message;
        Item failed = Item.Make(path, true);
        failed.Demo = false;
        failed.Use = false;
        failed.ReadError = failed.Error = message;
        return failed;
      }
    }

    /// <summary>
    /// Once ok is set the disk has changed, so the finally block resets the editor and history even
    /// if reloading throws; before that point it only unlocks and refreshes.
    /// </summary>
    async System.Threading.Tasks.Task Commit(List<Change> changes, string log) {
      if (busy) return;
      Lock(true, "正在执行前检查…");
      bool ok = false, verified = false;
      int removed = 0;
      try {
        await System.Threading.Tasks.Task.Run(() => {
          if (log == null) Disk.Run(changes, null, n => {
            // Sends progress every 30 changes. The busy check stops a late message from
            // overwriting the status after Lock(false).
            if (n % 30 == 0) Dispatcher.BeginInvoke((Action)(() => { if (busy) info.Text = "已执行 " + n + " 次改名，正在核对…"; }));
          }); else Disk.Run(changes, System.IO.Path.GetFileName(log), null);
        });
        ok = true;
        var map = changes.ToDictionary(f => f.From, Engine.CI);
        // A forward batch keeps every list item in order, maps each renamed path to its
        // destination (a.txt renamed to b.txt reloads at b.txt) and keeps its Use flag. A reversal
        // replaces the list with only the destinations, all checked.
        var paths = log == null ? data.Select(x => { Change c; return (map.TryGetValue(x.PathName, out c) ? c.To : x.PathName, x.Use); }).ToArray() : changes.Select(c => (c.To, true)).ToArray();
        var destinations = changes.ToDictionary(f => f.To, Engine.CI);
        data = await System.Threading.Tasks.Task.Run(() => paths.Select(x => { Item item = Reload(x.Item1, destinations); item.Use &= x.Item2; return item; }).ToList());
        // Only items touched by the batch count; an unreadable unrelated item does not block
        // verification.
        verified = data.All(x => !destinations.ContainsKey(x.PathName) || x.ReadError == "");
        if (!verified) Info("操作已记录，部分项目无法重新核对。请查看标记行或在历史记录中点「核对文件」。");
        else {
          // 只有完成重新核对之后，才按偏好从当前列表移除已改名项目。
          if (log == null && cfg.ClearCompleted) removed = data.RemoveAll(x => destinations.ContainsKey(x.PathName));
        }
      } catch (Exception ex) { Info((ok ? "改名已记录，列表未能更新。请在历史记录中核对文件。\n" : "") + ex.Message); }
      finally {
        if (ok) {
          Engine.MarkFolders(data);
          // Filters, manual input, drafts and rules are cleared so the editor starts from one new
          // rule against the renamed items.
          demo = false; filter = search.Text = ""; manualInput = ""; manualStart = manualFull = false; drafts.Clear(); current = 0;
          storedRules = TemplateCopy(); templateDraft = null; draftMode = mode = 0; rules = new List<Rule> { NewRule(0) };
          Editor();
          int i = 0;
          // Numbers the reloaded items 1 to n in list order.
          foreach (var f in data) f.Info = (++i).ToString();
          UpdateUndo();
          // For a reversal, lastWasUndo was just recomputed by UpdateUndo from the newest record:
          // true reads as undone, false as reapplied, and null as a plain reverse rename.
          status = (log == null ? "已完成 " : (lastWasUndo == true ? "已撤销 " : (lastWasUndo == false ? "已重新应用 " : "已反向改名 "))) + changes.Count + (verified ? " 项 · 已核对" : " 项 · 仍需核对") + (removed > 0 ? " · 已从列表移除" : "");
          Lock(false); dirty = false; ShowList(); SummaryBar();
          // Plays the undo sound for reversals unless lastWasUndo is false, and the complete sound
          // otherwise; nothing plays when the batch is unverified.
          if (verified) Sounds.Play(log != null && lastWasUndo != false ? "undo" : "complete");
        }
        else { Lock(false); Refresh(); }
      }
    }

    /// <summary>
    /// Sorts full paths in descending order; UpdateUndo treats the first one as the latest.
    /// </summary>
    string[] Logs() {
      if (!Directory.Exists(Disk.LogDir)) return new string[0];
      return Directory.GetFiles(Disk.LogDir, "*.json").OrderByDescending(x => x).ToArray();
    }

    /// <summary>
    /// Each UndoOf link flips the flag, so an odd chain returns true and an even chain returns
    /// false. For example, C undoes B, which undoes A: stepping to B gives true, stepping to A
    /// gives false, so C is a reapply. A link with invalid characters, without .json, seen twice,
    /// or that fails to read returns null.
    /// </summary>
    static bool? WasUndo(Record record) {
      bool wasUndo = false;
      var names = new HashSet<string>(Engine.CI);
      try {
        while (record.UndoOf != null) {
          string target = record.UndoOf;
          // 链路必须读取已存在记录，并保持可追踪；异常标记不能显示撤销按钮。
          if (target.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !target.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || !names.Add(target)) return null;
          wasUndo = !wasUndo;
          record = Disk.GetRecord(Path.Combine(Disk.LogDir, target));
        }
        return wasUndo;
      } catch (IOException) { return null; } catch (ArgumentException) { return null; }
    }

    void UpdateUndo() {
      string latest = null;
      // A history folder that cannot be listed is treated as having no records.
      try { latest = Logs().FirstOrDefault(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      lastLog = latest;
      // With no record the label still says undo, but lastLog is null, so the button is disabled.
      lastWasUndo = false;
      string tooltip;
      try {
        if (latest != null) lastWasUndo = WasUndo(Disk.GetRecord(latest));
        tooltip = latest == null ? "暂无可撤销的重命名" : !lastWasUndo.HasValue ? "核对最近一次改名前后的名称" : lastWasUndo.Value ? "重新应用刚撤销的那一批文件名" : "撤销最近一次成功的重命名，不影响规则编辑";
      } catch (IOException) { lastLog = null; tooltip = "最近一条记录无法读取，请查看操作历史"; }
      string label = !lastWasUndo.HasValue ? "核对上次重命名" : lastWasUndo.Value ? "重新应用上次命名" : "撤销上次重命名";
      var glyph = Glyph("undo", 16, "ink");
      // Mirroring the glyph around its centre makes the undo icon read as redo.
      if (lastWasUndo == true) { glyph.RenderTransformOrigin = new Point(0.5, 0.5); glyph.RenderTransform = new ScaleTransform(-1, 1); }
      undo.Content = Row(glyph, Margin(T(label, 13, "ink", false), 7, 0, 0, 0));
      undo.ToolTip = tooltip + (lastLog == null ? "" : "  ·  Ctrl + Z");
      AutomationProperties.SetName(undo, label);
      undo.IsEnabled = !busy && lastLog != null;
    }

    void UndoLatest() {
      if (busy) return;
      // A record that has been deleted only refreshes the button state.
      if (lastLog == null || !File.Exists(lastLog)) { UpdateUndo(); return; }
      UndoFile(lastLog);
    }

    void UndoFile(string log) {
      Record record = Disk.GetRecord(log);
      List<Change> changes = Disk.ReversePlan(record);
      // Commit runs only after the reversed plan is confirmed. Commit itself returns at once if
      // another batch is still busy.
      if (Review(changes, "", record).ShowDialog() == true) Commit(changes, log);
    }

    void History() {
      var w = Dialog("操作历史", 720, 590, "history"); w.MinWidth = 526;
      var entries = Stack();
      var recovery = new RecoveryScope { w = w, owner = this };
      // The pending file marks an unfinished batch, and recovery is offered ahead of the list.
      if (File.Exists(Disk.Pending)) {
        entries.Children.Add(Note("检测到未完成的批次。请先连接原磁盘或 NAS，保留临时文件。\n" + Disk.Pending));
        entries.Children.Add(Btn("尝试恢复原名", recovery.Recover, null, "soft", null, "press"));
      }
      string[] logs = Logs();
      if (logs.Length == 0) entries.Children.Add(Note("尚无已完成的批次。"));
      // Shows at most 100 records, newest first. An unreadable record shows its
      // error and the rest still load.
      foreach (var path in logs.Take(100)) {
        Record record;
        try { record = Disk.GetRecord(path); } catch (IOException ex) { entries.Children.Add(Note(ex.Message)); entries.Children.Add(Line()); continue; }
        bool? wasUndo = WasUndo(record);
        var details = new Border { Visibility = Visibility.Collapsed, MaxHeight = 282, Background = BrushOf("faint"), Margin = M(0, 0, 0, 9) };
        var scope = new RecordScope { entry = record, wasUndo = wasUndo, details = details, undoFile = new UndoFileScope { path = path, recovery = recovery } };
        Button more = scope.more = Btn("", scope.Toggle, null, "link");
        more.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        scope.ShowHeader(false);
        var verify = Btn("核对文件", scope.Inspect, null, "link", null, "press");
        entries.Children.Add(Margin(GridOf("* Auto Auto", more, verify, Btn(wasUndo == true ? "重新应用" : wasUndo == false ? "撤销该批" : "反向改名", scope.undoFile.Undo, null, "link", null, "press")), 0, 4, 0, 5));
        entries.Children.Add(details);
        entries.Children.Add(Line());
      }
      DialogBody(w, entries, Btn("关闭", w.Close, null, "border", null, "close"));
      w.ShowDialog();
    }

    /// <summary>
    /// Places the cancel button in the same grid cell as normal, sized like run and hidden until
    /// PreviewTask's timer shows it.
    /// </summary>
    Grid TaskActions(UIElement normal) {
      cancelTask = Btn("取消任务", CancelPreview, null, "soft", "取消当前任务，保留已有列表和预览  Esc");
      cancelTask.Name = "CancelTask";
      cancelTask.Width = run.Width; cancelTask.Height = run.Height;
      cancelTask.HorizontalAlignment = HorizontalAlignment.Right; cancelTask.VerticalAlignment = VerticalAlignment.Center;
      cancelText = T("取消任务", 13, "accent", true);
      var key = Box(T("Esc", 11, "mid"), "panel", 4, 0, "line"); key.Padding = M(6, 1, 6, 2);
      cancelTask.Content = Row(cancelText, Margin(key, 10, 0, 0, 0));
      AutomationProperties.SetAcceleratorKey(cancelTask, "Esc");
      Visible(cancelTask, false);
      return new Grid { Children = { normal, cancelTask } };
    }

    void TaskStatus(string message) { info.Text = message; info.ToolTip = message; }

    void CancelPreview() {
      var source = pendingPreview;
      if (source == null || source.IsCancellationRequested) return;
      // Disabling the button means a second press cannot start another cancel.
      cancelDelay.Stop(); cancelTask.IsEnabled = false; TaskStatus("正在取消，请稍候…"); source.Cancel();
      Sounds.Play("cancel");
    }

    void PauseForScope() {
      cancelDelay.Stop();
      run.Visibility = Visibility.Visible;
      Visible(cancelTask, false);
    }

    /// <summary>
    /// Returns true only when work finishes without a cancel or an error. The cancel button appears
    /// only after 800 ms, so short tasks never show it. If the preview was ready before and the
    /// task is cancelled, dirty is cleared and Refresh is skipped, which keeps the old preview. An
    /// error raised after a cancel request counts as a cancel.
    /// </summary>
    async System.Threading.Tasks.Task<bool> PreviewTask(string label, string loading, string stopped, Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> work) {
      if (busy) return false;
      bool readyBefore = !dirty, cancelled = false;
      Exception failure = null;
      using (var source = new System.Threading.CancellationTokenSource()) {
        var token = source.Token;
        pendingPreview = source;
        cancelText.Text = label;
        cancelTask.IsEnabled = true;
        AutomationProperties.SetName(cancelTask, label);
        var delay = cancelDelay = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(800) };
        delay.Tick += (sender, e) => {
          delay.Stop();
          // Skips the tick if a newer task has replaced pendingPreview or the task is already
          // cancelling.
          if (pendingPreview != source || token.IsCancellationRequested) return;
          run.Visibility = Visibility.Hidden;
          Visible(cancelTask, true);
        };
        try {
          Lock(true, loading);
          if (IsActive && !IsKeyboardFocusWithin) Focus();
          delay.Start();
          await work(token);
          cancelled = token.IsCancellationRequested;
        } catch (OperationCanceledException) when (token.IsCancellationRequested) { cancelled = true; }
        catch (Exception ex) { if (token.IsCancellationRequested) cancelled = true; else failure = ex; }
        finally {
          PauseForScope();
          cancelDelay = null;
          pendingPreview = null;
          bool kept = cancelled && readyBefore;
          if (kept) dirty = false;
          Lock(false, cancelled ? stopped : null);
          if (!kept) Refresh();
        }
      }
      // The error is shown only after the window is unlocked.
      if (failure != null) Info(failure.Message);
      return !cancelled && failure == null;
    }

    static string Exe { get { return Assembly.GetExecutingAssembly().Location; } }
    /// <summary>
    /// An entry whose Icon points at a different executable path counts as not registered, so
    /// Register(false) leaves it in place.
    /// </summary>
    static bool Registered() { return Registry.GetValue(@"HKEY_CURRENT_USER\" + Verb, "Icon", "") as string == Exe; }
    static void Register(bool on) {
      if (on) {
        using (var k = Registry.CurrentUser.CreateSubKey(Verb)) {
          k.SetValue("", "添加到序名"); k.SetValue("Icon", Exe); k.SetValue("MultiSelectModel", "Player");
          using (var c = k.CreateSubKey("command")) c.SetValue("", "\"" + Exe + "\" --add \"%1\"");
        }
      } else if (Registered()) {
        // The command subkey is removed first because DeleteSubKey fails on a key that has
        // children. Passing false ignores keys that are missing.
        Registry.CurrentUser.DeleteSubKey(Verb + @"\command", false);
        Registry.CurrentUser.DeleteSubKey(Verb, false);
      }
    }

    /// <summary>
    /// An empty key stays empty. A session key is kept only in transient under a random id, and
    /// only that id is returned. Any other key is encrypted with DPAPI for the current user and
    /// stored as base64.
    /// </summary>
    static string Protect(string key, bool session = false) {
      if (key == "") return "";
      if (session) {
        string id = "session-" + Guid.NewGuid().ToString("N");
        transient[id] = key;
        return id;
      }
      try { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser)); }
      catch (CryptographicException) { throw new Exception("当前 Windows 用户无法加密保存。请勾选「密钥仅本次使用」后重试，密钥不会写入设置文件。"); }
    }
    static string Unprotect(string text) {
      if (string.IsNullOrEmpty(text)) return "";
      // An id that is not found in transient gives an empty key rather than an error.
      if (text.StartsWith("session-")) { string key; return transient.TryGetValue(text, out key) ? key : ""; }
      return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
    }

    static Uri Address(string url) {
      Uri uri;
      // Accepts only absolute https, or http on a loopback host, with no user info, query or
      // fragment, so the key is never placed in the address.
      if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) || ((uri.Scheme != "https" && (!(uri.Scheme == "http" && uri.IsLoopback))) || uri.UserInfo != "" || uri.Fragment != "" || uri.Query != "")) throw new Exception("请使用 HTTPS 服务地址（本机可用 HTTP），不含密钥、查询参数和片段。");
      string end = url.Trim().TrimEnd('/');
      return new Uri(end.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase) ? end : end + "/chat/completions");
    }

    static async System.Threading.Tasks.Task<string> Request(Provider p, string system, string input, HttpMessageHandler transport = null, System.Threading.CancellationToken token = default(System.Threading.CancellationToken)) {
      // Turning off redirects and default credentials keeps the bearer key and Windows login from
      // being sent anywhere else. The client disposes the handler.
      HttpMessageHandler handler = transport ?? new HttpClientHandler { AllowAutoRedirect = false, UseDefaultCredentials = false };
      using (var client = new HttpClient(handler, true) { Timeout = TimeSpan.FromSeconds(90) }) {
        using (var request = new HttpRequestMessage(HttpMethod.Post, Address(p.Url))) {
          request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Unprotect(p.Key));
          request.Content = new StringContent(new JavaScriptSerializer().Serialize(new {
            model = p.Model, temperature = 0, max_tokens = 1800,
            messages = new[] { new { role = "system", content = system }, new { role = "user", content = input } }
          }), new UTF8Encoding(false), "application/json");
          using (var res = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
          using (var s = await res.Content.ReadAsStreamAsync())
          using (var ms = new MemoryStream()) {
            await s.CopyToAsync(ms, 4096, token);
            // The whole body is decoded strictly before the status check, so bytes that are not
            // valid UTF-8 throw even on an error response.
            string text = new UTF8Encoding(false, true).GetString(ms.ToArray());
            if (!res.IsSuccessStatusCode) throw new Exception("该服务拒绝了请求。请检查密钥、模型或地址。");
            // Any Content-Encoding header is rejected, because the body is read as raw UTF-8 text.
            if (res.Content.Headers.ContentEncoding.Count > 0) throw new Exception("该服务返回了不允许的 HTTP 编码。");
            return ParseModel(text);
          }
        }
      }
    }

    void Preferences(bool api) {
      // The api flag picks either the model settings dialog or the general settings dialog, each
      // with its own title, height and icon; ModelSettings fills the window before ShowDialog
      // blocks.
      var w = Dialog(api ? "模型配置" : "设置", 588, api ? 565 : 754, api ? "model" : "settings");
      w.MinWidth = 500; w.MinHeight = 370;
      new ModelSettings(this, w, api);
      w.ShowDialog();
    }
  }
}
