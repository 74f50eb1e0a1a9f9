using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

// Panels and key presses share one X display, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HydroClips.Tests;

/// <summary>The panel as the README starts it: mono HydroClips.exe with stubs/ on PATH, on the test command's display.</summary>
sealed class Panel : IDisposable
{
    readonly Process process;
    readonly List<string> lines = [];

    public Panel()
    {
        var start = new ProcessStartInfo("mono", AudioHelperTests.Exe) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["PATH"] = Path.Combine(AudioHelperTests.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        start.Environment["XDG_CONFIG_HOME"] = Directory.CreateTempSubdirectory().FullName;
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (lines) if (e.Data != null) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
        process.BeginOutputReadLine();
        // The reply to the page's first call follows the panel's own config:get-all, which installs the shortcuts.
        Call(0, "config:get-all");
    }

    /// <summary>Sends a page message and returns the reply that carries its id.</summary>
    public JsonElement Call(int id, string channel, string args = "[]")
    {
        process.StandardInput.WriteLine($$"""{"id":{{id}},"channel":"{{channel}}","args":{{args}}}""");
        process.StandardInput.Flush();
        return JsonDocument.Parse(Expect($$"""{"id":{{id}},""")).RootElement;
    }

    /// <summary>Takes the first line on the panel's standard output that starts with the given text.</summary>
    public string Expect(string start)
    {
        var deadline = DateTime.Now.AddSeconds(20);
        lock (lines)
            while (true)
            {
                var line = lines.FirstOrDefault(l => l.StartsWith(start));
                if (line != null) { lines.Remove(line); return line; }
                if (DateTime.Now > deadline || !Monitor.Wait(lines, deadline - DateTime.Now)) throw new TimeoutException("No line starting " + start);
            }
    }

    /// <summary>The window's width, polled until it is the expected one or 5 s have passed.</summary>
    public static int Width(int expected)
    {
        int width = 0;
        for (int i = 0; i < 50 && width != expected; i++, Thread.Sleep(100))
            width = int.Parse(Regex.Match(Xdotool("search --name HydroClips getwindowgeometry"), @"Geometry: (\d+)x").Groups[1].Value);
        return width;
    }

    public static string Xdotool(string args)
    {
        using var tool = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true })!;
        var output = tool.StandardOutput.ReadToEnd();
        tool.WaitForExit();
        return output;
    }

    public void Dispose() { process.Kill(true); process.WaitForExit(); }
}

public class PanelTests
{
    [Fact]
    public void PageRequestsGetTheServiceRepliesOrErrors()
    {
        using var panel = new Panel();
        var hotkeys = panel.Call(1, "config:get-all").GetProperty("result").GetProperty("hotkeys");
        Assert.Equal("Alt+B Alt+F10 Alt+F9 Alt+F1", string.Join(" ", new[] { "toggleOverlay", "saveReplay", "toggleRecord", "takeScreenshot" }.Select(k => hotkeys.GetProperty(k).GetString())));
        Assert.Contains("no:such-channel", panel.Call(2, "no:such-channel").GetProperty("error").GetString());
    }

    [Fact]
    public void NativeDrawerCallWidensAndNarrowsTheWindow()
    {
        using var panel = new Panel();
        Assert.Equal(360, Panel.Width(360));
        panel.Call(1, "native:drawer", "[true]");
        Assert.Equal(1280, Panel.Width(1280));
        panel.Call(2, "native:drawer", "[false]");
        Assert.Equal(360, Panel.Width(360));
    }

    [Fact]
    public void ServiceEventsReachThePage()
    {
        using var panel = new Panel();
        panel.Call(1, "capture:toggle-record");
        Assert.Equal("""{"event":"capture:toggle-record","recording":true}""", panel.Expect("""{"event":"""));
    }

    [Fact]
    public void ShortcutsFireAndABadReloadKeepsThem()
    {
        using var panel = new Panel();
        Panel.Xdotool("keydown alt keydown F10 sleep 0.15 keyup F10 keyup alt");
        Assert.Contains("capture:replay", panel.Expect("""{"event":"""));
        var duplicate = """[{"toggleOverlay":"Alt+B","saveReplay":"Alt+B","toggleRecord":"Alt+F9","takeScreenshot":"Alt+F1"}]""";
        Assert.Contains("duplicate shortcut", panel.Call(1, "native:hotkeys", duplicate).GetProperty("error").GetString());
        Panel.Xdotool("keydown alt keydown F10 sleep 0.15 keyup F10 keyup alt");
        Assert.Contains("capture:replay", panel.Expect("""{"event":"""));
    }
}
