// Stand-in for the Edge WebView2 control, whose runtime does not exist off Windows. It renders no
// HTML: the page's part is played from the terminal. Each line on standard input that starts with
// "{" is a web message from the page now shown; any other line is an address that the page
// follows. Messages posted to the page are written to standard output, one line each.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, new Point(8, 8), Color.Gray);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = json;
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Control owner;
        public string Source { get; private set; } = "about:blank";
        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        // No page asks for a permission or a new window here; they stay for the caller's handlers.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        internal CoreWebView2(Control owner)
        {
            this.owner = owner;
            // Lines arrive on a reader thread and are raised as events on the UI thread.
            new Thread(() =>
            {
                for (string? line; (line = Console.ReadLine()) != null;)
                {
                    var text = line.Trim();
                    if (text.Length == 0 || owner.IsDisposed) continue;
                    owner.BeginInvoke(() =>
                    {
                        if (text.StartsWith("{")) WebMessageReceived?.Invoke(this, new(Source, text));
                        else Navigate(text);
                    });
                }
            }) { IsBackground = true }.Start();
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            owner.Invalidate();
            NavigationCompleted?.Invoke(this, new());
        }

        public void PostWebMessageAsJson(string json) { Console.Out.WriteLine(json); Console.Out.Flush(); }
    }
}
