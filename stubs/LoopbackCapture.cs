/*
 * Stand-in for the part of NAudio.Wasapi that Form1 calls, which needs Windows' audio engine: the
 * default playback device and loopback capture of what it plays. Here the device plays the WAV
 * file that the environment variable LOOPBACK_WAV names, looping at its end, or silence at
 * 48000 Hz stereo when it names none. Capture raises DataAvailable from a background thread with
 * about 10 ms of 32-bit float frames at a time, paced in real time, until it is stopped.
 */
using NAudio.Wave;
using System.Diagnostics;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render }

    public enum Role { Multimedia }

    public class MMDeviceEnumerator : IDisposable
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return new MMDevice();
        }

        /// <summary>
        /// The stand-ins hold nothing native, so here and in MMDevice there is nothing to release.
        /// </summary>
        public void Dispose() { }
    }

    public class MMDevice : IDisposable
    {
        /// <summary>
        /// Names the stand-in and the file it plays, so the title bar shows what is analysed.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                var file = Environment.GetEnvironmentVariable("LOOPBACK_WAV");
                return $"Loopback stand-in ({(string.IsNullOrEmpty(file) ? "silence" : Path.GetFileName(file))})";
            }
        }

        public void Dispose() { }
    }
}

namespace NAudio.Wave
{
    public class WasapiLoopbackCapture : IDisposable
    {
        readonly WaveFileReader reader;
        readonly ISampleProvider source;
        Thread thread;
        volatile bool recording;

        public WasapiLoopbackCapture()
        {
            var file = Environment.GetEnvironmentVariable("LOOPBACK_WAV");
            if (string.IsNullOrEmpty(file))
            {
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
                return;
            }
            reader = new WaveFileReader(file);
            source = reader.ToSampleProvider();
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(reader.WaveFormat.SampleRate, reader.WaveFormat.Channels);
        }

        public WaveFormat WaveFormat { get; }

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public void StartRecording()
        {
            recording = true;
            thread = new Thread(Record) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Waits for the capture thread to end, so no data arrives afterwards; safe to call again.
        /// </summary>
        public void StopRecording()
        {
            recording = false;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
            thread = null;
        }

        public void Dispose()
        {
            StopRecording();
            reader?.Dispose();
        }

        private void Record()
        {
            int frames = WaveFormat.SampleRate / 100;
            var samples = new float[frames * WaveFormat.Channels];
            var buffer = new byte[samples.Length * 4];
            var clock = Stopwatch.StartNew();
            long blocks = 0;

            while (recording)
            {
                // Block n is due n times 10 ms after the start.
                if (blocks * 10 > clock.ElapsedMilliseconds)
                {
                    Thread.Sleep(2);
                    continue;
                }

                for (int read = 0; source != null && read < samples.Length;)
                {
                    int count = source.Read(samples, read, samples.Length - read);
                    if (count == 0)
                        reader.Position = 0;
                    read += count;
                }
                Buffer.BlockCopy(samples, 0, buffer, 0, buffer.Length);
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                blocks++;
            }
        }
    }
}
