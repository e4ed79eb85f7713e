/*
 * Runs one voice-chat session over TCP. ConnectAsync opens the socket and writes the handshake. It
 * then starts playback and capture and launches three background loops: reading, keep-alive pings
 * and speaking timeouts. Microphone audio is cut into 20 ms frames, gained, gated by voice
 * activity or push-to-talk, Opus-encoded and written as typed frames under a shared write lock.
 * Inbound audio is decoded per sender into a Speaker, whose buffer and preroll gate feed one
 * VoiceMixer. A read or write failure goes through OnDropped, which tears the session down once
 * and raises Disconnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Torsario.Launcher.Models;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Torsario.Launcher.Services;

// Client voice chat: AVC1 handshake + a length-prefixed frame stream over TCP. Mic → Opus
// 48 kHz mono → to server; every server audio frame is relayed from another member.
public sealed class VoiceService : IDisposable
{
    private const int SampleRate = 48000;
    private const int FrameSamples = 960; // 20 ms @ 48 kHz
    private const int FrameBytes = FrameSamples * 2; // 16-bit mono
    /// <summary>
    /// The type byte follows the length prefix in every frame; pings carry no payload.
    /// </summary>
    private const byte TypePing = 0, TypeAudio = 1, TypePresence = 2;
    private const int HangoverMs = 350; // speaking stays "on" this long after the last loud frame

    private readonly UserSettingsStore _settings;
    /// <summary>
    /// Used only in push-to-talk mode; the hook writes _pttHeld and the capture thread reads it,
    /// which is why that field is volatile.
    /// </summary>
    private readonly GlobalKeyboardHook _ptt = new();

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    /// <summary>
    /// Serializes writes from the handshake, the capture thread and the keep-alive loop so that
    /// frames never interleave on the stream.
    /// </summary>
    private readonly object _writeLock = new();

    // capture
    private WaveInEvent? _waveIn;
    private OpusEncoder? _encoder;
    private readonly byte[] _frameBuf = new byte[FrameBytes];
    /// <summary>
    /// Scratch output for one encoded Opus packet; its 4000-byte length is the maximum size passed
    /// to the encoder.
    /// </summary>
    private readonly byte[] _opusBuf = new byte[4000];
    /// <summary>
    /// Bytes of the current partial mic frame already in _frameBuf, carried across DataAvailable
    /// callbacks.
    /// </summary>
    private int _framePos;

    // playback
    private IWavePlayer? _waveOut;
    private VoiceMixer? _mixer;
    private readonly object _spkLock = new();
    /// <summary>
    /// Remote members by connection id, guarded by _spkLock: the read loop adds entries, while
    /// presence updates and Disconnect remove them.
    /// </summary>
    private readonly Dictionary<uint, Speaker> _speakers = new();
    private float _inGain = 0.8f;     // linear mic gain from the input volume setting
    private float _vadThreshold = 0.10f; // RMS gate, derived from microphone sensitivity

    private CancellationTokenSource? _cts;
    private volatile bool _connected;
    private volatile bool _pttHeld;
    private bool _pushToTalk;
    private bool _localSpeaking;
    private DateTime _lastLocalSend;
    /// <summary>
    /// Locking _lastAudio also guards _speakingNow; together they track when each remote member
    /// last sent loud audio.
    /// </summary>
    private readonly Dictionary<uint, DateTime> _lastAudio = new();
    private readonly HashSet<uint> _speakingNow = new();
    /// <summary>
    /// Set to 1 while OnDropped runs, so concurrent failures cause only one teardown.
    /// </summary>
    private int _dropped;

    public bool Connected => _connected;
    public bool Muted { get; set; }

    public event Action<IReadOnlyList<VoiceMember>>? MembersChanged;
    public event Action<uint, bool>? SpeakingChanged;
    public event Action<bool>? LocalSpeakingChanged;
    public event Action? Disconnected;

    public VoiceService(UserSettingsStore settings)
    {
        _settings = settings;
        _ptt.KeyStateChanged += held => _pttHeld = held;
    }

    public async Task<bool> ConnectAsync(string host, int port, string token, string channel, string name)
    {
        // Tears down any previous session first, so calling ConnectAsync again replaces the
        // connection instead of adding a second one.
        Disconnect();
        var s = _settings.Current;
        _pushToTalk = s.PushToTalk;
        // Example: InputVolume 30 gives 0.5 and 60 gives 1.0; 150 or more is held at 2.5, and 6
        // would give 0.1, which is raised to 0.2.
        _inGain = Math.Clamp(s.InputVolume / 60f, 0.2f, 2.5f); // 60 = unity
        // Higher sensitivity lowers the gate: Sensitivity 100 gives 0.012, 50 gives 0.037, and 0
        // or below gives 0.062.
        _vadThreshold = 0.012f + (0.05f * (1f - Math.Clamp(s.Sensitivity / 100f, 0f, 1f)));
        try
        {
            _tcp = new TcpClient { NoDelay = true };
            await _tcp.ConnectAsync(host, port);
            _stream = _tcp.GetStream();
            // The handshake has to be the first bytes on the stream, before capture starts writing
            // audio frames.
            SendHandshake(token, channel, name);

            StartPlayback(s.OutputDevice);
            StartCapture(s.InputDevice);
            // The PTT hook lives on the UI thread's message pump.
            if (_pushToTalk) Application.Current?.Dispatcher.Invoke(() => { _ptt.SetKey(s.PushToTalkKey); _ptt.Start(); });

            // _connected is set before the loops start, so a ReadLoop failure reports a drop
            // instead of being taken as an ended session.
            _cts = new CancellationTokenSource();
            _connected = true;
            // Fire-and-forget loops; each stops on the token, and ReadLoop also stops on a stream
            // error.
            _ = Task.Run(() => ReadLoop(_cts.Token));
            _ = Task.Run(() => KeepAliveLoop(_cts.Token));
            _ = Task.Run(() => SpeakingWatchdog(_cts.Token));
            return true;
        }
        catch
        {
            // A failure at any setup step releases whatever was already created, and the caller
            // just gets false.
            Disconnect();
            return false;
        }
    }

    public void Disconnect()
    {
        // Cleared first so that a ReadLoop failing because the socket closes below does not report
        // a drop.
        _connected = false;
        try { _cts?.Cancel(); } catch { }
        // The hook is stopped on the UI thread, where it was started; if the dispatcher call
        // throws, it is stopped on the current thread instead.
        try { Application.Current?.Dispatcher.Invoke(() => _ptt.Stop()); } catch { _ptt.Stop(); }
        try { _waveIn?.StopRecording(); _waveIn?.Dispose(); } catch { }
        _waveIn = null;
        try { _waveOut?.Stop(); _waveOut?.Dispose(); } catch { }
        _waveOut = null;
        _mixer = null;
        lock (_spkLock) _speakers.Clear();
        try { _stream?.Dispose(); } catch { }
        try { _tcp?.Close(); } catch { }
        _stream = null;
        _tcp = null;
        // Discards any half-filled mic frame so it does not start the next session's audio.
        _framePos = 0;
    }

    // ---------- outbound ----------
    private void SendHandshake(string token, string channel, string name)
    {
        var bytes = new List<byte>();
        // Handshake layout: these four ASCII bytes, then the token, channel and name, each as a
        // length-prefixed UTF-8 string, with no frame length or type byte in front.
        bytes.AddRange(System.Text.Encoding.ASCII.GetBytes("AVC1"));
        AppendStr(bytes, token);
        AppendStr(bytes, channel);
        AppendStr(bytes, name);
        lock (_writeLock) _stream!.Write(bytes.ToArray(), 0, bytes.Count);
    }

    private static void AppendStr(List<byte> bytes, string s)
    {
        var b = System.Text.Encoding.UTF8.GetBytes(s ?? "");
        // The length goes out as two bytes, high byte first, so a 300-byte string gets 0x01 0x2C
        // before its bytes; null is sent as an empty string with length 0.
        bytes.Add((byte)(b.Length >> 8));
        bytes.Add((byte)(b.Length & 0xFF));
        bytes.AddRange(b);
    }

    private void WriteFrame(byte type, byte[] payload, int payloadLen)
    {
        if (_stream is null) return;
        // The length prefix counts the type byte plus the payload but not itself: a 60-byte Opus
        // packet gives len 61, written as 0x00 0x3D, then type 1, then the packet, 63 bytes in
        // all.
        var len = 1 + payloadLen;
        var buf = new byte[2 + len];
        buf[0] = (byte)(len >> 8); buf[1] = (byte)(len & 0xFF);
        buf[2] = type;
        if (payloadLen > 0) Buffer.BlockCopy(payload, 0, buf, 3, payloadLen);
        // A write failure is treated as a lost connection rather than a skipped frame.
        try { lock (_writeLock) _stream.Write(buf, 0, buf.Length); }
        catch { OnDropped(); }
    }

    // ---------- capture ----------
    private void StartCapture(string deviceName)
    {
        // The encoder is set up for 48 kHz mono speech, matching the 16-bit mono capture format
        // below.
        _encoder = new OpusEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);

        // The 20 ms buffer asks for about one Opus frame per callback, but OnMicData works with
        // any callback size.
        _waveIn = new WaveInEvent
        {
            DeviceNumber = AudioDevices.FindWaveIn(deviceName),
            WaveFormat = new WaveFormat(SampleRate, 16, 1),
            BufferMilliseconds = 20
        };
        _waveIn.DataAvailable += OnMicData;
        _waveIn.StartRecording();
    }

    private void OnMicData(object? sender, WaveInEventArgs e)
    {
        int off = 0;
        while (off < e.BytesRecorded)
        {
            // Copies only as much as fits in the current frame. Example: with 1500 bytes held and
            // 1000 arriving, 420 bytes complete the frame, it is processed, and the remaining 580
            // start the next one.
            var take = Math.Min(FrameBytes - _framePos, e.BytesRecorded - off);
            Buffer.BlockCopy(e.Buffer, off, _frameBuf, _framePos, take);
            _framePos += take;
            off += take;
            if (_framePos == FrameBytes)
            {
                ProcessMicFrame();
                _framePos = 0;
            }
        }
    }

    private void ProcessMicFrame()
    {
        // Muted always blocks sending; with push-to-talk on, frames go out only while the key is
        // held.
        var transmitting = !Muted && (!_pushToTalk || _pttHeld);
        if (!transmitting) { SetLocalSpeaking(false); return; }

        // Apply the configured input volume as a linear gain (byte↔short), hard-clipped at
        // ±0.98 so boosting never wraps.
        var pcm = new short[FrameSamples];
        double sum = 0;
        float gain = _inGain;
        for (int i = 0; i < FrameSamples; i++)
        {
            // Samples are 16-bit little-endian and are scaled to -1..1 before the gain; with gain
            // 2.5, a sample of 0.5 becomes 1.25, is clipped to 0.98 and is stored as about 32111.
            var x = ((short)(_frameBuf[i * 2] | (_frameBuf[i * 2 + 1] << 8))) / 32768f * gain;
            x = x > 0.98f ? 0.98f : x < -0.98f ? -0.98f : x;
            pcm[i] = (short)(x * 32767f);
            // The energy sum uses the gained, clipped value, so the gate and the speaking
            // indicator follow the input volume setting.
            sum += x * x;
        }
        // Voice activity (push-to-talk off): frames under the sensitivity gate are not sent once
        // the speaking hangover has passed.
        if (!_pushToTalk && Math.Sqrt(sum / FrameSamples) <= _vadThreshold && (DateTime.UtcNow - _lastLocalSend).TotalMilliseconds > HangoverMs)
        { SetLocalSpeaking(false); return; }
        // Reached when push-to-talk is on, the frame is loud, or it is still within 350 ms of the
        // last loud frame; quiet frames inside that hangover are still encoded and sent.
        try
        {
            // An encoder error is swallowed and that frame is lost; nothing is written for it.
            var n = _encoder!.Encode(pcm, 0, FrameSamples, _opusBuf, 0, _opusBuf.Length);
            if (n > 0)
            {
                WriteFrame(TypeAudio, _opusBuf, n);
                var rms = (float)Math.Sqrt(sum / FrameSamples);
                // Only a frame above the gate refreshes _lastLocalSend, so the hangover counts
                // from the last loud frame, not the last sent one.
                SetLocalSpeaking(rms > _vadThreshold);
            }
        }
        catch { /* drop frame */ }
    }

    /// <summary>
    /// Raises LocalSpeakingChanged only when the state changes, from either the capture thread or
    /// the watchdog thread.
    /// </summary>
    private void SetLocalSpeaking(bool on)
    {
        if (on) _lastLocalSend = DateTime.UtcNow;
        if (on != _localSpeaking) { _localSpeaking = on; LocalSpeakingChanged?.Invoke(on); }
    }

    /// <summary>
    /// Root mean square of the first count samples on a -1..1 scale; 0 when count is zero or
    /// negative.
    /// </summary>
    private static float FrameRms(short[] pcm, int count)
    {
        if (count <= 0) return 0f;
        double sum = 0;
        for (int i = 0; i < count; i++)
        {
            var x = pcm[i] / 32768f;
            sum += x * x;
        }
        return (float)Math.Sqrt(sum / count);
    }

    // ---------- playback ----------
    private void StartPlayback(string deviceName)
    {
        _mixer = new VoiceMixer();
        // OutputVolume 100 or more plays at full level and 50 at half; the mixer itself applies no
        // volume.
        var vol = new VolumeSampleProvider(_mixer)
        {
            Volume = Math.Clamp(_settings.Current.OutputVolume / 100f, 0f, 1f)
        };

        // Device lookup falls back to the default output; the 100 ms latency sets how far ahead
        // the device pulls mixed audio.
        _waveOut = new WaveOutEvent
        {
            DeviceNumber = AudioDevices.FindWaveOut(deviceName),
            DesiredLatency = 100
        };
        _waveOut.Init(vol.ToWaveProvider());
        _waveOut.Play();
    }

    /// <summary>
    /// Creates a Speaker on the first audio from an unknown connection id and adds it to the map
    /// and the mixer under the same lock.
    /// </summary>
    private Speaker GetSpeaker(uint connId)
    {
        lock (_spkLock)
        {
            if (_speakers.TryGetValue(connId, out var sp)) return sp;
            sp = new Speaker(connId);
            _speakers[connId] = sp;
            _mixer?.Add(sp.Sample);
            return sp;
        }
    }

    // ---------- inbound ----------
    private async Task ReadLoop(CancellationToken ct)
    {
        var hdr = new byte[2];
        try
        {
            while (!ct.IsCancellationRequested && _stream is not null)
            {
                await ReadFull(_stream, hdr, 2, ct);
                // A big-endian length counting the type byte plus the payload; zero or anything
                // over 8192 ends the loop, which then reports a drop.
                int len = (hdr[0] << 8) | hdr[1];
                if (len < 1 || len > 8192) break;
                var buf = new byte[len];
                await ReadFull(_stream, buf, len, ct);

                var type = buf[0];
                // Audio payload: the type byte, a 4-byte big-endian sender id, then one Opus
                // packet; shorter audio frames are ignored.
                if (type == TypeAudio && len >= 5)
                {
                    uint connId = (uint)((buf[1] << 24) | (buf[2] << 16) | (buf[3] << 8) | buf[4]);
                    var sp = GetSpeaker(connId);
                    int samples = 0;
                    // A packet that fails to decode leaves samples at 0 and is skipped.
                    try { samples = sp.Decoder.Decode(buf, 5, len - 5, sp.Pcm, 0, sp.Pcm.Length, false); } catch { }
                    if (samples > 0)
                    {
                        var bytes = new byte[samples * 2];
                        Buffer.BlockCopy(sp.Pcm, 0, bytes, 0, bytes.Length);
                        // The jitter buffer drops incoming data rather than throwing once 800 ms
                        // are queued.
                        sp.Buffer.AddSamples(bytes, 0, bytes.Length);
                        // Only decoded audio above 0.02 RMS lights the indicator; quieter packets
                        // still play.
                        if (FrameRms(sp.Pcm, samples) > 0.02f) MarkSpeaking(connId);
                    }
                }
                else if (type == TypePresence)
                {
                    ParsePresence(buf);
                }
            }
        }
        catch { }
        finally
        {
            // Reached on every exit, including a bad length, a stream error or end of stream; only
            // an exit while still connected and not cancelled counts as a drop.
            if (_connected && !ct.IsCancellationRequested) OnDropped(); // a cancelled loop belongs to an ended session
        }
    }

    private void ParsePresence(byte[] buf)
    {
        var members = new List<VoiceMember>();
        var present = new HashSet<uint>();
        try
        {
            // Presence layout after the type byte: a 2-byte big-endian count, then for each member
            // a 4-byte id, a 1-byte name length and that many UTF-8 bytes.
            int p = 1;
            int count = (buf[p] << 8) | buf[p + 1]; p += 2;
            // The p + 5 check ensures the id and length byte exist; a name running past the end is
            // cut to the bytes present, and the loop ends at the buffer's end even if count claims
            // more entries.
            for (int i = 0; i < count && p + 5 <= buf.Length; i++)
            {
                uint id = (uint)((buf[p] << 24) | (buf[p + 1] << 16) | (buf[p + 2] << 8) | buf[p + 3]); p += 4;
                int nlen = buf[p]; p++;
                var name = System.Text.Encoding.UTF8.GetString(buf, p, Math.Min(nlen, buf.Length - p));
                p += nlen;
                present.Add(id);
                members.Add(new VoiceMember { ConnId = id, Name = name });
            }
        }
        catch { }
        // A malformed packet still publishes the members parsed before the error.
        ReconcileSpeakers(present);
        // Raised on the read-loop thread, not the UI thread.
        MembersChanged?.Invoke(members);
    }

    // Drop speakers that left the channel (buffer + mixer source). A presence packet is the
    // authoritative roster.
    private void ReconcileSpeakers(HashSet<uint> present)
    {
        // An empty roster leaves all speakers in place, so a packet with no members never clears
        // playback.
        if (present.Count == 0) return;
        lock (_spkLock)
        {
            List<uint>? gone = null;
            foreach (var kv in _speakers)
                if (!present.Contains(kv.Key)) (gone ??= new List<uint>()).Add(kv.Key);
            if (gone is null) return;
            foreach (var id in gone)
            {
                if (_speakers.TryGetValue(id, out var sp)) _mixer?.Remove(sp.Sample);
                _speakers.Remove(id);
            }
        }
    }

    private void MarkSpeaking(uint connId)
    {
        lock (_lastAudio)
        {
            _lastAudio[connId] = DateTime.UtcNow;
            // HashSet.Add returns true only for a member not already marked, so
            // SpeakingChanged(true) fires once per speaking spell.
            if (_speakingNow.Add(connId)) SpeakingChanged?.Invoke(connId, true);
        }
    }

    // Ends the "speaking" indicator when a remote member's audio stops arriving. Also times out
    // our own local indicator when transmit stops being refreshed (PTT released / muted).
    private async Task SpeakingWatchdog(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Checked every 150 ms, so a member's indicator turns off roughly 350 to 500 ms after
            // their last loud packet.
            try { await Task.Delay(150, ct); } catch { break; }
            var now = DateTime.UtcNow;
            lock (_lastAudio)
            {
                var stale = new List<uint>();
                foreach (var id in _speakingNow)
                    if (!_lastAudio.TryGetValue(id, out var t) || (now - t).TotalMilliseconds > HangoverMs)
                        stale.Add(id);
                foreach (var id in stale)
                {
                    _speakingNow.Remove(id);
                    // Raised while the _lastAudio lock is held, on the watchdog thread.
                    SpeakingChanged?.Invoke(id, false);
                }
            }
            // Covers the case where no loud frame arrives at all, such as stopped capture, so the
            // local indicator still times out.
            if (_localSpeaking && (now - _lastLocalSend).TotalMilliseconds > HangoverMs)
                SetLocalSpeaking(false);
        }
    }

    private async Task KeepAliveLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(5000, ct); } catch { break; }
            // An empty ping is the 3-byte frame 0x00 0x01 0x00; a failed write here also counts as
            // a drop.
            WriteFrame(TypePing, Array.Empty<byte>(), 0);
        }
    }

    private void OnDropped()
    {
        // Only the first caller goes on; a second failure arriving during teardown returns at
        // once.
        if (Interlocked.Exchange(ref _dropped, 1) == 1) return;
        // Read before Disconnect clears _connected, so Disconnected is raised only if the session
        // was live.
        var was = _connected;
        Disconnect();  // closes sockets so both loops unwind
        // Reset so that a later session can report its own drop.
        _dropped = 0;
        if (was) Disconnected?.Invoke();
    }

    private static async Task ReadFull(NetworkStream s, byte[] buf, int count, CancellationToken ct)
    {
        int off = 0;
        while (off < count)
        {
            int r = await s.ReadAsync(buf.AsMemory(off, count - off), ct);
            // A zero-byte read means the peer closed the connection; the exception ends ReadLoop.
            if (r <= 0) throw new EndOfStreamException();
            off += r;
        }
    }

    public void Dispose()
    {
        Disconnect();
        // The hook is disposed only here; Disconnect just stops it, so a reconnect can start it
        // again.
        _ptt.Dispose();
    }

    // One remote member's playback chain: jitter buffer → preroll gate → mixer.
    private sealed class Speaker
    {
        public readonly BufferedWaveProvider Buffer;
        public readonly ISampleProvider Sample;
        public readonly OpusDecoder Decoder = new(SampleRate, 1);
        public readonly short[] Pcm = new short[5760]; // 120 ms @ 48 kHz mono — more than any Opus frame
        public Speaker(uint id)
        {
            // Holds at most 800 ms of decoded 16-bit mono audio for this sender.
            Buffer = new BufferedWaveProvider(new WaveFormat(SampleRate, 16, 1))
            {
                BufferDuration = TimeSpan.FromMilliseconds(800),  // hard jitter cap
                DiscardOnBufferOverflow = true
            };
            // At 48 kHz, the 100 ms preroll is 4800 samples.
            Sample = new PrerollGate(Buffer, prerollMs: 100);     // ~100 ms cushion before speaking
        }
    }
}

// Sums every active speaker into one device buffer. Always returns a full buffer — missing
// audio is silence, never an error. The mixed output is then scaled by a slowly slewing duck factor.
internal sealed class VoiceMixer : ISampleProvider
{
    /// <summary>
    /// Float output at 48 kHz mono, the format each PrerollGate source yields from its 16-bit
    /// buffer.
    /// </summary>
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);
    private readonly object _lock = new();
    private readonly List<ISampleProvider> _sources = new();
    /// <summary>
    /// Scratch buffer reused between reads and grown when a larger count is requested.
    /// </summary>
    private float[] _tmp = Array.Empty<float>();

    // Level of the combined voice stream, smoothed with a fast-attack/slow-release envelope.
    public float PlaybackRms;
    /// <summary>
    /// The level the output slews toward; 1 leaves the mix unchanged.
    /// </summary>
    public float TargetDuck = 1f;
    private float _pbEnv;
    private float _duck = 1f;

    public void Add(ISampleProvider s) { lock (_lock) _sources.Add(s); }
    public void Remove(ISampleProvider s) { lock (_lock) _sources.Remove(s); }

    public int Read(float[] buffer, int offset, int count)
    {
        // Starts from silence, so a source that returns fewer samples leaves zeros in the rest of
        // the buffer.
        Array.Clear(buffer, offset, count);
        if (_tmp.Length < count) _tmp = new float[count];
        // The lock keeps Add and Remove from changing the list during iteration.
        lock (_lock)
            foreach (var s in _sources)
            {
                var n = s.Read(_tmp, 0, count);
                for (int i = 0; i < n; i++) buffer[offset + i] += _tmp[i];
            }

        // RMS of the voice stream itself, measured before the duck is applied.
        double sum = 0;
        for (int i = 0; i < count; i++) { var s = buffer[offset + i]; sum += (double)s * s; }
        var rms = (float)Math.Sqrt(sum / Math.Max(1, count));
        // Rises 60% of the way toward a louder buffer but falls only 5% toward a quieter one; from
        // an envelope of 0, an RMS of 0.1 gives 0.06, and a following silent buffer gives 0.057.
        _pbEnv += (rms - _pbEnv) * (rms > _pbEnv ? 0.6f : 0.05f);
        PlaybackRms = _pbEnv;

        var target = TargetDuck;
        for (int i = 0; i < count; i++)
        {
            // Closes about 63% of the gap every 833 samples, about 17 ms at 48 kHz, so a change in
            // TargetDuck fades in rather than jumping.
            _duck += (target - _duck) * 0.0012f; // per-sample slew toward the target
            buffer[offset + i] *= _duck;
        }
        // Always reports the full count, so the output device keeps playing through silence.
        return count;
    }
}

// Jitter/preroll gate for one remote speaker: nothing is played until the buffer holds
// `prerollMs` of audio, and a long underrun (more than six prerolls of missing samples)
// re-primes the preroll instead of stuttering with short slivers.
internal sealed class PrerollGate : ISampleProvider
{
    private readonly BufferedWaveProvider _src;
    private readonly ISampleProvider _inner;
    private readonly int _prerollSamples;
    private readonly int _bytesPerSample;
    private bool _primed;
    private int _starved;

    public WaveFormat WaveFormat => _inner.WaveFormat;

    public PrerollGate(BufferedWaveProvider src, int prerollMs)
    {
        _src = src;
        _inner = src.ToSampleProvider(); // adapts the byte buffer to float at the wave format
        // Gives 2 bytes per 16-bit sample; Max(1, …) keeps the division from reaching zero for
        // formats under 8 bits.
        _bytesPerSample = Math.Max(1, src.WaveFormat.BitsPerSample / 8);
        // 48000 × 100 / 1000 = 4800 samples for the preroll that Speaker uses.
        _prerollSamples = src.WaveFormat.SampleRate * prerollMs / 1000;
    }

    /// <summary>
    /// Counts samples across all channels, which equals frames for the mono buffers used here.
    /// </summary>
    private int BufferedSamples => _src.BufferedBytes / _bytesPerSample;

    public int Read(float[] buffer, int offset, int count)
    {
        if (!_primed)
        {
            // Priming resets the starvation count, so reads after a wait start fresh.
            if (BufferedSamples >= _prerollSamples) { _primed = true; _starved = 0; }
            else { Array.Clear(buffer, offset, count); return count; } // silence until primed
        }

        var n = _inner.Read(buffer, offset, count);
        if (n < count)
        {
            Array.Clear(buffer, offset + n, count - n); // pad: playback continuity > truth about the gap
            // Missing samples add up across consecutive short reads; one full read resets the
            // count.
            _starved += (count - n);
            // After more than 28,800 missing samples (600 ms at 48 kHz with a 100 ms preroll), the
            // gate waits for a full preroll again.
            if (_starved > _prerollSamples * 6) { _primed = false; _starved = 0; }
        }
        else _starved = 0;
        return count;
    }
}

internal static class AudioDevices
{
    // Falls back to device 0 when no input device name matches.
    public static int FindWaveIn(string name)
    {
        try
        {
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                var c = WaveInEvent.GetCapabilities(i);
                // A device matches when the saved name starts with its product name, ignoring
                // case; the first match wins, and a blank product name never matches.
                if (!string.IsNullOrEmpty(c.ProductName) && (name ?? "").StartsWith(c.ProductName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }
        catch { }
        // Also reached when device enumeration throws.
        return 0;
    }

    // -1 = the default output device.
    public static int FindWaveOut(string name)
    {
        try
        {
            for (int i = 0; i < WaveOut.DeviceCount; i++)
            {
                var c = WaveOut.GetCapabilities(i);
                if (!string.IsNullOrEmpty(c.ProductName) && (name ?? "").StartsWith(c.ProductName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }
        catch { }
        return -1;
    }
}
