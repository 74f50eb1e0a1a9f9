/*
 * Hosts a borderless side panel that shows a local web UI in WebView2 and relays its requests to a
 * Node backend process over stdin and stdout, one JSON object per line. Main either hands off to
 * audio capture or enforces a single instance before running the form. On first Shown the form
 * starts the backend and the WebView, maps the page's integer-id messages onto host-side ids
 * tracked in pending, and answers calls the backend makes into the host, such as dialogs, window
 * state and toasts. A low-level keyboard hook matches global shortcuts loaded from the backend's
 * config and runs their actions through the same request path. Closing only hides the window; the
 * process ends through Quit or a failed start, which stop the backend first.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace HydroClips;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // A first argument of "--audio" runs the process as an audio-capture helper with the
        // remaining arguments, before the mutex check, so such a process can run beside the UI
        // instance.
        if (args.FirstOrDefault() == "--audio") { AudioCapture.Run(args.Skip(1).ToArray()); return; }
        ApplicationConfiguration.Initialize();
        // The Local\ name makes the mutex per session, and first is false when another instance
        // already owns it. The using declaration holds the mutex until Main returns, which is
        // after Application.Run ends.
        using var singleton = new Mutex(true, @"Local\HydroClips.Native.V2", out var first);
        if (!first) { MessageBox.Show("HydroClips is already running. Press Alt+B to open it."); return; }
        Application.Run(new MainForm());
    }
}

sealed class MainForm : Form
{
    /// <summary>
    /// The background matches the form's BackColor, so nothing flashes before the page loads.
    /// </summary>
    private readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(12, 15, 22) };
    private readonly NotifyIcon tray = new();
    private delegate nint KeyboardProc(int code, nint message, nint data);
    /// <summary>
    /// The delegate handed to SetWindowsHookEx is kept in this field so the garbage collector
    /// cannot reclaim it while native code still calls it.
    /// </summary>
    private KeyboardProc? hookCallback;
    private nint hook;
    /// <summary>
    /// Maps host request ids of the form "host_N" to the completions awaiting the backend's reply.
    /// It is only touched on the UI thread, because Receive is marshalled there with BeginInvoke.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<JsonElement>> pending = [];
    /// <summary>
    /// Serializes writes to the backend's stdin so that two concurrent messages cannot interleave
    /// within one line.
    /// </summary>
    private readonly SemaphoreSlim backendWriteLock = new(1, 1);
    /// <summary>
    /// Both this table and combinations are keyed by the same ids, 1 to 4; this one holds the
    /// action channel for each id.
    /// </summary>
    private readonly Dictionary<int, string> shortcuts = [];
    /// <summary>
    /// Modifier bits follow the Windows MOD_ values: 1 Alt, 2 Ctrl, 4 Shift, 8 Win.
    /// </summary>
    private readonly Dictionary<int, (Keys Key, uint Modifiers)> combinations = [];
    /// <summary>
    /// Holds keys whose shortcut has fired and not yet been released, so key auto-repeat does not
    /// fire the action again.
    /// </summary>
    private readonly HashSet<int> heldKeys = [];
    private Process? backend;
    /// <summary>
    /// quitting separates a real exit from closing to the tray, and webReady gates the forwarding
    /// of backend events to the page.
    /// </summary>
    private bool quitting, webReady;
    private bool drawerOpen;
    /// <summary>
    /// Navigation and web messages are accepted only from URLs under this virtual host, which maps
    /// to the dist folder.
    /// </summary>
    private const string Origin = "https://app.hydroclips.local";
    private string root = AppContext.BaseDirectory;
    private int requestId;

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint h, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint h, int id);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint h, uint affinity);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int id, KeyboardProc callback, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("kernel32.dll", CharSet = CharSet.Auto)] private static extern nint GetModuleHandle(string name);

    public MainForm()
    {
        Text = "HydroClips · Native";
        BackColor = Color.FromArgb(12, 15, 22);
        FormBorderStyle = FormBorderStyle.None;
        ControlBox = false;
        StartPosition = FormStartPosition.Manual;
        var area = Screen.PrimaryScreen!.WorkingArea;
        // The window starts at 360 logical pixels wide, scaled to the DPI, and spans the full
        // working-area height at the left edge of the primary screen.
        Bounds = new(area.Left, area.Top, ScalePixels(360), area.Height);
        MinimumSize = new(360, 500);
        Controls.Add(web);
        var icon = Path.Combine(root, "icon.ico");
        if (File.Exists(icon)) Icon = new Icon(icon);
        tray.Icon = Icon; tray.Text = "HydroClips · Native"; tray.Visible = true;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open / hide · Alt+B", null, (_, _) => Toggle());
        menu.Items.Add("Save replay · Alt+F10", null, async (_, _) => await SafeAction("capture:replay"));
        menu.Items.Add("Start / stop recording · Alt+F9", null, async (_, _) => await SafeAction("capture:toggle-record"));
        menu.Items.Add("Screenshot · Alt+F1", null, async (_, _) => await SafeAction("recorder:capture-screenshot-direct"));
        // quitting is set before Close so that FormClosing lets the close through, and the backend
        // is stopped first.
        menu.Items.Add("Quit", null, async (_, _) => { quitting = true; await StopBackend(); Close(); });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => Toggle();
        // Setup runs on Shown, after the window handle exists, because BeginInvoke, CreateGraphics
        // and SetWindowDisplayAffinity need it.
        Shown += async (_, _) => await Initialize();
        FormClosing += (_, e) => { if (!quitting) { e.Cancel = true; Hide(); } };
        FormClosed += (_, _) => { tray.Dispose(); if (hook != 0) UnhookWindowsHookEx(hook); };
        Resize += (_, _) => UpdateSurfaceRegion();
        UpdateSurfaceRegion();
    }

    private async Task Initialize()
    {
        try
        {
            LayoutSurface();
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Hydro Clips");
            Directory.CreateDirectory(data);
            // The backend is bin\node.exe running backend.cjs, with all three standard streams
            // redirected and no console window.
            var start = new ProcessStartInfo(Path.Combine(root, "bin", "node.exe")) { WorkingDirectory = root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            start.ArgumentList.Add(Path.Combine(root, "backend.cjs")); 
            start.Environment["HYDRO_ROOT"] = root; start.Environment["HYDRO_HOST"] = Environment.ProcessPath!;
            backend = new Process { StartInfo = start, EnableRaisingEvents = true };
            // Each output line is marshalled to the UI thread, so Receive, pending and the form
            // state are only used from one thread.
            backend.OutputDataReceived += (_, e) => { if (e.Data is not null && !IsDisposed) BeginInvoke(() => Receive(e.Data)); };
            backend.ErrorDataReceived += (_, e) => { if (e.Data is not null) Log(e.Data); };
            // Requests still waiting fail at once, a quit's app:shutdown too, instead of waiting out
            // their timeout.
            backend.Exited += (_, _) => { if (!IsDisposed) BeginInvoke(() => { foreach (var promise in pending.Values) promise.TrySetException(new InvalidOperationException("Recording service unavailable.")); if (!quitting) tray.ShowBalloonTip(5000, "HydroClips", "Recording service stopped. Restart the app. Details are in native.log.", ToolTipIcon.Error); }); };
            // The handlers are attached before Start so that no line or exit is missed. The
            // backend starts before the WebView exists, so it is up when the page sends its first
            // request.
            backend.Start(); backend.BeginOutputReadLine(); backend.BeginErrorReadLine();
            var env = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HydroClips", "WebView2"));
            await web.EnsureCoreWebView2Async(env);
            web.CoreWebView2.SetVirtualHostNameToFolderMapping("app.hydroclips.local", Path.Combine(root, "dist"), CoreWebView2HostResourceAccessKind.Allow);
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Every permission request from the page is granted.
            web.CoreWebView2.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Allow;
            // Any navigation outside Origin is cancelled and passed to OpenUrl, which opens only
            // http and https addresses in the default browser.
            web.CoreWebView2.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal)) { e.Cancel = true; OpenUrl(e.Uri); } };
            web.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; OpenUrl(e.Uri); };
            // The page sends {id, channel, args} and gets back {id, result} or {id, error} with
            // the same integer id. The element is cloned so that it outlives the disposed document
            // across the await.
            web.CoreWebView2.WebMessageReceived += async (_, e) =>
            {
                if (!e.Source.StartsWith(Origin + "/", StringComparison.Ordinal)) return;
                try
                {
                    using var document = JsonDocument.Parse(e.WebMessageAsJson);
                    var message = document.RootElement.Clone();
                    // A message without an integer id goes to the outer catch and is only logged,
                    // with no reply.
                    var id = message.GetProperty("id").GetInt32();
                    try
                    {
                        var result = await Request(message.GetProperty("channel").GetString()!, message.GetProperty("args"));
                        web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, result }));
                    }
                    catch (Exception error)
                    {
                        web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, error = error.Message }));
                    }
                }
                catch (Exception error) { Log(error.Message); }
            };
            // This runs after every navigation, so each page load reloads the config and rebuilds
            // the shortcut tables.
            web.CoreWebView2.NavigationCompleted += async (_, _) =>
            {
                webReady = true;
                // config:get-all must return a "hotkeys" object with all four string settings. A
                // bad or duplicate shortcut, a hook failure or a backend error each end up in the
                // warning balloon.
                try { var config = await Request("config:get-all", JsonSerializer.SerializeToElement(Array.Empty<object>())); RegisterShortcuts(config.GetProperty("hotkeys")); }
                catch (Exception error) { Log(error.ToString()); tray.ShowBalloonTip(5000, "Shortcut conflict", error.Message + ". Close the previous HydroClips app or choose different shortcuts.", ToolTipIcon.Warning); }
            };
            web.CoreWebView2.Navigate($"{Origin}/index.html");
            // Unless the process was started with --diagnostics, the window is excluded from
            // screen capture.
            if (!Environment.GetCommandLineArgs().Contains("--diagnostics"))
                SetWindowDisplayAffinity(Handle, 0x00000011); // WDA_EXCLUDEFROMCAPTURE
        }
        catch (Exception error)
        {
            Log(error.ToString());
            MessageBox.Show("HydroClips could not start. Ensure Microsoft Edge WebView2 Runtime is installed.\n\n" + error.Message);
            // quitting is set so that Close really closes instead of hiding to the tray.
            quitting = true; await StopBackend(); Close();
        }
    }

    /// <summary>
    /// Sends {id, channel, args} and awaits the reply that Receive matches by id; the third call,
    /// for example, uses "host_3". After 5 minutes it fails with a TimeoutException, and the
    /// backend's exit fails it at once. The finally block drops the entry, so a late reply is
    /// ignored.
    /// </summary>
    private async Task<JsonElement> Request(string channel, JsonElement args)
    {
        if (backend is null || backend.HasExited) throw new InvalidOperationException("Recording service unavailable.");
        var id = "host_" + Interlocked.Increment(ref requestId);
        // Continuations run asynchronously, so completing the promise inside Receive does not run
        // the awaiting caller inline.
        var promise = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = promise;
        try
        {
            await SendToBackend(new { id, channel, args });
            return await promise.Task.WaitAsync(TimeSpan.FromMinutes(5));
        }
        finally { pending.Remove(id); }
    }

    private async Task SendToBackend(object message)
    {
        await backendWriteLock.WaitAsync();
        try
        {
            // The check is repeated under the lock because the backend may exit while a writer
            // waits.
            if (backend is null || backend.HasExited) throw new InvalidOperationException("Recording service unavailable.");
            await backend.StandardInput.WriteLineAsync(JsonSerializer.Serialize(message));
        }
        finally { backendWriteLock.Release(); }
    }

    /// <summary>
    /// Backend lines fall into three kinds: a native call into the host, an event forwarded
    /// verbatim to the page, or a reply to a pending host request. Being async void, it catches and
    /// logs every failure itself.
    /// </summary>
    private async void Receive(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var message = document.RootElement;
            if (message.TryGetProperty("native", out var nativeCall))
            {
                // A native call carries a string id, and the reply {id, result} has a null result
                // for every name except directory.
                var id = message.GetProperty("id").GetString()!;
                object? result = null;
                try
                {
                    var args = message.GetProperty("args");
                    switch (nativeCall.GetString())
                    {
                        case "open-url": OpenUrl(args[0].GetString()!); break;
                        case "open-path": Process.Start(new ProcessStartInfo(args[0].GetString()!) { UseShellExecute = true }); break;
                        case "show-file": Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { "/select," + args[0].GetString() } }); break;
                        // Shows a modal folder picker owned by the form and returns the chosen
                        // path, or null when it is cancelled.
                        case "directory": using (var dialog = new FolderBrowserDialog()) result = dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null; break;
                        case "hide": Hide(); break;
                        case "minimize": WindowState = FormWindowState.Minimized; break;
                        case "maximize": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
                        case "toggle": Toggle(); break;
                        // args[0] is a boolean that switches the wide drawer layout on or off.
                        case "drawer": drawerOpen = args[0].GetBoolean(); LayoutSurface(); break;
                        case "hotkeys": RegisterShortcuts(args[0]); break;
                        case "toast": tray.ShowBalloonTip(3000, args[0].GetProperty("title").GetString() ?? "HydroClips", args[0].GetProperty("message").GetString() ?? "", args[0].GetProperty("type").GetString() == "error" ? ToolTipIcon.Error : ToolTipIcon.Info); break;
                    }
                    // A name that matches no case still gets a reply with a null result.
                    await SendToBackend(new { id, result });
                }
                catch (Exception error) { await SendToBackend(new { id, error = error.Message }); }
            }
            else if (message.TryGetProperty("event", out _))
            { if (webReady) web.CoreWebView2.PostWebMessageAsJson(line); }
            else if (message.TryGetProperty("id", out var responseId) && pending.TryGetValue(responseId.GetString()!, out var promise))
            {
                // The backend's error text becomes the message of the exception the caller sees.
                if (message.TryGetProperty("error", out var error)) promise.TrySetException(new Exception(error.GetString()));
                else promise.TrySetResult(message.GetProperty("result").Clone());
            }
        }
        catch (Exception error) { Log(error.ToString()); }
    }

    /// <summary>
    /// Parses the four settings, such as "Ctrl+Shift+S", which gives modifiers 2|4 = 6 and Keys.S.
    /// Everything is built in new dictionaries and validated first, so a bad config throws and
    /// leaves the previous shortcuts active.
    /// </summary>
    private void RegisterShortcuts(JsonElement config)
    {
        var nextCombinations = new Dictionary<int, (Keys Key, uint Modifiers)>();
        var nextShortcuts = new Dictionary<int, string>();
        var id = 1;
        foreach (var (setting, action) in new[] { ("toggleOverlay", "toggle"), ("saveReplay", "capture:replay"), ("toggleRecord", "capture:toggle-record"), ("takeScreenshot", "recorder:capture-screenshot-direct") })
        {
            // Each part that is not a modifier overwrites key, and a part that fails to parse sets
            // key back to Keys.None.
            var parts = config.GetProperty(setting).GetString()!.Split('+');
            uint modifiers = 0; var key = Keys.None;
            foreach (var part in parts)
                switch (part.ToLowerInvariant())
                { case "alt": modifiers |= 1; break; case "ctrl": case "control": modifiers |= 2; break; case "shift": modifiers |= 4; break; case "win": case "super": modifiers |= 8; break; default: Enum.TryParse(part, true, out key); break; }
            // Each shortcut needs a key and at least one modifier, and no two of the four settings
            // may share a combination.
            if (key == Keys.None || modifiers == 0 || nextCombinations.Values.Any(v => v.Key == key && v.Modifiers == modifiers)) throw new Exception("Invalid or duplicate shortcut: " + string.Join('+', parts));
            nextCombinations[id] = (key, modifiers); nextShortcuts[id++] = action;
        }
        // The hook is installed once, on the first valid config, and later calls only swap the
        // tables. Id 13 is WH_KEYBOARD_LL, and thread 0 makes it global.
        if (hook == 0)
        {
            hookCallback = KeyboardHook;
            hook = SetWindowsHookEx(13, hookCallback, GetModuleHandle(null!), 0);
            if (hook == 0) throw new Exception("Windows keyboard hook could not start: " + Marshal.GetLastWin32Error());
        }
        // heldKeys is cleared so that a key held during reconfiguration does not stay suppressed.
        combinations.Clear(); shortcuts.Clear(); heldKeys.Clear();
        foreach (var entry in nextCombinations) combinations[entry.Key] = entry.Value;
        foreach (var entry in nextShortcuts) shortcuts[entry.Key] = entry.Value;
    }

    /// <summary>
    /// Runs for every key event system-wide on the installing UI thread; the key is read as vkCode
    /// at offset 0 of KBDLLHOOKSTRUCT. Key-up messages, 0x101 and 0x105, release a key, and
    /// key-down messages, 0x100 and 0x104, are matched.
    /// </summary>
    private nint KeyboardHook(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            var key = Marshal.ReadInt32(data);
            var messageValue = (int)message;
            if (messageValue is 0x101 or 0x105) heldKeys.Remove(key);
            if (messageValue is 0x100 or 0x104)
            {
                uint modifiers = 0;
                // Alt counts if its async state is down or the event's flags at offset 8 carry
                // LLKHF_ALTDOWN, 0x20. Modifiers must match exactly, so Ctrl+Alt+B does not
                // trigger Alt+B.
                if (GetAsyncKeyState(0x12) < 0 || (Marshal.ReadInt32(data, 8) & 0x20) != 0) modifiers |= 1;
                if (GetAsyncKeyState(0x11) < 0) modifiers |= 2;
                if (GetAsyncKeyState(0x10) < 0) modifiers |= 4;
                if (GetAsyncKeyState(0x5B) < 0 || GetAsyncKeyState(0x5C) < 0) modifiers |= 8;
                foreach (var entry in combinations)
                    if ((int)entry.Value.Key == key && entry.Value.Modifiers == modifiers)
                    {
                        // Only the first key-down fires the action, deferred with BeginInvoke so
                        // the hook returns quickly.
                        if (heldKeys.Add(key)) { var action = shortcuts[entry.Key]; BeginInvoke(() => { if (action == "toggle") Toggle(); else SafeAction(action); }); }
                        // A matched key, repeats included, is swallowed: returning nonzero keeps
                        // it from other applications.
                        return 1;
                    }
            }
        }
        return CallNextHookEx(hook, code, message, data);
    }
    /// <summary>
    /// Converts logical pixels to device pixels: 360 at 144 DPI gives 540.
    /// </summary>
    private int ScalePixels(int value) { using var graphics = CreateGraphics(); return (int)Math.Round(value * graphics.DpiX / 96.0); }

    private void LayoutSurface()
    {
        var area = Screen.FromControl(this).WorkingArea;
        // At 120 DPI the drawer asks for 1600 pixels, but the width never exceeds the working
        // area.
        var width = Math.Min(ScalePixels(drawerOpen ? 1280 : 360), area.Width);
        Bounds = new(area.Left, area.Top, width, area.Height);
        UpdateSurfaceRegion();
    }
    /// <summary>
    /// Clips the window to the 360-pixel rail, plus, when the drawer is open, a rounded panel inset
    /// 16 pixels from the rail and the edges, so the gap around the panel is cut out of the window.
    /// </summary>
    private void UpdateSurfaceRegion()
    {
        // A zero-sized client area, for example when minimized, keeps the current region.
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        var railWidth = Math.Min(ScalePixels(360), ClientSize.Width);
        path.AddRectangle(new Rectangle(0, 0, railWidth, ClientSize.Height));
        if (drawerOpen)
        {
            var inset = ScalePixels(16);
            // At 96 DPI with a 1280×1000 client, this gives (376, 16, 888, 968) with 48-pixel
            // corners.
            var rect = new Rectangle(railWidth + inset, inset, ClientSize.Width - railWidth - inset * 2, ClientSize.Height - inset * 2);
            if (rect.Width > 0 && rect.Height > 0)
            {
                var diameter = Math.Min(ScalePixels(48), Math.Min(rect.Width, rect.Height));
                path.StartFigure();
                path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
                path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
                path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
                path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
                path.CloseFigure();
            }
        }
        // The old region is disposed only after the new one is assigned.
        var previous = Region;
        Region = new Region(path);
        previous?.Dispose();
    }

    private void Toggle()
    {
        // Hides the window if it is shown and not minimized; otherwise it restores, re-lays out
        // and brings the window to the front as topmost.
        if (Visible && WindowState != FormWindowState.Minimized) Hide();
        else { Show(); WindowState = FormWindowState.Normal; LayoutSurface(); TopMost = true; Activate(); SetForegroundWindow(Handle); }
    }

    /// <summary>
    /// Runs a parameterless backend action, discards the result and shows any failure as a balloon.
    /// </summary>
    private async Task SafeAction(string action)
    {
        try { await Request(action, JsonSerializer.SerializeToElement(Array.Empty<object>())); }
        catch (Exception error) { tray.ShowBalloonTip(5000, "HydroClips", error.Message, ToolTipIcon.Error); }
    }
    private static void OpenUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
    private async Task StopBackend()
    {
        if (backend is null || backend.HasExited) return;
        // Asks the backend to shut down cleanly, waiting up to 20 s in all for its reply and its exit.
        // Any failure or timeout kills the whole process tree.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // If the backend exits before replying, the pending shutdown request fails at once, and
        // the catch finds the process already gone.
        try { await Request("app:shutdown", JsonSerializer.SerializeToElement(Array.Empty<object>())).WaitAsync(limit.Token); await backend.WaitForExitAsync(limit.Token); }
        catch { if (!backend.HasExited) backend.Kill(true); }
    }
    /// <summary>
    /// Appends a timestamped line to native.log in the roaming "Hydro Clips" folder, and any
    /// failure to write is ignored.
    /// </summary>
    private static void Log(string s)
    { try { File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Hydro Clips", "native.log"), DateTime.Now + " " + s + "\n"); } catch { } }
}
