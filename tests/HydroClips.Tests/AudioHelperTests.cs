using System.Diagnostics;
using NAudio.Wave;

namespace HydroClips.Tests;

/// <summary>The audio helper, run as the recording service runs it: mono HydroClips.exe --audio ...</summary>
public class AudioHelperTests
{
    /// <summary>
    /// Five levels up from the test binaries' folder, which Exe is resolved against.
    /// </summary>
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    internal static readonly string Exe = Path.Combine(Root, "src/HydroClips/bin/Debug/net48/HydroClips.exe");
    /// <summary>
    /// The float levels times 32767, cut toward zero: 0.75 gives 24575, -0.25 gives -8191, 0.5
    /// gives 16383.
    /// </summary>
    const short SystemLeft = 24575, SystemRight = -8191, MicLeft = 16383, MicRight = -16383;

    /// <summary>Writes a 16-bit WAV made of parts, each a duration and a constant level per channel.</summary>
    internal static string Wav(int rate, params (double Seconds, float[] Levels)[] parts)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        // The channel count comes from the first part, so every part must give the same number of
        // levels.
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, parts[0].Levels.Length));
        foreach (var (seconds, levels) in parts)
            for (int i = 0; i < (int)(seconds * rate); i++)
                foreach (var level in levels) writer.WriteSample(level);
        return path;
    }

    /// <summary>Runs the helper for the given milliseconds of output and returns its samples and stderr.</summary>
    internal static (short[] Samples, string Errors) Record(string args, int milliseconds, string? system, string? mic, Func<Task>? during = null)
    {
        var start = new ProcessStartInfo("mono", $"{Exe} --audio {args}") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["WASAPI_LOOPBACK_WAV"] = system;
        start.Environment["WASAPI_CAPTURE_WAV"] = mic;
        using var helper = Process.Start(start)!;
        // Standard error is drained alongside standard output so neither pipe can fill and stall
        // the helper; its text is read only after the kill.
        var errors = helper.StandardError.ReadToEndAsync();
        var pressing = during?.Invoke();
        // Milliseconds times 48 frames times channels times 2 bytes; 1000 ms with --separate,
        // which outputs mix, system and microphone pairs, is 576000 bytes.
        var bytes = new byte[milliseconds * 48 * (args.Contains("--separate") ? 6 : 2) * 2];
        helper.StandardOutput.BaseStream.ReadExactly(bytes);
        // The key presses finish before the helper is killed.
        pressing?.Wait();
        helper.Kill();
        helper.WaitForExit();
        var samples = new short[bytes.Length / 2];
        Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
        return (samples, errors.Result);
    }

    /// <summary>
    /// The default of 2 allows for rounding in the helper's conversions.
    /// </summary>
    static bool Near(int actual, int expected, int tolerance = 2) => Math.Abs(actual - expected) <= tolerance;

    [Fact]
    public void SeparateTracksCarryTheClampedMixThenSystemThenMicrophone()
    {
        var system = Wav(48000, (2, new[] { 0.75f, -0.25f }));
        var mic = Wav(48000, (2, new[] { 0.5f, -0.5f }));
        var (samples, errors) = Record("--system --mic --separate", 1000, system, mic);
        Assert.Equal("", errors);
        int clamped = 0;
        // Each frame is six samples: mix at 0 and 1, system at 2 and 3, microphone at 4 and 5.
        for (int i = 0; i < samples.Length; i += 6)
        {
            Assert.True(samples[i + 2] == 0 || Near(samples[i + 2], SystemLeft) && Near(samples[i + 3], SystemRight), $"system track at {i}");
            Assert.True(samples[i + 4] == 0 || Near(samples[i + 4], MicLeft) && Near(samples[i + 5], MicRight), $"microphone track at {i}");
            // Left sums past the 16-bit limit, 24575 + 16383 = 40958, so it must clamp to 32767;
            // right, -8191 - 16383 = -24574, stays in range.
            Assert.True(Near(samples[i], Math.Min(32767, samples[i + 2] + samples[i + 4])), $"left mix at {i}");
            Assert.True(Near(samples[i + 1], samples[i + 3] + samples[i + 5]), $"right mix at {i}");
            if (samples[i] == 32767 && samples[i + 4] != 0) clamped++;
        }
        Assert.True(clamped > samples.Length / 6 / 2, $"only {clamped} frames carry both sources");
    }

    [Fact]
    public void VoiceModesKeepTheMicrophoneOutWhenTheyShould()
    {
        var system = Wav(48000, (2, new[] { 0.75f, -0.25f }));
        // The quiet part at 0.01 comes out as 327.
        var mic = Wav(48000, (0.3, new[] { 0.5f, 0.5f }), (1.5, new[] { 0.01f, 0.01f }));

        var (muted, _) = Record("--system --mic --separate --mode=mute", 500, system, mic);
        for (int i = 0; i < muted.Length; i += 6)
            Assert.True(muted[i + 4] == 0 && muted[i] == muted[i + 2], $"muted microphone reached the mix at {i}");

        // Loud speech opens the microphone; after it, quiet input passes for the 20-frame hold only.
        var (vad, _) = Record("--mic --separate --mode=vad", 1500, null, mic);
        int loud = 0, quiet = 0;
        for (int i = 0; i < vad.Length; i += 6)
        {
            if (Near(vad[i + 4], MicLeft)) loud++;
            if (Near(vad[i + 4], 327)) quiet++;
        }
        // Loud input lasts 14400 frames; the quiet range centres on 9600 frames, 200 ms at 48 kHz.
        Assert.InRange(loud, 12000, 15000);
        Assert.InRange(quiet, 8400, 10600);
    }

    [Fact]
    public void MonoMicrophoneAt44100ComesOutAs48kStereo()
    {
        var mic = Wav(44100, (0.5, new[] { 0.5f }));
        var (samples, _) = Record("--mic", 1000, null, mic);
        int sounding = 0;
        for (int i = 0; i < samples.Length; i += 2)
        {
            Assert.Equal(samples[i], samples[i + 1]);
            // A wide tolerance of 400 leaves room for the resampler's output near 16383.
            if (Near(samples[i], MicLeft, 400)) sounding++;
        }
        // Half a second of sound is 24000 frames at 48 kHz.
        Assert.InRange(sounding, 23000, 24500);
    }

    [Fact]
    public void MissingMicrophoneIsReportedAndTheStreamFlows()
    {
        var system = Wav(48000, (2, new[] { 0.75f, -0.25f }));
        var (samples, errors) = Record("--system --mic", 500, system, null);
        Assert.StartsWith("Microphone: ", errors);
        Assert.Contains(samples, s => Near(s, SystemLeft));
    }

    [Fact]
    public void PushToTalkPassesTheMicrophoneOnlyWhileItsKeyIsHeld()
    {
        var mic = Wav(48000, (3, new[] { 0.5f, 0.5f }));
        var (samples, _) = Record("--mic --mode=push_to_talk --key=V", 2000, null, mic, () => Task.Run(() => { Thread.Sleep(400); Panel.Xdotool("keydown v sleep 0.5 keyup v"); }));
        // The first and last 9600 samples, 100 ms of stereo each, fall outside the key press,
        // which starts about 400 ms in.
        Assert.All(samples.Take(9600).Concat(samples.Skip(samples.Length - 9600)), s => Assert.Equal(0, s));
        // Held for half a second: 24000 frames at 48 kHz.
        Assert.InRange(samples.Count(s => Near(s, MicLeft)) / 2, 21000, 27000);
    }
}
