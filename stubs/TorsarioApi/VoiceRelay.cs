// Stand-in for the Torsario voice servers:
//  * VoiceRelay: the TCP relay VoiceService talks to (config VoicePort, default 65011; 0 = off).
//    Handshake "AVC1" + three u16-length UTF-8 strings (session token, channel, name); then frames
//    [u16 length][type][payload]: 0 ping, 1 Opus audio (relayed to the channel's other members as
//    [1][u32 sender id][opus]), 2 presence sent by the relay ([u16 count]{[u32 id][u8 len][name]}).
//  * VoicePage: the WebRTC room page /voice/room.html that WebRtcVoiceView opens, with the small
//    poll/signal endpoints the page uses to list the room's members and exchange WebRTC offers.
// Both feed VoiceRooms, which /community/voice/presence reads. In memory.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace TorsarioApi;

/// <summary>Who is in which voice room: relay connections and room-page members.</summary>
public sealed class VoiceRooms
{
    private static readonly ConditionalWeakTable<State, VoiceRooms> Table = new();
    public static VoiceRooms Of(State state) => Table.GetOrCreateValue(state);

    public sealed class PageMember
    {
        public string Name = "";
        public bool Sharing;
        public DateTime Seen;
        public List<JsonElement> Inbox { get; } = new();
    }

    private static readonly TimeSpan PageTimeout = TimeSpan.FromSeconds(10);
    private readonly object _lock = new();
    private readonly List<VoiceRelay.Conn> _relay = new();
    private readonly Dictionary<string, Dictionary<string, PageMember>> _pages = new();

    public List<string> Names(string key)
    {
        lock (_lock)
            return _relay.Where(c => c.Channel == key).Select(c => c.Name).Concat(Page(key).Values.Select(m => m.Name)).ToList();
    }

    /// <summary>The room page's members (stale ones dropped).</summary>
    public Dictionary<string, PageMember> Page(string room)
    {
        lock (_lock)
        {
            if (!_pages.TryGetValue(room, out var members)) _pages[room] = members = new();
            foreach (var id in members.Where(m => DateTime.UtcNow - m.Value.Seen > PageTimeout).Select(m => m.Key).ToList())
                members.Remove(id);
            return members;
        }
    }

    public object Lock => _lock;

    internal List<VoiceRelay.Conn> Join(VoiceRelay.Conn c) { lock (_lock) { _relay.Add(c); return InChannel(c.Channel); } }
    internal List<VoiceRelay.Conn> Leave(VoiceRelay.Conn c) { lock (_lock) { _relay.Remove(c); return InChannel(c.Channel); } }
    internal List<VoiceRelay.Conn> InChannel(string channel) { lock (_lock) return _relay.Where(c => c.Channel == channel).ToList(); }
}

public sealed class VoiceRelay(State state, IConfiguration config) : BackgroundService
{
    private const byte TypeAudio = 1, TypePresence = 2;
    private uint _nextId;

    public sealed class Conn(uint id, string channel, string name, NetworkStream stream)
    {
        public uint Id { get; } = id;
        public string Channel { get; } = channel;
        public string Name { get; } = name;

        public void Send(byte[] frame)
        {
            try { lock (this) stream.Write(frame); } catch { /* kopan bağlantıyı kendi okuma döngüsü kapatır */ }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var port = config.GetValue("VoicePort", 65011);
        if (port == 0) return;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"[voice] relay on 127.0.0.1:{port}");
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var tcp = await listener.AcceptTcpClientAsync(ct);
                _ = Task.Run(() => Serve(tcp, ct), ct);
            }
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); }
    }

    private async Task Serve(TcpClient tcp, CancellationToken ct)
    {
        using var _ = tcp;
        tcp.NoDelay = true;
        tcp.SendTimeout = 2000;
        var s = tcp.GetStream();
        Conn? me = null;
        var rooms = VoiceRooms.Of(state);
        try
        {
            if (Encoding.ASCII.GetString(await Read(s, 4, ct)) != "AVC1") return;
            var token = await ReadStr(s, ct);
            var channel = await ReadStr(s, ct);
            var name = await ReadStr(s, ct);
            lock (state.Gate)
                if (channel.Length == 0 || !state.Sessions.ContainsKey(token)) return;
            me = new Conn(Interlocked.Increment(ref _nextId), channel, Fit(name), s);
            SendPresence(rooms.Join(me));
            while (!ct.IsCancellationRequested)
            {
                var len = BinaryPrimitives.ReadUInt16BigEndian(await Read(s, 2, ct));
                if (len < 1 || len > 8192) break;
                var buf = await Read(s, len, ct);
                if (buf[0] != TypeAudio || len < 2 || len + 4 > 8192) continue;
                var frame = new byte[2 + len + 4];
                BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)(len + 4));
                frame[2] = TypeAudio;
                BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(3), me.Id);
                buf.AsSpan(1).CopyTo(frame.AsSpan(7));
                foreach (var other in rooms.InChannel(channel).Where(c => c != me)) other.Send(frame);
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or OperationCanceledException or SocketException) { }
        finally
        {
            if (me != null) SendPresence(rooms.Leave(me));
        }
    }

    /// <summary>Sends the channel's roster to each of its members.</summary>
    private static void SendPresence(List<Conn> members)
    {
        var body = new List<byte> { 0, 0, TypePresence, (byte)(members.Count >> 8), (byte)members.Count };
        foreach (var m in members)
        {
            var n = Encoding.UTF8.GetBytes(m.Name);
            body.AddRange(new[] { (byte)(m.Id >> 24), (byte)(m.Id >> 16), (byte)(m.Id >> 8), (byte)m.Id, (byte)n.Length });
            body.AddRange(n);
        }
        var frame = body.ToArray();
        BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)(frame.Length - 2));
        foreach (var m in members) m.Send(frame);
    }

    /// <summary>Cuts the name to the 255 UTF-8 bytes a presence entry can hold.</summary>
    private static string Fit(string name)
    {
        while (Encoding.UTF8.GetByteCount(name) > 255) name = name[..^1];
        return name;
    }

    private static async Task<byte[]> Read(NetworkStream s, int count, CancellationToken ct)
    {
        var buf = new byte[count];
        await s.ReadExactlyAsync(buf, ct);
        return buf;
    }

    private static async Task<string> ReadStr(NetworkStream s, CancellationToken ct)
    {
        var len = BinaryPrimitives.ReadUInt16BigEndian(await Read(s, 2, ct));
        return Encoding.UTF8.GetString(await Read(s, len, ct));
    }
}

/// <summary>The room page and its endpoints (room = voice key, id = the launcher's voice id).</summary>
public static class VoicePage
{
    public static void Map(WebApplication app, State state)
    {
        var rooms = VoiceRooms.Of(state);
        var page = Path.Combine(AppContext.BaseDirectory, "voice", "room.html");
        app.MapGet("/voice/room.html", () => Results.File(page, "text/html; charset=utf-8"));

        // Yoklama: üyeliği tazeler; odanın üyelerini ve bu üyeye gelen WebRTC sinyallerini döner.
        app.MapPost("/voice/poll", async (HttpContext ctx) =>
        {
            var (_, b) = await Api.Body(ctx);
            string room = Api.Str(b, "room"), id = Api.Str(b, "id");
            if (room.Length == 0 || id.Length == 0) return Api.Fail("bad_request", "Oda ya da kimlik eksik.");
            lock (rooms.Lock)
            {
                var members = rooms.Page(room);
                if (!members.TryGetValue(id, out var me)) members[id] = me = new VoiceRooms.PageMember();
                me.Name = Api.Str(b, "name");
                me.Sharing = Api.Bool(b, "sharing");
                me.Seen = DateTime.UtcNow;
                var signals = me.Inbox.ToList();
                me.Inbox.Clear();
                return Api.Ok(new { members = members.Select(m => new { id = m.Key, name = m.Value.Name, sharing = m.Value.Sharing }).ToList(), signals });
            }
        });

        app.MapPost("/voice/signal", async (HttpContext ctx) =>
        {
            var (_, b) = await Api.Body(ctx);
            lock (rooms.Lock)
            {
                if (!rooms.Page(Api.Str(b, "room")).TryGetValue(Api.Str(b, "to"), out var to)) return Api.Fail("not_found", "Üye odada değil.");
                to.Inbox.Add(b);
                return Api.Ok();
            }
        });

        app.MapPost("/voice/leave", async (HttpContext ctx) =>
        {
            var (_, b) = await Api.Body(ctx);
            lock (rooms.Lock) rooms.Page(Api.Str(b, "room")).Remove(Api.Str(b, "id"));
            return Api.Ok();
        });
    }
}
