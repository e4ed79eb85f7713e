/*
 * Lists active capture and playback devices by friendly name and runs a microphone test that
 * reports a live level and plays the captured audio back. StartMicTest builds an output chain
 * around a shared buffer, then starts capture, whose callback both measures the peak and feeds
 * that buffer. StopMicTest tears both down. StartMicTest calls it first and Dispose calls it too,
 * so only one test runs per instance.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Torsario.Launcher.Services
{
    /// <summary>Cihaz listeleme + mikrofon testi (seviye + geri dinleme).</summary>
    public sealed class AudioDeviceService : IDisposable
    {
        private WaveInEvent? _waveIn;
        private WaveOutEvent? _monitorOut;
        private BufferedWaveProvider? _monitorBuf;

        public List<string> InputDevices()
        {
            var list = new List<string>();
            try
            {
                using var en = new MMDeviceEnumerator();
                list.AddRange(en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                                .Select(d => d.FriendlyName));
            }
            catch { }
            // When enumeration fails or finds nothing, a localized default label is returned, so
            // callers never get an empty list.
            if (list.Count == 0) list.Add(Infrastructure.Loc.T("Varsayılan Mikrofon"));
            return list;
        }

        public List<string> OutputDevices()
        {
            var list = new List<string>();
            try
            {
                using var en = new MMDeviceEnumerator();
                list.AddRange(en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                                .Select(d => d.FriendlyName));
            }
            catch { }
            // Same fallback as for inputs, with the speaker label.
            if (list.Count == 0) list.Add(Infrastructure.Loc.T("Varsayılan Hoparlör"));
            return list;
        }

        public bool StartMicTest(string? inputDevice, string? outputDevice, Action<int> onLevel)
        {
            StopMicTest();
            // Any exception during setup tears down whatever was built and returns false.
            try
            {
                // Capture and playback both use 44.1 kHz 16-bit mono, so captured bytes can be fed
                // to the buffer unchanged.
                var fmt = new WaveFormat(44100, 16, 1);
                // The 600 ms buffer with overflow discard drops audio rather than failing when
                // playback falls behind capture.
                _monitorBuf = new BufferedWaveProvider(fmt)
                {
                    BufferDuration = TimeSpan.FromMilliseconds(600),
                    DiscardOnBufferOverflow = true,
                };
                _monitorOut = new WaveOutEvent { DeviceNumber = AudioDevices.FindWaveOut(outputDevice), DesiredLatency = 120 };
                _monitorOut.Init(_monitorBuf);
                // Playback starts first and plays silence from the empty buffer until capture
                // begins filling it.
                _monitorOut.Play();

                _waveIn = new WaveInEvent
                {
                    DeviceNumber = AudioDevices.FindWaveIn(inputDevice),
                    WaveFormat = fmt,
                    BufferMilliseconds = 50,
                };
                _waveIn.DataAvailable += (_, e) =>
                {
                    float peak = 0;
                    // Samples are little-endian 16-bit pairs, and the loop stops before a trailing
                    // odd byte.
                    for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                    {
                        float v = Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768f);
                        if (v > peak) peak = v;
                    }
                    // The peak is scaled by 140 and capped at 100, so the meter fills early: a
                    // peak of 0.5 reports 70, and any peak from about 0.714 up reports 100.
                    onLevel((int)Math.Min(100, peak * 140));
                    _monitorBuf?.AddSamples(e.Buffer, 0, e.BytesRecorded);
                };
                _waveIn.StartRecording();
                return true;
            }
            catch { StopMicTest(); return false; }
        }

        public void StopMicTest()
        {
            // Each device is stopped and disposed inside its own try, so a failure on one still
            // lets the other be released, and the fields are cleared either way.
            try { _waveIn?.StopRecording(); _waveIn?.Dispose(); } catch { }
            _waveIn = null;
            try { _monitorOut?.Stop(); _monitorOut?.Dispose(); } catch { }
            _monitorOut = null;
            _monitorBuf = null;
        }

        private static int FindWaveInDevice(string? name)
        {
            try
            {
                for (int i = 0; i < WaveInEvent.DeviceCount; i++)
                {
                    var caps = WaveInEvent.GetCapabilities(i);
                    if (!string.IsNullOrEmpty(caps.ProductName) &&
                        name is not null && name.StartsWith(caps.ProductName, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            catch { }
            return 0;
        }

        public void Dispose() => StopMicTest();
    }
}
