/*
 * Holds the rename and undo record types and the prompt handling for a rename-rules window. The PromptGuard
 * class guards a one-line prompt box: TextInput and paste events pass through Allow before text is
 * inserted, and every change runs Refresh to redraw the count and toggle the task button.
 * RequestPublicRules posts a checked prompt to an HTTPS endpoint and turns any failure into one
 * message. AskModel sends a system and user message to a configured chat model and returns its
 * reply.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;

namespace RenameStudio {
 public class Change {
  public string From; public string To; public string Temp; public string Key;
  public bool Folder; public bool? OriginalHidden;
 }
 public class Record {
  /// <summary>
  /// Time is captured as text when the record is constructed, not when it is saved.
  /// </summary>
  public string UndoOf; public string Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
  public List<Change> Moves = new List<Change>();
 }
 public partial class Studio : Window {
  private sealed partial class PromptGuard {
   /// <summary>
   /// Over the limit beats a line break, which beats the passed warning. With 5 characters too
   /// many, the count shows the excess of 5 in red. The task button is only changed when
   /// PublicEndpoint is set.
   /// </summary>
   internal void Refresh(string warning = "") {
    int length = PublicLength(ai.box.Text);
    bool over = length > PublicPromptLimit;
    bool multiline = ai.box.Text.Any(char.IsControl);
    if (over) warning = "已超出 " + (length - PublicPromptLimit) + " 个字符";
    else if (multiline) warning = "请将提示词写在一行内";
    count.Text = (warning == "" ? "" : warning + "   ") + length + " / " + PublicPromptLimit;
    count.Foreground = BrushOf(warning == "" ? "sub" : "danger");
    if (PublicEndpoint != null) ai.task.IsEnabled = !over && !multiline;
   }

   internal bool Allow(string incoming, bool paste) {
    if (incoming.Any(char.IsControl)) { Refresh("请使用单行提示词"); return false; }
    // The selection is replaced, so its length is subtracted. With limit 100, text 98, selection 3
    // and input 5, added is 2 and 100 fits. Input that adds nothing passes even when the box is
    // already over.
    int added = PublicLength(incoming) - PublicLength(ai.box.SelectedText);
    if (added <= 0 || PublicLength(ai.box.Text) + added <= PublicPromptLimit) return true;
    Refresh(paste ? "粘贴后将超限，未粘贴" : "最多 " + PublicPromptLimit + " 个字符");
    return false;
   }

   internal void OnTextInput(object sender, TextCompositionEventArgs e) {
    if (!Allow(e.Text, false)) e.Handled = true;
   }

   internal void OnPasting(object sender, DataObjectPastingEventArgs e) {
    // A paste with no text form yields null and is cancelled.
    string text = e.DataObject.GetData(DataFormats.UnicodeText) as string ?? e.DataObject.GetData(DataFormats.Text) as string;
    if (text == null || !Allow(text, true)) e.CancelCommand();
   }

   internal void OnTextChanged(object sender, TextChangedEventArgs e) {
    // Clears any warning left by Allow.
    Refresh("");
   }
  }

  static async Task<List<Rule>> RequestPublicRules(string prompt, CancellationToken token, Uri endpoint, HttpMessageHandler transport = null) {
   // This check sits outside the try, so it throws its own error instead of the generic one.
   if (PublicLength(prompt) > PublicPromptLimit || prompt.Any(char.IsControl)) throw new ArgumentException(PublicError("invalid"));
   string error = "unavailable";
   try {
    token.ThrowIfCancellationRequested();
    if (endpoint == null || endpoint.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException();
    string body = Engine.Json.Serialize(new { instruction = prompt, installation = InstallId() });
    // Redirects and cookies are off, and replies are capped at 16384 bytes.
    using (var client = new HttpClient(transport ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(45), MaxResponseContentBufferSize = 16384 })
    using (var response = await client.PostAsync(endpoint, new StringContent(body, Encoding.UTF8, "application/json"), token)) {
     token.ThrowIfCancellationRequested();
     string text = await response.Content.ReadAsStringAsync();
     if (response.IsSuccessStatusCode) return ParsePublicResponse(text);
     var data = Engine.Json.DeserializeObject(text) as Dictionary<string, object>;
     object value;
     if (data != null && data.TryGetValue("error", out value)) error = value as string;
    }
   } catch (Exception) {
    // Cancellation still surfaces as cancellation. Everything else, including a timeout or a bad
    // success reply, falls through to the error message.
    token.ThrowIfCancellationRequested();
   }
   throw new Exception(PublicError(error));
  }

  static async Task<string> AskModel(Provider p, string system, string input, CancellationToken token, HttpMessageHandler transport = null) {
   token.ThrowIfCancellationRequested();
   Uri address = Address(p.Url);
   // Session keys are only usable while they are in transient.
   if (p.Key.StartsWith("session-") && !transient.ContainsKey(p.Key)) throw new Exception("临时密钥已失效，请在设置中重新填写。");
   if (string.IsNullOrWhiteSpace(p.Model)) throw new Exception("请填写模型名称");
   using (var client = new HttpClient(transport ?? new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(95) }) {
    if (p.Key != "") client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Unprotect(p.Key));
    string body = Engine.Json.Serialize(new { model = p.Model, messages = new[] { new { role = "system", content = system }, new { role = "user", content = input } } });
    using (var response = await client.PostAsync(address, new StringContent(body, Encoding.UTF8, "application/json"), token)) {
     token.ThrowIfCancellationRequested();
     if (!response.IsSuccessStatusCode) throw new Exception("请求失败，HTTP " + (int)response.StatusCode + "。请核对地址、模型名称、额度和密钥。");
     return ParseModel(await response.Content.ReadAsStringAsync());
    }
   }
  }

  static string ParseModel(string reply) {
   dynamic data = Engine.Json.DeserializeObject(reply);
   // The reply must have a choices array. The first choice's message content is the answer.
   dynamic[] choices = data["choices"];
   string text = choices[0]["message"]["content"];
   if (string.IsNullOrWhiteSpace(text)) throw new Exception("模型没有返回文本");
   return text.Trim();
  }

  /// <summary>
  /// Ask is the zero value, so it is the default of an unset FolderScope.
  /// </summary>
  enum FolderScope { Ask, Folder, Current, All }
 }
}
