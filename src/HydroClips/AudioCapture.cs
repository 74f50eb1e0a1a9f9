/*
 * Captures system loopback audio, microphone audio or both through WASAPI and converts each source
 * to 48 kHz stereo float. Every 10 ms it mixes them and writes 16-bit little-endian PCM to
 * standard output. Each device's capture callback fills its own buffer, while the main loop pulls
 * a 480-frame block from every buffer, applies the microphone voice mode and paces itself against
 * a stopwatch. Writing ends when stdout throws an IOException, and the devices that were started
 * are then stopped and disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Keys = System.Windows.Forms.Keys;

namespace HydroClips;

internal static class AudioCapture {
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);

    public static void Run(string[] args) {
        var devices = new List<WasapiCapture>();
        var sources = new List<(ISampleProvider source, bool isMic)>();
        bool system = args.Contains("--system"), mic = args.Contains("--mic"), separateTracks = args.Contains("--separate");
        string voiceMode = args.FirstOrDefault(a => a.StartsWith("--mode="))?.Split('=')[1] ?? "always";
        // If the key name does not parse, TryParse leaves pttKey as Keys.None.
        Enum.TryParse(args.FirstOrDefault(a => a.StartsWith("--key="))?.Split('=')[1] ?? "V", true, out Keys pttKey);

        try {
            foreach (var (enabled, isMic) in new[] { (system, false), (mic, true) }) {
                if (!enabled) continue;
                try {
                    var device = isMic ? new WasapiCapture() : new WasapiLoopbackCapture();
                    // With ReadFully, a short buffer is padded with silence, so every read returns
                    // a full block. Audio beyond two seconds is dropped rather than piling up.
                    var buffer = new BufferedWaveProvider(device.WaveFormat) { BufferDuration = TimeSpan.FromSeconds(2), DiscardOnBufferOverflow = true, ReadFully = true };
                    device.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
                    device.RecordingStopped += (_, e) => { if (e.Exception != null) Console.Error.WriteLine("Audio device stopped: " + e.Exception.Message); };
                    ISampleProvider source = buffer.ToSampleProvider();
                    if (source.WaveFormat.Channels == 1) source = new MonoToStereoSampleProvider(source);
                    // This handles sources that are still not stereo after the mono check.
                    if (source.WaveFormat.Channels != 2) source = new MultiplexingSampleProvider(new[] { source }, 2);
                    if (source.WaveFormat.SampleRate != 48000) source = new WdlResamplingSampleProvider(source, 48000);
                    sources.Add((source, isMic));
                    devices.Add(device);
                    device.StartRecording();
                } catch (Exception e) {
                    Console.Error.WriteLine((isMic ? "Microphone" : "System audio") + ": " + e.Message);
                }
            }

            Stream output = Console.OpenStandardOutput();
            // 960 floats hold 480 interleaved stereo frames, which is 10 ms at 48 kHz.
            var mixTrack = new float[960];
            var systemTrack = new float[960];
            var micTrack = new float[960];
            var sourceFrame = new float[960];
            // Each of the 480 frames takes 2 bytes per channel. Separate mode has 6 channels (mix,
            // system, mic), giving 5760 bytes, and the mixed-only output gives 1920 bytes.
            byte[] buffer10ms = new byte[separateTracks ? 480 * 6 * 2 : 480 * 2 * 2];
            int holdRemaining = 0;
            var timer = Stopwatch.StartNew();
            long frame = 0;

            while (true) {
                Array.Clear(mixTrack, 0, mixTrack.Length); Array.Clear(systemTrack, 0, systemTrack.Length); Array.Clear(micTrack, 0, micTrack.Length);
                foreach (var (source, isMic) in sources) {
                    Array.Clear(sourceFrame, 0, sourceFrame.Length);
                    source.Read(sourceFrame, 0, sourceFrame.Length);
                    bool publish = true;
                    if (isMic) {
                        // The high bit of GetAsyncKeyState is set while the key is held down.
                        if (voiceMode == "push_to_talk") publish = (GetAsyncKeyState((int)pttKey) & 0x8000) != 0;
                        else if (voiceMode == "mute") publish = false;
                        else if (voiceMode == "vad") {
                            // A block above 0.02 amplitude resets the hold to 20. That block and
                            // the next 19 quiet blocks are published, which keeps the microphone
                            // open about 190 ms after the last loud block.
                            if (sourceFrame.Any(v => Math.Abs(v) > 0.02f)) holdRemaining = 20;
                            publish = holdRemaining-- > 0;
                        }
                    }
                    if (publish)
                        for (int i = 0; i < mixTrack.Length; i++) {
                            mixTrack[i] += sourceFrame[i];
                            (isMic ? micTrack : systemTrack)[i] += sourceFrame[i];
                        }
                }
                for (int i = 0; i < 480; i++)
                    for (int ch = 0; ch < (separateTracks ? 6 : 2); ch++) {
                        // Channels 0–1 take the mix, 2–3 the system track and 4–5 the mic track,
                        // and ch % 2 picks left or right. Clamping prevents wraparound, so 0.5
                        // becomes 16383.
                        short sample = (short)(Math.Clamp((ch < 2 ? mixTrack : ch < 4 ? systemTrack : micTrack)[i * 2 + ch % 2], -1f, 1f) * 32767f);
                        int offset = (i * (separateTracks ? 6 : 2) + ch) * 2;
                        // The low byte is written first (little-endian).
                        buffer10ms[offset] = (byte)sample; buffer10ms[offset + 1] = (byte)(sample >> 8);
                    }
                output.Write(buffer10ms);
                frame++;
                // The wait is measured against an absolute 10 ms schedule so sleep overshoot does
                // not accumulate. For example, frame 100 at 995 ms sleeps 5 ms, and a late loop
                // skips the sleep to catch up.
                int wait = (int)(frame * 10 - timer.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
        } catch (IOException) {
        } finally {
            foreach (var device in devices) { device.StopRecording(); device.Dispose(); }
        }
    }
}
