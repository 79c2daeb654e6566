/*
 * Hosts a local web interface in a WinForms desktop window. At startup it runs a bundled Node
 * script, reads the port and token that script writes to session.json, and points a WebView2
 * control at that loopback origin. Pages post JSON messages that the launcher dispatches to native
 * work: saving downloaded results into a folder, opening the batch workbench window, or driving a
 * PDF editor session through the service's /editor endpoints. Editor state lives in fields on
 * Launcher that the nested EditorWindow also reads and writes. Closing the editor from the main
 * page or from its own window goes through CloseEditorAsync, so unsaved edits are prompted for.
 * Every HTTP request carries the token header set in StartService, so StartService must run before
 * any request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Main window. It owns the single HttpClient and the browser environment, and the batch and editor
/// windows reuse both.
/// </summary>
class Launcher : Form {
  /// <summary>
  /// The executable's folder; the runtime, launch.cjs and the data folder are all resolved from it.
  /// </summary>
  readonly string home = AppDomain.CurrentDomain.BaseDirectory;
  readonly JavaScriptSerializer json = new JavaScriptSerializer();
  readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });
  WebView2 view;
  Label loading = new Label();
  StatusStrip status = new StatusStrip();
  ToolStripStatusLabel statusText = new ToolStripStatusLabel();
  string origin;
  string sessionToken;
  /// <summary>
  /// ready becomes true after the first successful navigation. closing marks a close that has
  /// already been approved, so OnClosing lets it through.
  /// </summary>
  bool ready, closing;
  bool recoveringMain;
  CoreWebView2Environment browserEnvironment;
  EditorWindow editorWindow;
  string editorSession;
  string editorOriginalPath;
  /// <summary>
  /// editorSaving blocks a second SaveEditorAsync while one is running. lastEditorDirty mirrors the
  /// editor's dirty flag as last reported by the page or the service.
  /// </summary>
  bool editorSaving, lastEditorDirty;
  /// <summary>
  /// shutdownApproved lets a session-end close skip the prompts. editorClosingRequest keeps two
  /// CloseEditorAsync calls from overlapping.
  /// </summary>
  bool shutdownApproved, editorClosingRequest;
  string editorLastSavedDirectory;
  BatchWindow batchWindow;

  Launcher() {
    // This timeout applies to each request sent through client, including editor uploads and file
    // downloads.
    client.Timeout = TimeSpan.FromSeconds(150);
    Text = "德德PDF百宝箱 · 1.0.0 正式版";
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    MinimumSize = new Size(680, 500);
    StartPosition = FormStartPosition.Manual;
    Bounds = ReadBounds();
    BackColor = Color.FromArgb(244, 246, 251);
    Font = new Font("Microsoft YaHei", 10);
    loading.Text = "正在启动本地引擎…";
    loading.Dock = DockStyle.Fill;
    loading.TextAlign = ContentAlignment.MiddleCenter;
    Controls.Add(loading);
    status.Items.Add(statusText);
    statusText.Text = "独立桌面窗口 · 本地处理";
    Controls.Add(status);
    // Initialize runs only after the form is shown, so the loading label is visible while the
    // service starts.
    Shown += async (s, e) => await Initialize();
    FormClosing += OnClosing;
    FormClosed += (s, e) => { if (view != null) view.Dispose(); client.Dispose(); };
  }

  /// <summary>
  /// The default size is 92% of the primary working area, capped at 1680x1040 and centred. For a
  /// 1920x1040 area, w = min(1680, 1766) = 1680 and h = min(1040, 956) = 956. If the saved file
  /// parses, its rectangle replaces the default; any read or parse failure keeps the default.
  /// </summary>
  Rectangle ReadBounds() {
    Rectangle work = Screen.PrimaryScreen.WorkingArea;
    int w = Math.Min(1680, (int)(work.Width * 0.92)), h = Math.Min(1040, (int)(work.Height * 0.92));
    Rectangle bounds = new Rectangle(work.Left + (work.Width - w) / 2, work.Top + (work.Height - h) / 2, w, h);
    try {
      string[] parts = File.ReadAllText(Path.Combine(home, "data", "desktop-bounds.txt")).Split(',');
      bounds = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
      // Clamping uses the working area of the monitor holding the saved rectangle rather than the
      // primary one.
      work = Screen.FromRectangle(bounds).WorkingArea;
    } catch {}
    // Size is clamped between MinimumSize and the working area, then position is clamped. For
    // example, a saved width of 400 becomes 680, and a window placed past the right edge is
    // shifted left until it fits.
    bounds.Width = Math.Min(work.Width, Math.Max(MinimumSize.Width, bounds.Width));
    bounds.Height = Math.Min(work.Height, Math.Max(MinimumSize.Height, bounds.Height));
    bounds.X = Math.Max(work.Left, Math.Min(bounds.X, work.Right - bounds.Width));
    bounds.Y = Math.Max(work.Top, Math.Min(bounds.Y, work.Bottom - bounds.Height));
    return bounds;
  }
  void SaveBounds() {
    try {
      // While maximized or minimized, RestoreBounds gives the normal rectangle, so the next launch
      // opens at that normal size.
      Rectangle saved = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
      File.WriteAllText(Path.Combine(home, "data", "desktop-bounds.txt"), string.Join(",", saved.X, saved.Y, saved.Width, saved.Height));
    } catch {}
  }

  /// <summary>
  /// Blocks for up to 60 seconds while node.exe runs launch.cjs. Initialize calls it on a worker
  /// thread, and /selftest calls it directly.
  /// </summary>
  string StartService() {
    string node = Path.Combine(home, "runtime", "node.exe");
    using (Process p = Process.Start(new ProcessStartInfo(node, "\"" + Path.Combine(home, "launch.cjs") + "\"") {
      UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = home
    })) {
      // launch.cjs is expected to exit with 0 once the service is up and session.json is written.
      // Taking more than 60 seconds, or a nonzero exit code, aborts startup.
      // A launcher still running after 60 seconds is stopped, so no node process is left behind.
      bool exited = p.WaitForExit(60000);
      if (!exited) try { p.Kill(); } catch {}
      if (!exited || p.ExitCode != 0) throw new Exception("本地服务启动失败，请查看data/server.log。");
    }
    // session.json must hold a string "token" and a "port". A missing key throws, and Initialize
    // reports the error.
    Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(home, "data", "session.json")));
    sessionToken = (string)data["token"];
    // origin has no trailing slash, matching the GetLeftPart(Authority) form that Local compares
    // against.
    origin = "http://127.0.0.1:" + data["port"];
    // The header is removed before it is added because RecoverMainView runs Initialize, and so
    // StartService, again on the same client.
    client.DefaultRequestHeaders.Remove("X-Token");
    client.DefaultRequestHeaders.Add("X-Token", sessionToken);
    return origin;
  }

  bool Local(string url) {
    Uri u;
    return Uri.TryCreate(url, UriKind.Absolute, out u) && u.GetLeftPart(UriPartial.Authority) == origin;
  }

  static bool PageFailed(CoreWebView2ProcessFailedEventArgs e) {
    // Only the browser or the page's renderer failing needs the app to act. The runtime recovers
    // other child processes, such as the GPU process, itself.
    return e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive;
  }

  /// <summary>
  /// Startup order matters: check the runtime, start the service, create the shared environment,
  /// attach the view, wire handlers, then navigate. Any failure shows a message and closes the
  /// form.
  /// </summary>
  async Task Initialize() {
    try {
      // Called first so a missing runtime raises WebView2RuntimeNotFoundException before the
      // service is started.
      CoreWebView2Environment.GetAvailableBrowserVersionString();
      // Runs on the thread pool so the UI stays responsive during the wait of up to 60 seconds.
      await Task.Run(() => StartService());
      loading.Text = "正在加载WebView2界面…";
      // The user data folder sits under data. The environment is kept in browserEnvironment so the
      // child windows share the same profile.
      CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(home, "data", "webview2-profile"));
      browserEnvironment = env;
      view = new WebView2();
      view.Dock = DockStyle.Fill;
      Controls.Add(view);
      view.BringToFront();
      // The view is brought in front of the loading label, and the status strip is brought to the
      // front afterwards so the view does not cover it.
      status.BringToFront();
      await view.EnsureCoreWebView2Async(env);
      CoreWebView2 core = view.CoreWebView2;
      core.Settings.AreDevToolsEnabled = false;
      core.Settings.AreDefaultContextMenusEnabled = false;
      core.Settings.IsStatusBarEnabled = false;
      core.Settings.IsWebMessageEnabled = true;
      // Top-level navigation is allowed only to the local origin or about:blank.
      core.NavigationStarting += (s, e) => { if (!Local(e.Uri) && e.Uri != "about:blank") e.Cancel = true; };
      // No new window opens. Local links load in this view, mailto links go to the shell, and
      // anything else is dropped.
      core.NewWindowRequested += (s, e) => { e.Handled = true; if (Local(e.Uri)) core.Navigate(e.Uri); else if (e.Uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); };
      core.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
      // A failure of the browser or of the page's renderer is handled on the UI thread.
      // RecoverMainView ignores repeated failures while a recovery is running.
      core.ProcessFailed += (s, e) => { if (PageFailed(e)) BeginInvoke(new Action(async () => await RecoverMainView())); };
      core.DownloadStarting += OnDownload;
      core.WebMessageReceived += OnMessage;
      core.DocumentTitleChanged += (s, e) => Text = core.DocumentTitle + " · 桌面版";
      // This runs after every navigation, so the marker and desktop-ready.json are written again
      // on each successful load.
      core.NavigationCompleted += async (s, e) => {
        if (e.IsSuccess) {
          ready = true;
          loading.Visible = false;
          // Lets page scripts detect that they run inside the desktop host.
          await core.ExecuteScriptAsync("document.documentElement.dataset.desktop='webview2';");
          File.WriteAllText(Path.Combine(home, "data", "desktop-ready.json"), json.Serialize(new { torvorioPdfDesktop = "WebView2", provider = env.BrowserVersionString, origin = origin }));
        } else statusText.Text = "页面加载失败，请重启软件。";
      };
      core.Navigate(origin);
    } catch (WebView2RuntimeNotFoundException) {
      MessageBox.Show(this, "未检测到Microsoft Edge WebView2 Runtime。请从微软官网下载并安装运行时后重新打开。此桌面版不要求安装Edge浏览器。", "缺少运行时", MessageBoxButtons.OK, MessageBoxIcon.Information);
      closing = true; Close();
    } catch (Exception ex) {
      // The full exception text is written to desktop-error.txt before the short message is shown.
      try { File.WriteAllText(Path.Combine(home, "data", "desktop-error.txt"), ex.ToString()); } catch {}
      MessageBox.Show(this, ex.Message, "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
      closing = true; Close();
    }
  }

  /// <summary>
  /// Keeps only the last path segment and replaces invalid characters with '_'. For example,
  /// "a/b:c.pdf" becomes "b:c.pdf" and then "b_c.pdf". A blank result falls back to a default name.
  /// </summary>
  static string SafeName(string value) {
    value = Path.GetFileName(value);
    foreach (char c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
    return string.IsNullOrWhiteSpace(value) ? "文档" : value;
  }

  /// <summary>
  /// Every download goes through a Save dialog. Cancelling cancels the download and sets a status
  /// message.
  /// </summary>
  void OnDownload(object sender, CoreWebView2DownloadStartingEventArgs e) {
    using (SaveFileDialog dialog = new SaveFileDialog()) {
      dialog.FileName = SafeName(e.ResultFilePath);
      dialog.Filter = "所有文件 (*.*)|*.*";
      dialog.OverwritePrompt = true;
      if (dialog.ShowDialog(this) != DialogResult.OK) {
        e.Cancel = true;
        e.Handled = true;
        statusText.Text = "已取消保存，结果仍可重新下载。";
        return;
      }
      // Setting ResultFilePath and Handled sends the file to the chosen path without the browser's
      // own download UI.
      e.ResultFilePath = dialog.FileName;
      e.Handled = true;
      CoreWebView2DownloadOperation operation = e.DownloadOperation;
      operation.StateChanged += (s, args) => {
        if (operation.State == CoreWebView2DownloadState.Completed) statusText.Text = "已保存：" + dialog.FileName;
        else if (operation.State == CoreWebView2DownloadState.Interrupted) statusText.Text = "保存未完成，请重新下载。";
      };
    }
  }


  /// <summary>
  /// Source and body are copied out of the event args so the queued call does not touch them after
  /// this handler returns. HandleMessage then runs on the UI thread.
  /// </summary>
  void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
    string source = e.Source, body = e.WebMessageAsJson;
    BeginInvoke(new Action(async () => {
      await HandleMessage(source, body);
    }));
  }

  /// <summary>
  /// Checks, in order: a rooted path saved in save-directory.txt (a relative one is ignored), a
  /// per-user shell folder value from the registry with environment variables expanded, and finally
  /// the Downloads folder under the user profile.
  /// </summary>
  string SaveDirectory() {
    try {
      string saved = File.ReadAllText(Path.Combine(home, "data", "save-directory.txt")).Trim();
      if (Path.IsPathRooted(saved)) return Path.GetFullPath(saved);
    } catch {}
    try {
      using (Microsoft.Win32.RegistryKey folders = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders")) {
        string saved = folders.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") as string;
        if (!string.IsNullOrEmpty(saved)) return Path.GetFullPath(Environment.ExpandEnvironmentVariables(saved));
      }
    } catch {}
    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
  }
  bool IsDirectoryOpen(string directory) {
    dynamic shell = null;
    try {
      Type type = Type.GetTypeFromProgID("Shell.Application");
      shell = Activator.CreateInstance(type);
      dynamic windows = shell.Windows();
      string desired = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
      foreach (dynamic window in windows) {
        try {
          string location = (string)window.LocationURL;
          Uri uri;
          if (Uri.TryCreate(location, UriKind.Absolute, out uri) && uri.IsFile && string.Equals(Path.GetFullPath(uri.LocalPath).TrimEnd(Path.DirectorySeparatorChar), desired, StringComparison.OrdinalIgnoreCase)) return true;
        } catch {}
      }
    } catch {
    } finally {
      if (shell != null && System.Runtime.InteropServices.Marshal.IsComObject(shell)) System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
    }
    return false;
  }
  /// <summary>
  /// Avoids opening a second Explorer window on a folder that is already shown. If opening fails,
  /// the status bar tells the user the path instead.
  /// </summary>
  void OpenSavedDirectory(string directory) {
    try {
      if (!IsDirectoryOpen(directory)) Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
    } catch { statusText.Text = "保存成功，请手动打开：" + directory; }
  }

  /// <summary>
  /// Handles main-page requests. Each request is answered through Reply with the request's id, and
  /// any exception becomes a failure reply plus a line in desktop-save.log.
  /// </summary>
  async Task HandleMessage(string source, string body) {
    // Messages from any other origin are dropped without a reply.
    if (!Local(source)) return;
    // Starts as "" so the catch block can still reply when parsing fails before the id is read.
    string id = "";
    try {
      Dictionary<string, object> message = json.Deserialize<Dictionary<string, object>>(body);
      id = (string)message["id"];
      string action = (string)message["action"];
      if (action == "openBatchWindow") {
        HandleBatchRequest(id, message);
        return;
      }
      if (action == "closeBatchWindow") {
        CloseBatchWindow();
        Reply(id, true, false, "已返回主界面。", 0);
        return;
      }
      // These editor actions are handled with a null target, so their replies go to the main view.
      if (action == "chooseEditorPdf" || action == "openEditor" || action == "closeEditor" || action == "editorWindowStatus") {
        await HandleEditorRequest(id, action, message, null);
        return;
      }
      if (action == "getSaveDirectory") { Reply(id, true, false, SaveDirectory(), 0); return; }
      if (action == "chooseSaveDirectory") {
        using (FolderBrowserDialog choose = new FolderBrowserDialog()) {
          choose.Description = "选择默认保存文件夹";
          choose.SelectedPath = SaveDirectory();
          // A cancelled choice is replied to with cancelled set and success false.
          if (choose.ShowDialog(this) != DialogResult.OK) { Reply(id, false, true, "已取消修改保存位置。", 0); return; }
          string selected = Path.GetFullPath(choose.SelectedPath);
          Directory.CreateDirectory(selected);
          // A uniquely named probe file is created and deleted to prove the folder is writable
          // before the choice is saved.
          string test = Path.Combine(selected, ".dedepdf-write-test-" + Guid.NewGuid().ToString("N"));
          using (FileStream probe = new FileStream(test, FileMode.CreateNew, FileAccess.Write)) {}
          File.Delete(test);
          File.WriteAllText(Path.Combine(home, "data", "save-directory.txt"), selected);
          Reply(id, true, false, selected, 0); return;
        }
      }
      if (action == "openSaveDirectory") { string directory = SaveDirectory(); Directory.CreateDirectory(directory); OpenSavedDirectory(directory); Reply(id, true, false, directory, 0); return; }
      // Any action that reaches this point other than saveFiles is rejected.
      if (action != "saveFiles") throw new Exception("不支持的桌面请求");
      List<Dictionary<string, object>> files = new List<Dictionary<string, object>>();
      foreach (object file in (System.Collections.IEnumerable)message["files"]) files.Add((Dictionary<string, object>)file);
      // A request must name between 1 and 500 files.
      if (files.Count < 1 || files.Count > 500) throw new Exception("文件数量超限");
      string targetDirectory = SaveDirectory();
      Directory.CreateDirectory(targetDirectory);
      int saved = 0;
      foreach (Dictionary<string, object> entry in files) {
        // Relative URLs resolve against origin; an absolute URL stays as given and must still pass
        // Local. The path must be one of the listed endpoints; the query string is not checked.
        Uri url = new Uri(new Uri(origin), (string)entry["url"]);
        if (!Local(url.ToString()) || (url.AbsolutePath != "/download" && url.AbsolutePath != "/pdf-edit/part" && url.AbsolutePath != "/pdf-edit/merge" && url.AbsolutePath != "/pdf-edit/split" && url.AbsolutePath != "/pdf-edit/save" && url.AbsolutePath != "/pdf-edit/security-download" && url.AbsolutePath != "/password-history/export")) throw new Exception("不允许的文件地址");
        string name = SafeName((string)entry["name"]);
        string destination = Path.Combine(targetDirectory, name);
        string baseName = Path.GetFileNameWithoutExtension(name), extension = Path.GetExtension(name);
        // Numbering avoids overwriting. If "report.pdf" exists, the name tried next is "report
        // (1).pdf", then "report (2).pdf".
        int duplicate = 1;
        while (File.Exists(destination)) destination = Path.Combine(targetDirectory, baseName + " (" + duplicate++ + ")" + extension);
        // The file is downloaded to a hidden temp file first, so a failed transfer does not leave
        // a partial file under the final name. The finally block removes the temp file if the move
        // did not happen.
        string temp = Path.Combine(targetDirectory, ".dedepdf-saving-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
          using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
            response.EnsureSuccessStatusCode();
            using (Stream input = await response.Content.ReadAsStreamAsync())
            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) await input.CopyToAsync(output);
          }
          while (File.Exists(destination)) destination = Path.Combine(targetDirectory, baseName + " (" + duplicate++ + ")" + extension);
          File.Move(temp, destination);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
        saved++;
      }
      // If a later file fails, files already saved stay on disk, but the catch block replies with
      // a count of 0.
      statusText.Text = "保存成功：" + saved + "个文件 · " + targetDirectory;
      Reply(id, true, false, targetDirectory, saved);
      // The folder is opened after the reply so the page gets its answer first.
      OpenSavedDirectory(targetDirectory);
    } catch (Exception ex) {
      statusText.Text = "保存失败：" + ex.Message;
      try { File.AppendAllText(Path.Combine(home, "data", "desktop-save.log"), DateTime.Now.ToString("s") + " " + ex.GetType().Name + " " + ex.Message + Environment.NewLine); } catch {}
      Reply(id, false, false, ex.Message + "；可在设置中更改保存文件夹。", 0);
    }
  }

  /// <summary>
  /// Posts {id, success, cancelled, message, count} to the main page. It is dropped silently while
  /// the main view is missing, for example during recovery.
  /// </summary>
  void Reply(string id, bool success, bool cancelled, string message, int count) {
    if (view == null || view.CoreWebView2 == null) return;
    view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { id = id, success = success, cancelled = cancelled, message = message, count = count }));
  }

  /// <summary>
  /// The first close request is cancelled while the editor and exit prompts run. A confirmed exit
  /// sets closing and calls Close again, and that second pass returns early.
  /// </summary>
  async void OnClosing(object sender, FormClosingEventArgs e) {
    SaveBounds();
    // Once ConfirmEditorShutdown has approved a Windows shutdown, because no edits were unsaved or
    // the user agreed to discard them, it closes without the editor check or the exit prompt.
    if (e.CloseReason == CloseReason.WindowsShutDown && shutdownApproved) return;
    // Before the page is ready and with no unsaved edits, the form closes at once, as after a
    // failed startup.
    if (closing || (!ready && !lastEditorDirty)) return;
    // Cancelled before any await because the close decision must be made while this handler is
    // still running.
    e.Cancel = true;
    try {
      // False means the user kept editing, or the editor was busy or saving, so the window stays
      // open.
      if (!await CloseEditorAsync(editorWindow)) return;
    } catch (Exception exception) {
      // If the service cannot be reached and edits are unsaved, only a Yes answer discards them.
      // The editor window is then closed without its own prompt.
      if (lastEditorDirty && MessageBox.Show(this, exception.Message + "。服务不可用，是否放弃未保存的编辑并退出？原文件不会改变。", "编辑会话", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
      if (editorWindow != null) editorWindow.FinishClose();
    }
    if (MessageBox.Show(this, "关闭前请确认已保存处理结果。是否退出桌面窗口？未完成的后台任务会继续运行。", "退出软件", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
    closing = true;
    // Asks the service to shut down. A failed request is ignored, and an error status only updates
    // the status text.
    try { using (HttpResponseMessage response = await client.PostAsync(origin + "/shutdown", new StringContent(""))) if (!response.IsSuccessStatusCode) statusText.Text = "后台任务继续运行。"; } catch {}
    Close();
  }
  /// <summary>
  /// The flag drops repeated calls while a recovery runs. The editor window is closed without a
  /// prompt, the dead view is removed and disposed, and Initialize runs again from the start.
  /// </summary>
  async Task RecoverMainView() {
    if (recoveringMain) return;
    recoveringMain = true;
    try {
      if (editorWindow != null && !editorWindow.IsDisposed) editorWindow.FinishClose();
      if (view != null) {
        Controls.Remove(view);
        view.Dispose();
        view = null;
      }
      ready = false;
      loading.Visible = true;
      loading.Text = "界面已停止，正在恢复。PDF编辑操作仍保留在本机会话中…";
      await Initialize();
    } finally {
      recoveringMain = false;
    }
  }
  /// <summary>
  /// Uses GET when payload is null and POST with a JSON body otherwise, and parses the response as
  /// a JSON object. For example, ("ack", "a b", {...}) posts to origin/editor/ack?id=a%20b. A
  /// non-success status throws the service's "error" text or a generic message.
  /// </summary>
  async Task<Dictionary<string, object>> EditorJson(string action, string editorId = null, object payload = null) {
    string url = origin + "/editor/" + action + (editorId == null ? "" : "?id=" + Uri.EscapeDataString(editorId));
    HttpResponseMessage response;
    if (payload == null)
      response = await client.GetAsync(url);
    else
      response = await client.PostAsync(url, new StringContent(json.Serialize(payload), Encoding.UTF8, "application/json"));
    using (response) {
      string text = await response.Content.ReadAsStringAsync();
      Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(text);
      if (!response.IsSuccessStatusCode)
        throw new Exception(data.ContainsKey("error") ? (string)data["error"] : "编辑请求失败，请重试。");
      return data;
    }
  }
  /// <summary>
  /// A null target means the request came from the main page, so the reply goes through Reply.
  /// Otherwise it goes to the editor window's own view, or is dropped if that window is gone.
  /// </summary>
  void EditorReply(EditorWindow target, string id, bool success, string message, int count = 0) {
    if (target == null) { Reply(id, success, false, message, count); return; }
    if (!target.IsDisposed && target.Web.CoreWebView2 != null)
      target.Web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { id = id, success = success, cancelled = false, message = message, count = count }));
  }
  /// <summary>
  /// Serves the main page (null target) and EditorWindow (target set). The main page forwards only
  /// four actions, so editorOpenFolder and editorSave arrive only from the editor window. Errors
  /// become a failure reply to the same target.
  /// </summary>
  async Task HandleEditorRequest(string requestId, string action, Dictionary<string, object> message, EditorWindow target) {
    try {
      if (action == "editorWindowStatus") {
        // "recover" tells the page that no editor window is open.
        EditorReply(target, requestId, true, editorWindow != null && !editorWindow.IsDisposed ? "open" : "recover");
        return;
      }
      if (action == "chooseEditorPdf") {
        // Only one session is used: if the service already has one, that window is shown again and
        // no file dialog opens.
        Dictionary<string, object> status = await EditorJson("status");
        if (status["id"] != null) {
          await ShowEditor((string)status["id"]);
          EditorReply(target, requestId, true, "已返回现有编辑窗口。");
          return;
        }
        using (OpenFileDialog dialog = new OpenFileDialog()) {
          dialog.Filter = "PDF文档 (*.pdf)|*.pdf";
          dialog.Multiselect = false;
          dialog.Title = "选择需要编辑的PDF";
          if (dialog.ShowDialog(this) != DialogResult.OK) {
            EditorReply(target, requestId, false, "已取消选择。");
            return;
          }
          FileInfo file = new FileInfo(dialog.FileName);
          // Empty files and files over 100 MB (104857600 bytes) are rejected before upload.
          if (file.Length == 0 || file.Length > 104857600) throw new Exception("请选择一个有效且不超过100MB的PDF。");
          // The file is streamed as the request body. FileShare.ReadWrite lets it be read while
          // another program has it open for writing.
          using (FileStream input = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
          using (StreamContent content = new StreamContent(input))
          using (HttpResponseMessage response = await client.PostAsync(origin + "/editor/open?name=" + Uri.EscapeDataString(file.Name), content)) {
            string text = await response.Content.ReadAsStringAsync();
            Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(text);
            if (!response.IsSuccessStatusCode) throw new Exception(data.ContainsKey("error") ? (string)data["error"] : "PDF校验失败。");
            // The original path is recorded only after the service accepts the file, so later
            // saves go beside it.
            editorOriginalPath = Path.GetFullPath(file.FullName);
            await ShowEditor((string)data["id"]);
          }
        }
        EditorReply(target, requestId, true, "已打开独立编辑窗口。");
        return;
      }
      if (action == "openEditor") {
        await ShowEditor((string)message["editorId"]);
        EditorReply(target, requestId, true, "已打开或恢复编辑窗口。");
        return;
      }
      if (action == "closeEditor") {
        bool closed = await CloseEditorAsync(editorWindow);
        EditorReply(target, requestId, closed, closed ? "已关闭编辑窗口。" : "继续编辑，未关闭。");
        return;
      }
      if (action == "editorOpenFolder") {
        OpenSavedDirectory(string.IsNullOrEmpty(editorLastSavedDirectory) ? SaveDirectory() : editorLastSavedDirectory);
        EditorReply(target, requestId, true, "已打开保存文件夹。");
        return;
      }
      if (action == "editorSave") {
        // Saving is accepted only from the current editor window.
        if (target == null || target != editorWindow) throw new Exception("请在编辑窗口中保存。");
        string saveMessage = await SaveEditorAsync();
        EditorReply(target, requestId, true, saveMessage, 1);
        return;
      }
      throw new Exception("不支持的编辑窗口请求。");
    } catch (Exception exception) {
      // Path-length and access errors are replaced with fixed messages; other errors pass their
      // own text.
      string safeMessage = exception is PathTooLongException ? "文件路径过长，请复制到较短路径后重试，原文件未修改。" : exception is UnauthorizedAccessException ? "没有文件访问权限，请选择可读写的文件夹。" : exception.Message;
      EditorReply(target, requestId, false, safeMessage);
    }
  }
  /// <summary>
  /// Keeps a single batch window. fullscreen defaults to true unless the message carries a boolean,
  /// and an existing window is resized to match and activated.
  /// </summary>
  void HandleBatchRequest(string requestId, Dictionary<string, object> message) {
    try {
      bool fullscreen = true;
      if (message.ContainsKey("fullscreen") && message["fullscreen"] is bool) fullscreen = (bool)message["fullscreen"];
      if (batchWindow != null && !batchWindow.IsDisposed) {
        if (fullscreen && batchWindow.WindowState != FormWindowState.Maximized) batchWindow.WindowState = FormWindowState.Maximized;
        if (!fullscreen && batchWindow.WindowState == FormWindowState.Maximized) batchWindow.WindowState = FormWindowState.Normal;
        batchWindow.Activate();
        Reply(requestId, true, false, "已打开批量处理工作台。", 0);
        return;
      }
      batchWindow = new BatchWindow(this, fullscreen);
      batchWindow.Show();
      batchWindow.Activate();
      Reply(requestId, true, false, "已打开批量处理工作台。", 0);
    } catch (Exception exception) {
      Reply(requestId, false, false, exception.Message, 0);
    }
  }
  /// <summary>
  /// The window's FormClosed handler also clears batchWindow; clearing it here as well covers a
  /// window already disposed.
  /// </summary>
  void CloseBatchWindow() {
    if (batchWindow != null && !batchWindow.IsDisposed) batchWindow.Close();
    batchWindow = null;
    Activate();
  }

  /// <summary>
  /// State is fetched before any window work, so an unknown id throws before anything changes. An
  /// open window is reused, and a minimized one is restored maximized; otherwise a new window is
  /// created with the session's name.
  /// </summary>
  async Task ShowEditor(string id) {
    Dictionary<string, object> data = await EditorJson("state", id);
    editorSession = id;
    lastEditorDirty = (bool)data["dirty"];
    if (editorWindow != null && !editorWindow.IsDisposed) {
      if (editorWindow.WindowState == FormWindowState.Minimized) editorWindow.WindowState = FormWindowState.Maximized;
      editorWindow.Activate();
      return;
    }
    editorWindow = new EditorWindow(this, id, (string)data["name"]);
    editorWindow.Show();
    editorWindow.Activate();
  }

  /// <summary>
  /// For message 0x16 with a zero WParam, an earlier approval is cleared. For message 0x11, a
  /// refusal from ConfirmEditorShutdown returns a zero result and skips the base handler.
  /// </summary>
  protected override void WndProc(ref Message m) {
    if (m.Msg == 0x16 && m.WParam == IntPtr.Zero) shutdownApproved = false;
    if (m.Msg == 0x11 && !ConfirmEditorShutdown(this)) { m.Result = IntPtr.Zero; return; }
    base.WndProc(ref m);
  }
  /// <summary>
  /// Asks the service to save, which gives a url, name, revision and large flag. The copy is
  /// written beside the original file, or into SaveDirectory if the original path is unknown or
  /// writing there fails. Then the revision is acknowledged so the service can update the dirty
  /// state.
  /// </summary>
  async Task<string> SaveEditorAsync() {
    if (editorSaving) throw new Exception("正在保存，请稍候。");
    if (string.IsNullOrEmpty(editorSession)) throw new Exception("编辑会话已关闭。");
    editorSaving = true;
    try {
      Dictionary<string, object> save = await EditorJson("save", editorSession, new { });
      string saveDirectory = string.IsNullOrEmpty(editorOriginalPath) ? SaveDirectory() : Path.GetDirectoryName(editorOriginalPath);
      string saved = null;
      // Only IOException, including PathTooLongException, and UnauthorizedAccessException trigger
      // the fallback; other errors propagate.
      try { saved = await SaveEditorFile((string)save["url"], (string)save["name"], saveDirectory); } catch (IOException) {} catch (UnauthorizedAccessException) {}
      if (saved == null) saved = await SaveEditorFile((string)save["url"], (string)save["name"], SaveDirectory());
      // The acknowledgement is sent only after the file is on disk, so a failed write leaves the
      // session dirty.
      Dictionary<string, object> ack = await EditorJson("ack", editorSession, new { revision = save["revision"] });
      lastEditorDirty = (bool)ack["dirty"];
      if (editorWindow != null && !editorWindow.IsDisposed) editorWindow.Dirty = lastEditorDirty;
      editorLastSavedDirectory = Path.GetDirectoryName(saved);
      OpenSavedDirectory(editorLastSavedDirectory);
      string message = "保存成功：" + saved;
      if ((bool)save["large"]) message += "。副本体积超过原文件2倍，请检查图片分辨率。";
      return message;
    } finally { editorSaving = false; }
  }
  /// <summary>
  /// Accepts only /editor/download on the local origin and uses the same numbering and
  /// temp-then-move steps as saveFiles. Returns the final path, for example "doc (1).pdf" when
  /// "doc.pdf" exists.
  /// </summary>
  async Task<string> SaveEditorFile(string relative, string name, string directory) {
    Uri url = new Uri(new Uri(origin), relative);
    if (!Local(url.ToString()) || url.AbsolutePath != "/editor/download") throw new Exception("保存地址无效。");
    Directory.CreateDirectory(directory);
    name = SafeName(name);
    string baseName = Path.GetFileNameWithoutExtension(name), extension = Path.GetExtension(name);
    string destination = Path.Combine(directory, name);
    int duplicate = 1;
    while (File.Exists(destination)) destination = Path.Combine(directory, baseName + " (" + duplicate++ + ")" + extension);
    string temp = Path.Combine(directory, ".dedepdf-saving-" + Guid.NewGuid().ToString("N") + ".tmp");
    try {
      using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
        response.EnsureSuccessStatusCode();
        using (Stream input = await response.Content.ReadAsStreamAsync())
        using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) await input.CopyToAsync(output);
      }
      while (File.Exists(destination)) destination = Path.Combine(directory, baseName + " (" + duplicate++ + ")" + extension);
      File.Move(temp, destination);
      return destination;
    } finally { if (File.Exists(temp)) File.Delete(temp); }
  }
  /// <summary>
  /// Returns true once no session remains and the window, if given, is closed. Returns false when
  /// another close is running, a save or edit is in progress, or the user chooses to keep editing.
  /// window is null when the request comes from the main page.
  /// </summary>
  async Task<bool> CloseEditorAsync(EditorWindow window) {
    if (editorClosingRequest) return false;
    editorClosingRequest = true;
    try {
      if (editorSaving) {
        MessageBox.Show(window != null ? (IWin32Window)window : this, "正在保存，请完成后再关闭。", "PDF编辑");
        return false;
      }
      Dictionary<string, object> status = await EditorJson("status");
      // With no session on the service, only the window needs closing.
      if (status["id"] == null) {
        if (window != null) window.FinishClose();
        return true;
      }
      editorSession = (string)status["id"];
      if ((bool)status["busy"]) {
        MessageBox.Show(window != null ? (IWin32Window)window : this, "正在处理编辑操作，请稍候再关闭。", "PDF编辑");
        return false;
      }
      if ((bool)status["dirty"]) {
        DialogResult answer = MessageBox.Show(window != null ? (IWin32Window)window : this, "有未保存的PDF修改。\n是：保存副本并关闭\n否：放弃修改并关闭\n取消：继续编辑", "PDF编辑", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3);
        if (answer == DialogResult.Cancel) return false;
        // Yes saves a copy first; if that save throws, the exception leaves before the close
        // request, so the session stays open. No skips saving.
        if (answer == DialogResult.Yes) MessageBox.Show(window != null ? (IWin32Window)window : this, await SaveEditorAsync(), "保存成功");
      }
      // The close request sends saved = true on both the save and the discard paths.
      await EditorJson("close", editorSession, new { saved = true });
      editorSession = null;
      editorOriginalPath = null;
      lastEditorDirty = false;
      if (window != null) window.FinishClose();
      return true;
    } finally { editorClosingRequest = false; }
  }
  bool ConfirmEditorShutdown(IWin32Window owner) {
    // Returns true to let the session end, and marks it approved so the FormClosing handlers let it
    // through. It prompts only when the editor has unsaved changes and discarding has not already
    // been approved.
    if (shutdownApproved || !lastEditorDirty) return shutdownApproved = true;
    // The default button is Yes, which cancels the shutdown.
    bool cancelShutdown = MessageBox.Show(owner, "PDF仍有未保存修改。是否取消关机/注销并返回保存？\n选择“否”将放弃未保存的修改。", "PDF编辑", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Yes;
    if (!cancelShutdown) shutdownApproved = true;
    return !cancelShutdown;
  }
  /// <summary>
  /// With the single argument /selftest, starts the service without showing a window and writes
  /// either the origin or the exception text to launcher-test.txt. A failure sets exit code 1.
  /// </summary>
  [System.STAThread]
  static void Main(string[] args) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    if (args.Length == 1 && args[0] == "/selftest") {
      try {
        using (Launcher app = new Launcher()) {
          app.StartService();
          File.WriteAllText(Path.Combine(app.home, "launcher-test.txt"), app.origin);
        }
      } catch (Exception ex) {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-test.txt"), ex.ToString());
        Environment.ExitCode = 1;
      }
      return;
    }
    Application.Run(new Launcher());
  }
  /// <summary>
  /// Workbench window that shares the owner's browser environment, origin checks and HttpClient
  /// token. It sizes itself to 90% of the owner's screen, centred, and acts only on
  /// closeBatchWindow messages.
  /// </summary>
  class BatchWindow : Form {
    readonly Launcher owner;
    readonly WebView2 web;
    public BatchWindow(Launcher owner, bool fullscreen) {
      this.owner = owner;
      web = new WebView2();
      Text = "批量处理 · 工作台";
      Icon = owner.Icon;
      MinimumSize = new Size(900, 620);
      StartPosition = FormStartPosition.Manual;
      Rectangle work = Screen.FromControl(owner).WorkingArea;
      int width = (int)(work.Width * 0.90), height = (int)(work.Height * 0.90);
      Bounds = new Rectangle(work.Left + (work.Width - width) / 2, work.Top + (work.Height - height) / 2, width, height);
      if (fullscreen) WindowState = FormWindowState.Maximized;
      web.Dock = DockStyle.Fill;
      Controls.Add(web);
      Shown += async (s, e) => await Init();
      // The owner's reference is cleared only if it still points here, so a newer window keeps its
      // place.
      FormClosed += (s, e) => { web.Dispose(); if (owner.batchWindow == this) owner.batchWindow = null; try { owner.Activate(); } catch {} };
    }
    async Task Init() {
      try {
        await web.EnsureCoreWebView2Async(owner.browserEnvironment);
        CoreWebView2 core = web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsWebMessageEnabled = true;
        core.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
        core.NavigationStarting += (s, e) => { if (!owner.Local(e.Uri) && e.Uri != "about:blank") e.Cancel = true; };
        // Unlike the main view, mailto links are not handed on here; non-local new windows are
        // dropped.
        core.NewWindowRequested += (s, e) => { e.Handled = true; if (owner.Local(e.Uri)) core.Navigate(e.Uri); };
        core.WebMessageReceived += (s, e) => {
          if (!owner.Local(e.Source)) return;
          string body = e.WebMessageAsJson;
          BeginInvoke(new Action(() => {
            try {
              Dictionary<string, object> message = owner.json.Deserialize<Dictionary<string, object>>(body);
              // Other actions are ignored, and malformed messages are swallowed.
              if ((string)message["action"] == "closeBatchWindow") owner.CloseBatchWindow();
            } catch {}
          }));
        };
        core.DocumentTitleChanged += (s, e) => Text = core.DocumentTitle;
        core.Navigate(owner.origin + "/batch-workbench");
      } catch (Exception exception) {
        MessageBox.Show(this, "工作台窗口无法加载：" + exception.Message, "批量处理");
        Close();
      }
    }
  }
  /// <summary>
  /// Maximized window showing /pdf-editor for one session id. It forwards page messages to
  /// owner.HandleEditorRequest with itself as target, and routes user closes through
  /// CloseEditorAsync unless FinishClose was called.
  /// </summary>
  class EditorWindow : Form {
    readonly Launcher owner;
    readonly string id, name;
    public readonly WebView2 Web = new WebView2();
    /// <summary>
    /// Set from the page's editorDirty messages and after each save.
    /// </summary>
    public bool Dirty;
    /// <summary>
    /// finish lets the next FormClosing pass without checks. checking stops a second close check
    /// from starting while one is awaited.
    /// </summary>
    bool finish, checking;
    public EditorWindow(Launcher owner, string id, string name) {
      this.owner = owner;
      this.id = id;
      this.name = name;
      Text = name + " · PDF编辑";
      Icon = owner.Icon;
      MinimumSize = new Size(680, 480);
      StartPosition = FormStartPosition.Manual;
      Bounds = Screen.FromControl(owner).WorkingArea;
      WindowState = FormWindowState.Maximized;
      Web.Dock = DockStyle.Fill;
      Controls.Add(Web);
      Shown += async (s, e) => await Init();
      FormClosing += EditorClosing;
      // Tells the main page, with the fixed id "editor-window-closed", that the editor window has
      // gone.
      FormClosed += (s, e) => { Web.Dispose(); if (owner.editorWindow == this) owner.editorWindow = null;
        if (owner.view != null && owner.view.CoreWebView2 != null) owner.view.CoreWebView2.PostWebMessageAsJson(owner.json.Serialize(new { id = "editor-window-closed" }));
      };
    }
    async Task Init() {
      try {
        await Web.EnsureCoreWebView2Async(owner.browserEnvironment);
        CoreWebView2 core = Web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
        core.NavigationStarting += (s, e) => { if (!owner.Local(e.Uri) && e.Uri != "about:blank") e.Cancel = true; };
        core.NewWindowRequested += (s, e) => e.Handled = true;
        core.DocumentTitleChanged += (s, e) => { Text = core.DocumentTitle; };
        core.WebMessageReceived += (s, e) => {
          if (!owner.Local(e.Source)) return;
          string body = e.WebMessageAsJson;
          BeginInvoke(new Action(async () => {
            try {
              Dictionary<string, object> message = owner.json.Deserialize<Dictionary<string, object>>(body);
              // Mirrors the flag into the owner. A new edit revokes any earlier shutdown approval,
              // so a later session end prompts again.
              if ((string)message["action"] == "editorDirty") { Dirty = (bool)message["dirty"]; owner.lastEditorDirty = Dirty; if (Dirty) owner.shutdownApproved = false; return; }
              await owner.HandleEditorRequest((string)message["id"], (string)message["action"], message, this);
            } catch {}
          }));
        };
        // Only a failure of the browser or of the page's renderer closes the editor.
        core.ProcessFailed += (s, e) => { if (PageFailed(e)) BeginInvoke(new Action(() => {
          MessageBox.Show(this, "编辑页面意外停止。未保存操作保留在本机会话中，请在主窗口点击“返回 / 恢复编辑窗口”。", "PDF编辑");
          // Closes without CloseEditorAsync, so the service session stays open and can be reopened
          // with openEditor.
          FinishClose();
        })); };
        core.Navigate(owner.origin + "/pdf-editor?id=" + Uri.EscapeDataString(id));
      } catch (Exception exception) {
        MessageBox.Show(this, "编辑窗口无法加载：" + exception.Message + "。可从主窗口恢复。", "PDF编辑");
        FinishClose();
      }
    }
    /// <summary>
    /// Disables default script dialogs and sets window.editorClosing in the page before closing.
    /// The finish flag makes EditorClosing let this close through.
    /// </summary>
    public void FinishClose() {
      finish = true;
      if (Web.CoreWebView2 != null) {
        try { Web.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false; Web.CoreWebView2.ExecuteScriptAsync("window.editorClosing=true"); } catch {}
      }
      Close();
    }
    /// <summary>
    /// Cancels first because the check awaits. On success CloseEditorAsync calls FinishClose, which
    /// closes again with finish set.
    /// </summary>
    async void EditorClosing(object sender, FormClosingEventArgs e) {
      if (finish || (e.CloseReason == CloseReason.WindowsShutDown && owner.shutdownApproved)) return;
      e.Cancel = true;
      if (checking) return;
      checking = true;
      try {
        await owner.CloseEditorAsync(this);
      } catch (Exception exception) {
        MessageBox.Show(this, exception.Message, "关闭失败，编辑仍保留");
      } finally { checking = false; }
    }
    /// <summary>
    /// Same rule as the main window's WndProc, so whichever window receives these messages applies
    /// it.
    /// </summary>
    protected override void WndProc(ref Message m) {
      if (m.Msg == 0x16 && m.WParam == IntPtr.Zero) owner.shutdownApproved = false;
      if (m.Msg == 0x11 && !owner.ConfirmEditorShutdown(this)) { m.Result = IntPtr.Zero; return; }
      base.WndProc(ref m);
    }
  }
}
