// A stand-in for the WebView2 browser control (Microsoft.Web.WebView2), compiled off Windows in
// place of the real package, whose Edge runtime these machines lack. It holds only what the
// launcher uses. It loads pages over HTTP and shows their address, title and text instead of
// rendering them, runs no script, and plays the page's part through one input line.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
  public class WebView2RuntimeNotFoundException : Exception {}

  public class CoreWebView2Environment {
    public string BrowserVersionString { get { return GetAvailableBrowserVersionString(); } }

    /// <summary>
    /// Returns a fixed string and never throws, whereas the real call reports the installed
    /// runtime's version and throws WebView2RuntimeNotFoundException when no runtime is installed.
    /// </summary>
    public static string GetAvailableBrowserVersionString() {
      return "WebView2替身 1.0";
    }

    /// <summary>
    /// Ignores browserExecutableFolder and always succeeds, whereas the real call locates a runtime
    /// and can fail when none is found.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
      Directory.CreateDirectory(userDataFolder);
      return Task.FromResult(new CoreWebView2Environment());
    }
  }

  public class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
  }

  public enum CoreWebView2PermissionState { Default, Allow, Deny }

  public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

  public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    public string Uri { get; set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    public bool IsSuccess { get; set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public string Uri { get; set; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
    public CoreWebView2PermissionState State { get; set; }
  }

  public class CoreWebView2ProcessFailedEventArgs : EventArgs {
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    public string Source { get; set; }
    public string WebMessageAsJson { get; set; }
  }

  public class CoreWebView2DownloadOperation {
    public CoreWebView2DownloadState State { get; private set; }
    public event EventHandler<object> StateChanged;

    internal void Finish(CoreWebView2DownloadState state) {
      State = state;
      StateChanged?.Invoke(this, null);
    }
  }

  public class CoreWebView2DownloadStartingEventArgs : EventArgs {
    public string ResultFilePath { get; set; }
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
    public CoreWebView2DownloadOperation DownloadOperation { get; set; }
  }

  public class CoreWebView2 {
    static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });
    readonly WinForms.WebView2 view;
    string address;

    internal CoreWebView2(WinForms.WebView2 view) {
      this.view = view;
    }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public string DocumentTitle { get; private set; } = "";

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<object> DocumentTitleChanged;

    public async void Navigate(string uri) {
      CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      NavigationStarting?.Invoke(this, starting);
      if (starting.Cancel) {
        view.Append("已阻止导航：" + uri);
        return;
      }
      bool success = false;
      try {
        using (HttpResponseMessage response = await client.GetAsync(uri)) {
          if (view.IsDisposed) return;
          ContentDispositionHeaderValue disposition = response.Content.Headers.ContentDisposition;
          if (disposition != null && disposition.DispositionType == "attachment") {
            await Download(response, disposition.FileNameStar ?? disposition.FileName?.Trim('"'));
            return;
          }
          string html = await response.Content.ReadAsStringAsync();
          if (view.IsDisposed) return;
          address = uri;
          Match title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
          DocumentTitle = title.Success ? title.Groups[1].Value.Trim() : uri;
          // The page's text is its markup without tags, since nothing renders it.
          string text = Regex.Replace(Regex.Replace(html, "<(script|style|title)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]*>", "\n");
          view.ShowPage("地址：" + uri + "\r\n标题：" + DocumentTitle + "\r\n状态：" + (int)response.StatusCode + "\r\n\r\n" + Regex.Replace(text.Trim(), "\\s*\n\\s*", "\r\n"));
          // Raised after every loaded page even when the title is unchanged; the real event fires
          // only when the title changes.
          DocumentTitleChanged?.Invoke(this, null);
          success = response.IsSuccessStatusCode;
        }
      } catch (Exception exception) {
        if (view.IsDisposed) return;
        view.Append("无法加载：" + uri + "（" + exception.Message + "）");
      }
      NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
    }

    async Task Download(HttpResponseMessage response, string name) {
      string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
      CoreWebView2DownloadStartingEventArgs starting = new CoreWebView2DownloadStartingEventArgs {
        ResultFilePath = Path.Combine(downloads, Path.GetFileName(name ?? response.RequestMessage.RequestUri.AbsolutePath)),
        DownloadOperation = new CoreWebView2DownloadOperation()
      };
      // Handled is never read here, while the real control shows its own download UI unless a
      // handler sets Handled.
      DownloadStarting?.Invoke(this, starting);
      if (starting.Cancel) {
        view.Append("下载已取消：" + starting.ResultFilePath);
        return;
      }
      CoreWebView2DownloadState state = CoreWebView2DownloadState.Completed;
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(starting.ResultFilePath));
        using (FileStream output = new FileStream(starting.ResultFilePath, FileMode.Create, FileAccess.Write)) await response.Content.CopyToAsync(output);
      } catch {
        state = CoreWebView2DownloadState.Interrupted;
      }
      view.Append((state == CoreWebView2DownloadState.Completed ? "下载完成：" : "下载中断：") + starting.ResultFilePath);
      starting.DownloadOperation.Finish(state);
    }

    /// <summary>
    /// Runs nothing and always yields the JSON text null, whereas the real call runs the script in
    /// the page and returns its result as JSON.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript) {
      view.Append("脚本（未运行）：" + javaScript);
      return Task.FromResult("null");
    }

    /// <summary>
    /// Only writes the message into the page text; the real call delivers it to the page's script.
    /// </summary>
    public void PostWebMessageAsJson(string webMessageAsJson) {
      view.Append("宿主消息：" + webMessageAsJson);
    }

    // The page line acts as the page would: it posts a message, follows a link, asks for a new
    // window or lets the renderer fail.
    internal void Act(string line) {
      if (line.StartsWith("{")) {
        view.Append("页面消息：" + line);
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = address, WebMessageAsJson = line });
      } else if (line.StartsWith("go ")) {
        Navigate(Resolve(line.Substring(3)));
      } else if (line.StartsWith("open ")) {
        NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = Resolve(line.Substring(5)) });
      } else if (line == "crash") {
        view.Append("渲染进程已停止。");
        ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.RenderProcessExited });
      } else {
        view.Append("页面行只接受 {消息}、go 地址、open 地址 或 crash。");
      }
    }

    string Resolve(string url) {
      return new Uri(new Uri(address), url.Trim()).AbsoluteUri;
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    readonly TextBox line = new TextBox { Dock = DockStyle.Top };

    public WebView2() {
      Controls.Add(page);
      Controls.Add(line);
      line.KeyDown += (s, e) => {
        if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
        e.SuppressKeyPress = true;
        string text = line.Text.Trim();
        line.Text = "";
        try { CoreWebView2.Act(text); } catch (Exception exception) { Append("页面行出错：" + exception.Message); }
      };
    }

    public CoreWebView2 CoreWebView2 { get; private set; }

    // Mono lays the page out too short when the view is docked before its window shows, so the
    // layout runs again once it is visible.
    protected override void OnVisibleChanged(EventArgs e) {
      base.OnVisibleChanged(e);
      PerformLayout();
    }

    /// <summary>
    /// Ignores the environment and creates the core at once, whereas the real call starts the
    /// browser asynchronously and can fail.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
      return Task.FromResult(0);
    }

    internal void ShowPage(string text) {
      page.Text = text + "\r\n";
    }

    internal void Append(string text) {
      if (!IsDisposed) page.AppendText("\r\n" + text + "\r\n");
    }
  }
}
