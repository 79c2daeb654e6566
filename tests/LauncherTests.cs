using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Stops the service that the tests started, once they have all run.
public class ServiceFixture : IDisposable {
  public void Dispose() {
    LauncherTests.Shutdown();
  }
}

// Drives the real Launcher form in this process, with the service that launch.cjs starts beside the
// test assembly and the WebView2 stand-in's page line in place of the page.
public class LauncherTests : IClassFixture<ServiceFixture>, IDisposable {
  /// <summary>
  /// The folder the test assembly runs from; the tests read and write the launcher's data files
  /// under its data folder.
  /// </summary>
  static readonly string home = AppDomain.CurrentDomain.BaseDirectory;
  static readonly Type launcherType = Type.GetType("Launcher, Launcher");
  static readonly JavaScriptSerializer json = new JavaScriptSerializer();
  /// <summary>
  /// Counter behind the message ids; the first Ask sends "t1", the next "t2", so each reply can be
  /// matched to its own request.
  /// </summary>
  static int nextId;
  /// <summary>
  /// A fresh folder per test instance, so saved files from one test cannot satisfy another test's
  /// checks.
  /// </summary>
  readonly string temp = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));

  public LauncherTests() {
    Directory.CreateDirectory(Path.Combine(home, "data", "output"));
    Directory.CreateDirectory(temp);
    // Points the launcher's save folder at temp/saved, which does not exist yet; tests rely on the
    // launcher creating it when needed.
    File.WriteAllText(Path.Combine(home, "data", "save-directory.txt"), Path.Combine(temp, "saved"));
  }

  public void Dispose() {
    // Copies the list first, because disposing a form removes it from OpenForms while the loop is
    // running.
    foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
    try {
      // Closes any editor session left open on the shared service, so the next test starts with
      // none; a failure here is ignored so that the temp folder is still removed.
      object id = Service("GET", "/editor/status")["id"];
      if (id != null) Service("POST", "/editor/close?id=" + id, "{}");
    } catch {}
    Directory.Delete(temp, true);
  }

  static object Get(object target, string name) {
    // Reads public or private instance fields, for example the launcher's ready, origin and view
    // fields.
    return target.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
  }

  static void Set(object target, string name, object value) {
    // Unlike Get, only non-public fields are found, so it serves the launcher's private state.
    target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
  }

  static object Call(object target, string name, params object[] args) {
    // Always looks the method up on the Launcher type, whatever the target is, so static members
    // such as SafeName can be called with a null target.
    return launcherType.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(target, args);
  }

  // Runs the message loop until done() holds, as the program's own loop would.
  static void Until(Func<bool> done) {
    // DoEvents lets queued UI work run, such as the continuations of the stub's async Navigate;
    // without it done() would never change. It gives up with a TimeoutException after 30 seconds.
    for (DateTime end = DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(10)) {
      if (DateTime.Now > end) throw new TimeoutException();
      Application.DoEvents();
    }
  }

  static Form NewLauncher() {
    // The true argument lets Activator use a non-public parameterless constructor.
    return (Form)Activator.CreateInstance(launcherType, true);
  }

  static Form Start() {
    Form launcher = NewLauncher();
    launcher.Show();
    // Returns only once the launcher has set its private ready flag.
    Until(() => (bool)Get(launcher, "ready"));
    return launcher;
  }

  static Control MainView(Form launcher) {
    return (Control)Get(launcher, "view");
  }

  static string PageText(Control view) {
    // Controls[0] is the read-only page box, because the stub adds it before the input line, which
    // is Controls[1].
    return view.Controls[0].Text;
  }

  // Types a line on a view's page line and presses Enter.
  static void Enter(Control view, string line) {
    view.Controls[1].Text = line;
    // OnKeyDown raises KeyDown, and the stub's handler there hands the line to Act, just as a real
    // Enter key press would.
    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view.Controls[1], new object[] { new KeyEventArgs(Keys.Enter) });
  }

  // Posts a message with a new id from the page and waits for the launcher's reply to it.
  static Dictionary<string, object> Ask(Control view, string fields) {
    string id = "t" + Interlocked.Increment(ref nextId);
    // The stub writes every host reply as this prefix followed by the JSON, so the launcher's
    // reply is found by its id at the start of that JSON.
    string marker = "宿主消息：{\"id\":\"" + id + "\"";
    Enter(view, "{\"id\":\"" + id + "\"," + fields + "}");
    Until(() => PageText(view).Contains(marker));
    string text = PageText(view);
    int start = text.IndexOf(marker) + "宿主消息：".Length;
    // Takes the JSON from just after the prefix up to the end of its line in the page text.
    return json.Deserialize<Dictionary<string, object>>(text.Substring(start, text.IndexOf('\n', start) - start));
  }

  // Answers the next modal dialog with this title as a user would: a file dialog gets the file name
  // typed and accepted, any other dialog gets the answer.
  static void Answer(string title, DialogResult answer, string file = null) {
    // A WinForms timer ticks on the UI thread, so it still fires inside the modal dialog's own
    // message loop that ShowDialog starts.
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
    timer.Tick += (s, e) => {
      Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Text == title);
      if (dialog == null) return;
      // Disposed at the first match, so each Answer handles exactly one dialog.
      timer.Dispose();
      if (file == null) { dialog.DialogResult = answer; return; }
      // Picks the editable combo box of exactly type ComboBox, which holds the file name, fills it
      // in, and then presses the dialog's accept button.
      dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
      ((Button)dialog.AcceptButton).PerformClick();
    };
    timer.Start();
  }

  static Form OpenWindow(string typeName) {
    // SingleOrDefault returns null when no such window is open and throws if there are two, so
    // tests that look a window up also check it is unique.
    return Application.OpenForms.Cast<Form>().SingleOrDefault(f => f.GetType().Name == typeName && !f.IsDisposed);
  }

  static Dictionary<string, object> Session() {
    return json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(home, "data", "session.json")));
  }

  // Calls the running service with the session's token, as the launcher does.
  static Dictionary<string, object> Service(string method, string path, string body = null) {
    // Reads the session file again on each call, so a service restarted on a new port or with a
    // new token is still reached.
    Dictionary<string, object> session = Session();
    using (HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false }))
    using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + session["port"] + path)) {
      request.Headers.Add("X-Token", (string)session["token"]);
      if (body != null) request.Content = new StringContent(body);
      // Blocks on Result; this is acceptable here because HttpClient does not need the UI thread
      // to complete.
      using (HttpResponseMessage response = client.SendAsync(request).Result) return json.Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().Result);
    }
  }

  static bool ServiceAnswers() {
    try { Service("GET", "/editor/status"); return true; } catch { return false; }
  }

  internal static void Shutdown() {
    try { Service("POST", "/shutdown"); } catch {}
    // Waits until the status request fails, so later tests see the service as really stopped.
    Until(() => !ServiceAnswers());
  }

  // Asks whether the Windows session may end, then closes the launcher as WinForms on Windows does
  // when it may, and tells whether the session end was refused.
  static bool EndSession(Form launcher) {
    // When the launcher's confirmation refuses, the form is never closed and the end of session
    // counts as refused.
    if (!(bool)Call(launcher, "ConfirmEditorShutdown", launcher)) return true;
    FormClosingEventArgs closing = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
    // Raises FormClosing with the Windows shutdown reason through the protected method, because
    // nothing in this environment would send it.
    typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(launcher, new object[] { closing });
    return closing.Cancel;
  }

  static Process SelfTest() {
    // Starts the built launcher in a separate mono process with /selftest, waiting at most 60
    // seconds for it to exit.
    Process process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(home, "Launcher.exe") + "\" /selftest") { UseShellExecute = false });
    process.WaitForExit(60000);
    return process;
  }

  // Opens an editor session on the service and its window through openEditor, as the main page does.
  static Form OpenEditor(Form launcher, string name) {
    // Creates the session on the service first, with a one-line PDF body, so that openEditor has
    // an id to attach the window to.
    string id = (string)Service("POST", "/editor/open?name=" + name, "%PDF-1.4 original")["id"];
    Assert.True((bool)Ask(MainView(launcher), "\"action\":\"openEditor\",\"editorId\":\"" + id + "\"")["success"]);
    Form editor = OpenWindow("EditorWindow");
    // Waits until the editor window's own view has loaded the editor page for this id.
    Until(() => PageText((Control)Get(editor, "Web")).Contains("pdf-editor?id=" + id));
    return editor;
  }

  [Fact]
  public void StartOpensTheMainPage() {
    Form launcher = Start();
    string origin = (string)Get(launcher, "origin");
    Assert.Equal("主页 · 桌面版", launcher.Text);
    Assert.Contains("地址：" + origin, PageText(MainView(launcher)));
    // The launcher also writes its origin into desktop-ready.json, and this must equal the origin
    // it navigated to.
    Assert.Equal(origin, json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(home, "data", "desktop-ready.json")))["origin"]);
  }

  [Fact]
  public void SelfTestWritesTheOrigin() {
    Process process = SelfTest();
    Assert.Equal(0, process.ExitCode);
    // The self-test writes the service origin into launcher-test.txt; its port must match the one
    // in session.json.
    Assert.Equal("http://127.0.0.1:" + Session()["port"], File.ReadAllText(Path.Combine(home, "launcher-test.txt")));
  }

  [Fact]
  public void AFailingServiceGivesTheStartErrorAndTheSelfTestError() {
    // Stops the shared service first, so that the launcher has to start its own and fails because
    // server.cjs is missing.
    Shutdown();
    string server = Path.Combine(home, "server.cjs");
    File.Move(server, server + ".off");
    try {
      Process process = SelfTest();
      Assert.Equal(1, process.ExitCode);
      Assert.Contains("本地服务启动失败", File.ReadAllText(Path.Combine(home, "launcher-test.txt")));
      // Deletes the old error file first, so the later Contains check proves the launcher wrote
      // the file again.
      File.Delete(Path.Combine(home, "data", "desktop-error.txt"));
      Answer("启动失败", DialogResult.OK);
      Form launcher = NewLauncher();
      launcher.Show();
      // After the error dialog is answered OK, the launcher is expected to dispose itself.
      Until(() => launcher.IsDisposed);
      Assert.Contains("本地服务启动失败", File.ReadAllText(Path.Combine(home, "data", "desktop-error.txt")));
    } finally { File.Move(server + ".off", server); }
  }

  [Fact]
  public void BoundsAreKeptAcrossStarts() {
    Form launcher = NewLauncher();
    launcher.Bounds = new Rectangle(30, 40, 900, 600);
    // Saves the bounds into the bounds file; a new launcher is expected to start with the same
    // rectangle.
    Call(launcher, "SaveBounds");
    Assert.Equal(new Rectangle(30, 40, 900, 600), NewLauncher().Bounds);
  }

  [Fact]
  public void ReadBoundsClampsIntoTheScreenAndFallsBackToTheDefault() {
    Rectangle work = Screen.PrimaryScreen.WorkingArea;
    string file = Path.Combine(home, "data", "desktop-bounds.txt");
    File.WriteAllText(file, "-500,-300,800,100");
    // A window at -500,-300 is moved to the working area's corner, and the height of 100 comes
    // back as 500.
    Assert.Equal(new Rectangle(work.Left, work.Top, 800, 500), (Rectangle)Call(NewLauncher(), "ReadBounds"));
    File.WriteAllText(file, "1,2,x");
    // A malformed file falls back to a centered default of 92% of the working area, capped at 1680
    // by 1040. On a 1920x1080 working area this gives 1680x993 at 120,43.
    int w = Math.Min(1680, (int)(work.Width * 0.92)), h = Math.Min(1040, (int)(work.Height * 0.92));
    Assert.Equal(new Rectangle(work.Left + (work.Width - w) / 2, work.Top + (work.Height - h) / 2, w, h), (Rectangle)Call(NewLauncher(), "ReadBounds"));
  }

  [Fact]
  public void NavigationStaysOnTheLocalOrigin() {
    Form launcher = Start();
    Control view = MainView(launcher);
    string origin = (string)Get(launcher, "origin");
    // The foreign go is blocked and the foreign open creates no window. The relative open resolves
    // against the current address and is expected to load in the main view, which the single-form
    // check confirms.
    Enter(view, "go http://example.com/");
    Enter(view, "open http://example.com/");
    Enter(view, "open /batch-workbench");
    Until(() => PageText(view).Contains("地址：" + origin + "/batch-workbench"));
    Assert.DoesNotContain("example.com", PageText(view));
    Assert.Single(Application.OpenForms.Cast<Form>());
    object core = view.GetType().GetProperty("CoreWebView2").GetValue(view);
    // The stub never raises PermissionRequested, so the event's delegate is read by name and the
    // launcher's handlers are called directly with new args.
    Delegate handlers = (Delegate)core.GetType().GetField("PermissionRequested", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(core);
    object request = Activator.CreateInstance(handlers.GetType().GetMethod("Invoke").GetParameters()[1].ParameterType);
    handlers.DynamicInvoke(core, request);
    Assert.Equal("Deny", request.GetType().GetProperty("State").GetValue(request).ToString());
  }

  [Fact]
  public void BrowserDownloadAsksWhereToSave() {
    Form launcher = Start();
    Control view = MainView(launcher);
    ToolStripItem status = (ToolStripItem)Get(launcher, "statusText");
    File.WriteAllText(Path.Combine(home, "data", "output", "result.txt"), "result");
    string target = Path.Combine(temp, "chosen.txt");
    // The launcher is expected to show a Save As dialog for an attachment response; the file name
    // is typed into it and accepted.
    Answer("Save As", DialogResult.OK, target);
    Enter(view, "go /download?file=result.txt");
    Until(() => status.Text == "已保存：" + target);
    Assert.Equal("result", File.ReadAllText(target));
    Answer("Save As", DialogResult.Cancel);
    Enter(view, "go /download?file=result.txt");
    // The same download cancelled at the dialog leaves this status text and writes nothing.
    Until(() => status.Text == "已取消保存，结果仍可重新下载。");
  }

  [Fact]
  public void SaveFilesDownloadsIntoTheSaveFolder() {
    Form launcher = Start();
    File.WriteAllText(Path.Combine(home, "data", "output", "a.txt"), "a");
    File.WriteAllText(Path.Combine(home, "data", "output", "b.txt"), "b");
    // The second file name has a folder part, but it lands directly in the save folder as b.txt.
    Dictionary<string, object> reply = Ask(MainView(launcher), "\"action\":\"saveFiles\",\"files\":[{\"url\":\"/download?file=a.txt\",\"name\":\"a.txt\"},{\"url\":\"/pdf-edit/merge?file=b.txt\",\"name\":\"dir/b.txt\"}]");
    Assert.True((bool)reply["success"]);
    Assert.Equal(2, reply["count"]);
    // On success the reply message is the folder the files were saved to.
    Assert.Equal(Path.Combine(temp, "saved"), reply["message"]);
    Assert.Equal("a", File.ReadAllText(Path.Combine(temp, "saved", "a.txt")));
    Assert.Equal("b", File.ReadAllText(Path.Combine(temp, "saved", "b.txt")));
  }

  [Fact]
  public void SaveFilesRefusesBadBatchesAndKeepsExistingFiles() {
    Form launcher = Start();
    Control view = MainView(launcher);
    File.WriteAllText(Path.Combine(home, "data", "output", "a.txt"), "a");
    string one = "{\"url\":\"/download?file=a.txt\",\"name\":\"a.txt\"}";
    // Both an empty batch and a batch of 501 files are refused for their count before any entry is
    // checked.
    Assert.StartsWith("文件数量超限", (string)Ask(view, "\"action\":\"saveFiles\",\"files\":[]")["message"]);
    Assert.StartsWith("文件数量超限", (string)Ask(view, "\"action\":\"saveFiles\",\"files\":[" + string.Join(",", Enumerable.Repeat("{}", 501)) + "]")["message"]);
    // One URL outside the allowed download routes makes the whole batch fail. The failure is also
    // written to desktop-save.log.
    Dictionary<string, object> reply = Ask(view, "\"action\":\"saveFiles\",\"files\":[" + one + ",{\"url\":\"/editor/status\",\"name\":\"x\"}]");
    Assert.False((bool)reply["success"]);
    Assert.StartsWith("不允许的文件地址", (string)reply["message"]);
    Assert.Contains("不允许的文件地址", File.ReadAllText(Path.Combine(home, "data", "desktop-save.log")));
    Assert.True((bool)Ask(view, "\"action\":\"saveFiles\",\"files\":[" + one + "]")["success"]);
    // Expects the new copy as "a (1).txt", numbered rather than overwriting a.txt.
    Assert.True(File.Exists(Path.Combine(temp, "saved", "a (1).txt")));
  }

  [Fact]
  public void SaveFolderComesFromTheSettingsFileElseDownloads() {
    Form launcher = Start();
    Control view = MainView(launcher);
    Assert.Equal(Path.Combine(temp, "saved"), Ask(view, "\"action\":\"getSaveDirectory\"")["message"]);
    // Opening the save folder creates it, since the constructor only named it.
    Assert.True((bool)Ask(view, "\"action\":\"openSaveDirectory\"")["success"]);
    Assert.True(Directory.Exists(Path.Combine(temp, "saved")));
    File.Delete(Path.Combine(home, "data", "save-directory.txt"));
    // Without the settings file, the save folder is Downloads under the user profile.
    Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), Ask(view, "\"action\":\"getSaveDirectory\"")["message"]);
  }

  [Fact]
  public void BatchWorkbenchOpensOnceAndClosesFromItsPage() {
    Form launcher = Start();
    Assert.True((bool)Ask(MainView(launcher), "\"action\":\"openBatchWindow\",\"fullscreen\":false")["success"]);
    Form batch = OpenWindow("BatchWindow");
    Control web = (Control)Get(batch, "web");
    Until(() => PageText(web).Contains("/batch-workbench"));
    // A second request succeeds but reuses the open window instead of making another.
    Assert.True((bool)Ask(MainView(launcher), "\"action\":\"openBatchWindow\"")["success"]);
    Assert.Same(batch, OpenWindow("BatchWindow"));
    // The close request comes from the batch window's own page, not from the main view.
    Enter(web, "{\"id\":\"b\",\"action\":\"closeBatchWindow\"}");
    Until(() => batch.IsDisposed);
  }

  [Fact]
  public void EditorOpensAPickedPdfSavesBesideItAndAsksBeforeDroppingEdits() {
    Form launcher = Start();
    string original = Path.Combine(temp, "doc.pdf");
    File.WriteAllText(original, "%PDF-1.4 original");
    Answer("选择需要编辑的PDF", DialogResult.OK, original);
    Assert.Equal("已打开独立编辑窗口。", Ask(MainView(launcher), "\"action\":\"chooseEditorPdf\"")["message"]);
    Form editor = OpenWindow("EditorWindow");
    Control web = (Control)Get(editor, "Web");
    string id = (string)Get(editor, "id");
    Until(() => PageText(web).Contains("/pdf-editor?id=" + id));
    Service("POST", "/editor/update?id=" + id, "%PDF-1.4 edited");
    Dictionary<string, object> reply = Ask(web, "\"action\":\"editorSave\"");
    Assert.True((bool)reply["success"]);
    // The edited PDF is saved beside the picked original, with a fixed suffix added before the
    // extension.
    Assert.Equal("%PDF-1.4 edited", File.ReadAllText(Path.Combine(temp, "doc（已编辑）.pdf")));
    // A later update leaves edits unsaved, so closing asks first; answering No still closes the
    // window and ends the service session.
    Service("POST", "/editor/update?id=" + id, "%PDF-1.4 edited again");
    Answer("PDF编辑", DialogResult.No);
    Assert.True((bool)Ask(MainView(launcher), "\"action\":\"closeEditor\"")["success"]);
    Assert.True(editor.IsDisposed);
    Assert.Null(Service("GET", "/editor/status")["id"]);
  }

  [Fact]
  public void EditorFallsBackToTheSaveFolderAndPassesServiceErrorsOn() {
    Form launcher = Start();
    Control view = MainView(launcher);
    Assert.Equal("编辑会话不存在。", Ask(view, "\"action\":\"openEditor\",\"editorId\":\"none\"")["message"]);
    Form editor = OpenEditor(launcher, "doc.pdf");
    File.WriteAllText(Path.Combine(temp, "file"), "");
    // Puts the original's folder under a plain file, so saving beside it must fail and the save
    // falls back to the save folder.
    Set(launcher, "editorOriginalPath", Path.Combine(temp, "file", "doc.pdf"));
    Assert.True((bool)Ask((Control)Get(editor, "Web"), "\"action\":\"editorSave\"")["success"]);
    Assert.True(File.Exists(Path.Combine(temp, "saved", "doc（已编辑）.pdf")));
    // Nothing is unsaved, so closing asks nothing.
    Assert.True((bool)Ask(view, "\"action\":\"closeEditor\"")["success"]);
    Assert.True(editor.IsDisposed);
  }

  [Fact]
  public void ExitAsksThenStopsTheServiceAndSavesBounds() {
    Form launcher = Start();
    // Deleted first, so the check below proves the bounds were written during this exit.
    File.Delete(Path.Combine(home, "data", "desktop-bounds.txt"));
    Answer("退出软件", DialogResult.Yes);
    launcher.Close();
    Until(() => launcher.IsDisposed);
    Until(() => !ServiceAnswers());
    Assert.True(File.Exists(Path.Combine(home, "data", "desktop-bounds.txt")));
  }

  [Fact]
  public void RendererFailureRebuildsTheMainViewAndKeepsTheEditorSession() {
    Form launcher = Start();
    Control view = MainView(launcher);
    string origin = (string)Get(launcher, "origin");
    Form editor = OpenEditor(launcher, "doc.pdf");
    string id = (string)Get(editor, "id");
    Enter(view, "crash");
    // A renderer crash must give a new view object that reaches ready again.
    Until(() => MainView(launcher) != view && (bool)Get(launcher, "ready"));
    Assert.True(editor.IsDisposed);
    Assert.Equal(origin, Get(launcher, "origin"));
    // The editor window is gone, but its service session survives with the same id.
    Assert.Equal(id, Service("GET", "/editor/status")["id"]);
  }

  [Fact]
  public void SessionEndAsksOnlyWhenEditsAreUnsaved() {
    Form launcher = Start();
    // With no editor open, the end of session is not refused.
    Assert.False(EndSession(launcher));
    Enter((Control)Get(OpenEditor(launcher, "doc.pdf"), "Web"), "{\"action\":\"editorDirty\",\"dirty\":true}");
    Until(() => (bool)Get(launcher, "lastEditorDirty"));
    Answer("PDF编辑", DialogResult.Yes);
    // With unsaved edits, answering Yes refuses the end of session and answering No lets it go
    // ahead.
    Assert.True(EndSession(launcher));
    Answer("PDF编辑", DialogResult.No);
    Assert.False(EndSession(launcher));
  }

  [Fact]
  public void LocalTakesOnlyTheServiceOrigin() {
    Form launcher = NewLauncher();
    Set(launcher, "origin", "http://127.0.0.1:5000");
    // Only the exact scheme, host and port of the origin count as local; another port, https or a
    // relative path are rejected.
    Assert.True((bool)Call(launcher, "Local", "http://127.0.0.1:5000/download?file=a"));
    Assert.False((bool)Call(launcher, "Local", "http://127.0.0.1:5001/"));
    Assert.False((bool)Call(launcher, "Local", "https://127.0.0.1:5000/"));
    Assert.False((bool)Call(launcher, "Local", "/download"));
  }

  [Fact]
  public void SafeNameKeepsTheLastSegmentAndNamesBlanks() {
    Assert.Equal("b.pdf", Call(null, "SafeName", "a/b.pdf"));
    // Only the last path segment is kept, and a blank name is replaced by a fixed default name.
    Assert.Equal("文档", Call(null, "SafeName", "  "));
  }
}
