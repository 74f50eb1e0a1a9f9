// Stand-in for NAudio.Wasapi's capture devices, which need Windows' WASAPI endpoints. A device is
// the WAV file that an environment variable names, delivered in 10 ms blocks at the pace of real
// time; without that file the constructor throws, as on a machine without that endpoint.
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    /// <summary>The default microphone: the WAV file named by WASAPI_CAPTURE_WAV.</summary>
    public class WasapiCapture : IDisposable
    {
        private readonly WaveFileReader reader;
        private Thread? thread;
        private volatile bool stopping;
        public WaveFormat WaveFormat => reader.WaveFormat;
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public WasapiCapture() : this("WASAPI_CAPTURE_WAV", "microphone") { }

        protected WasapiCapture(string variable, string endpoint)
        {
            var path = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new InvalidOperationException($"No {endpoint} endpoint found ({variable} names no WAV file)");
            reader = new WaveFileReader(path);
        }

        public void StartRecording()
        {
            thread = new Thread(() =>
            {
                var block = new byte[WaveFormat.AverageBytesPerSecond / 100 / WaveFormat.BlockAlign * WaveFormat.BlockAlign];
                var clock = Stopwatch.StartNew();
                // Paced against the clock, like AudioCapture's own loop, so no drift builds up.
                for (long n = 1; !stopping; n++)
                {
                    var read = reader.Read(block, 0, block.Length);
                    if (read <= 0) break;
                    DataAvailable?.Invoke(this, new WaveInEventArgs(block, read));
                    var wait = (int)(n * 10 - clock.ElapsedMilliseconds);
                    if (wait > 0) Thread.Sleep(wait);
                }
                RecordingStopped?.Invoke(this, new StoppedEventArgs());
            }) { IsBackground = true };
            thread.Start();
        }

        public void StopRecording() { stopping = true; thread?.Join(); }

        public void Dispose() { StopRecording(); reader.Dispose(); }
    }
}

namespace NAudio.Wave
{
    /// <summary>What the default speakers play: the WAV file named by WASAPI_LOOPBACK_WAV.</summary>
    public class WasapiLoopbackCapture() : CoreAudioApi.WasapiCapture("WASAPI_LOOPBACK_WAV", "speaker");
}
