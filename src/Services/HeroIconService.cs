/*
 * Finds the game's install folder and turns icon references into frozen WPF bitmaps cropped from
 * texture atlases. LoadIcon resolves a uif file and scans it for atlas paths that are each
 * followed by a UV rectangle. It decodes the first atlas that exists through the tolerant
 * DecodeTexture header search, then crops it. LoadIconFromAtlas takes the atlas path and UVs
 * directly, decodes through the strict DecodeN3 parser and keeps its atlas and icon caches under
 * _atlasLock. Both paths share HeroDir, the DXT block decoders and Crop.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace Torsario.Launcher.Services;

public sealed class HeroIconService
{
    private readonly LocalInstallStore _store;
    private readonly string _gameCode;
    private readonly string _folderName;
    /// <summary>
    /// Keyed by the uif string exactly as passed in, ignoring case. Failed lookups are stored too,
    /// so a missing icon is not searched for again.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _cache = new(StringComparer.OrdinalIgnoreCase);

    public HeroIconService(LocalInstallStore store, string gameCode = "hero", string folderName = "Hero Online")
    {
        _store = store;
        // Blank arguments fall back to the defaults, so the store lookup and the drive probe never
        // get an empty key or folder name.
        _gameCode = string.IsNullOrWhiteSpace(gameCode) ? "hero" : gameCode;
        _folderName = string.IsNullOrWhiteSpace(folderName) ? "Hero Online" : folderName;
    }

    /// <summary>Minimal "is this game installed?" check.</summary>
    public bool IsInstalled() => HeroDir() is not null;

    /// <summary>
    /// Prefers the stored install dir, but only if it has an icon subfolder. Otherwise it probes
    /// each drive root for Torsario Games\&lt;folder&gt;\icon, for example D:\Torsario Games\Hero
    /// Online. Drive enumeration errors are swallowed. If nothing matches, the stored dir is still
    /// returned, so a non-null result may lack icons.
    /// </summary>
    public string HeroDir()
    {
        var dir = _store.Get(_gameCode)?.Dir;
        if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(Path.Combine(dir, "icon")))
            return dir;
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                var p = Path.Combine(d.Name, "Torsario Games", _folderName);
                if (Directory.Exists(Path.Combine(p, "icon"))) return p;
            }
        }
        catch { }
        return dir;
    }

    /// <summary>uif path → icon cropped out of the atlas the uif file points at. Cached per uif.</summary>
    public BitmapSource? LoadIcon(string uif)
    {
        if (string.IsNullOrWhiteSpace(uif)) return null;
        // A cached null counts as a hit, so a failed uif returns null without touching disk.
        if (_cache.TryGetValue(uif, out var hit)) return hit;
        BitmapSource? result = null;
        try
        {
            var dir = HeroDir();
            if (dir is not null && ResolveUif(dir, uif) is { } uifPath)
            {
                var entries = ParseUif(File.ReadAllBytes(uifPath));
                // Entries are tried in file order; the first atlas that exists, decodes and crops
                // wins.
                foreach (var e in entries)
                {
                    // Atlas paths in the uif are relative to the game folder and may use forward
                    // slashes, so they are normalized to backslashes.
                    var dxt = Path.Combine(dir, e.Dxt.Replace('/', '\\'));
                    if (!File.Exists(dxt)) continue;
                    // hint the display width from the UV span: 32/span px in the atlas
                    var hint = SnapWidth(32.0 / Math.Max(1e-4, Math.Abs(e.U1 - e.U0)));
                    var tex = DecodeTexture(dxt, hint);
                    if (tex is null) continue;
                    result = Crop(tex.Value, e.U0, e.V0, e.U1, e.V1);
                    if (result is not null) break;
                }
            }
        }
        catch { result = null; }
        // Null results are cached as well.
        _cache[uif] = result;
        return result;
    }

    /// <summary>Atlas path (relative to the game folder) + four float UVs → cropped icon.
    /// Decoded atlases and cropped icons are cached.</summary>
    public BitmapSource? LoadIconFromAtlas(string dxtRel, float u0, float v0, float u1, float v1)
    {
        // Bad UVs are rejected before any disk access or locking.
        if (!IconPathGuard.UvValid(u0, v0, u1, v1)) return null;
        try
        {
            var dir = HeroDir();
            // TryResolve turns the relative atlas path into a full path; if it refuses, no file is
            // read.
            if (dir is null || !IconPathGuard.TryResolve(dir, dxtRel, out var full)) return null;
            // Round-trip "R" formatting keeps distinct float UVs from collapsing into the same
            // key, for example "<path>|0.25|0|0.5|0.25".
            var key = full + "|" + u0.ToString("R") + "|" + v0.ToString("R") + "|" + u1.ToString("R") + "|" + v1.ToString("R");
            // Reading, decoding and cropping all happen inside the lock, so concurrent requests
            // for one atlas decode it once.
            lock (_atlasLock)
            {
                if (_atlasIconCache.TryGetValue(key, out var icon)) return icon;
                if (!_atlasCache.TryGetValue(full, out var atlas))
                {
                    atlas = ReadAtlas(full);
                    // A full cache is cleared wholesale instead of evicting single entries. A null
                    // from a failed read is cached too, so a bad file is not reread until the next
                    // clear.
                    if (_atlasCache.Count >= MaxAtlasCacheEntries) _atlasCache.Clear();
                    _atlasCache[full] = atlas;
                }
                var result = atlas is null ? null : Crop(atlas.Value, u0, v0, u1, v1);
                // Cropped icons are capped the same way, at 4096 entries.
                if (_atlasIconCache.Count >= 4096) _atlasIconCache.Clear();
                _atlasIconCache[key] = result;
                return result;
            }
        }
        catch { return null; }
    }

    // ── DDS/DXT decode → whole Hero texture (BGRA32) ──────────

    private readonly object _atlasLock = new();
    private readonly Dictionary<string, Texture?> _atlasCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BitmapSource?> _atlasIconCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Parse and decode an atlas from caller-supplied bytes: u32 meta size, then at
    /// 4+meta "NTF" 0x03, width, height, format (a DXT fourcc or raw format 21/22/23/25/26),
    /// pixel data from +20.</summary>
    internal static Texture? DecodeN3(byte[] b)
    {
        // 24 bytes is the 4-byte meta size plus the 20-byte NTF header.
        if (b is null || b.Length < 24) return null;
        int meta = BitConverter.ToInt32(b, 0);
        // Capping meta at 4096 and adding in long keeps the offset math from overflowing and
        // guarantees the NTF header fits inside the buffer.
        if (meta < 0 || meta > 4096 || 4L + meta + 20 > b.Length) return null;
        int n3 = 4 + meta;
        if (b[n3] != 'N' || b[n3 + 1] != 'T' || b[n3 + 2] != 'F' || b[n3 + 3] != 0x03) return null;
        int w = BitConverter.ToInt32(b, n3 + 4), h = BitConverter.ToInt32(b, n3 + 8);
        uint format = BitConverter.ToUInt32(b, n3 + 12);
        // Capping each side at MaxAtlasSide bounds dst at 2048*2048*4 = 16 MiB.
        if (w < 4 || h < 4 || w > MaxAtlasSide || h > MaxAtlasSide) return null;
        int blocks = n3 + 20;
        // The same four bytes are read both as a fourcc and as a numeric format; a DXT tag takes
        // precedence.
        var fourcc = System.Text.Encoding.ASCII.GetString(b, n3 + 12, 4);
        var dst = new byte[w * h * 4];
        if (fourcc is "DXT1" or "DXT2" or "DXT3" or "DXT4" or "DXT5")
        {
            if (w % 4 != 0 || h % 4 != 0) return null;
            bool dxt1 = fourcc == "DXT1";
            bool alphaExplicit = fourcc is "DXT2" or "DXT3";
            int block = dxt1 ? 8 : 16;
            // For example, a 256x256 DXT5 needs 64*64*16 = 65536 bytes of blocks.
            long need = (long)(w / 4) * (h / 4) * block;
            if (blocks + need > b.Length) return null;
            int off = blocks;
            for (int by = 0; by < h / 4; by++)
                for (int bx = 0; bx < w / 4; bx++)
                {
                    if (dxt1)
                    {
                        DecodeColorBlock(b, off, dst, bx * 4, by * 4, w, null);
                    }
                    else
                    {
                        // DXT2/3 use explicit 4-bit alpha and DXT4/5 interpolated alpha. Each of
                        // these blocks stores 8 bytes of alpha, then the colour block.
                        var a = new byte[16];
                        if (alphaExplicit) Dxt3Alpha(b, off, a); else Dxt5Alpha(b, off, a);
                        DecodeColorBlock(b, off + 8, dst, bx * 4, by * 4, w, a);
                    }
                    off += block;
                }
            return new Texture { Bgra = dst, W = w, H = h };
        }

        // Formats 21 and 22 copy four bytes per pixel in stored order, and 22 forces alpha to 255.
        // Formats 23, 25 and 26 unpack 16-bit little-endian pixels.
        int bpp = format switch { 21 or 22 => 4, 23 or 25 or 26 => 2, _ => 0 };
        if (bpp == 0) return null;
        if (blocks + (long)w * h * bpp > b.Length) return null;
        for (int i = 0, k = blocks; i < w * h; i++, k += bpp)
        {
            int di = i * 4;
            switch (format)
            {
                case 21: dst[di] = b[k]; dst[di + 1] = b[k + 1]; dst[di + 2] = b[k + 2]; dst[di + 3] = b[k + 3]; break;
                case 22: dst[di] = b[k]; dst[di + 1] = b[k + 1]; dst[di + 2] = b[k + 2]; dst[di + 3] = 255; break;
                default:
                    {
                        int p = b[k] | (b[k + 1] << 8);
                        // Format 23 is 5-6-5, expanded by repeating the top bits (r=31 becomes
                        // 255). Format 25 is 1-5-5-5, with the alpha bit giving 0 or 255. Format
                        // 26 is 4-4-4-4, where nibble*17 maps 15 to 255.
                        if (format == 23) { int r = (p >> 11) & 0x1F, g = (p >> 5) & 0x3F, bb = p & 0x1F; dst[di] = (byte)((bb << 3) | (bb >> 2)); dst[di + 1] = (byte)((g << 2) | (g >> 4)); dst[di + 2] = (byte)((r << 3) | (r >> 2)); dst[di + 3] = 255; }
                        else if (format == 25) { int a = (p >> 15) & 1, r = (p >> 10) & 0x1F, g = (p >> 5) & 0x1F, bb = p & 0x1F; dst[di] = (byte)((bb << 3) | (bb >> 2)); dst[di + 1] = (byte)((g << 3) | (g >> 2)); dst[di + 2] = (byte)((r << 3) | (r >> 2)); dst[di + 3] = (byte)(a * 255); }
                        else { int a = (p >> 12) & 0xF, r = (p >> 8) & 0xF, g = (p >> 4) & 0xF, bb = p & 0xF; dst[di] = (byte)(bb * 17); dst[di + 1] = (byte)(g * 17); dst[di + 2] = (byte)(r * 17); dst[di + 3] = (byte)(a * 17); }
                        break;
                    }
            }
        }
        return new Texture { Bgra = dst, W = w, H = h };
    }

    /// <summary>Bounded atlas read: a >16 MiB file (or a device/reparse special) is refused
    /// instead of being read into memory. Decode itself goes through DecodeN3.</summary>
    public const long MaxAtlasBytes = 16L * 1024 * 1024;
    public const int MaxAtlasSide = 2048;
    private const int MaxAtlasCacheEntries = 48;

    private static Texture? ReadAtlas(string full)
    {
        var fi = new FileInfo(full);
        if (!fi.Exists || fi.Length < 24 || fi.Length > MaxAtlasBytes) return null;
        // Directories, devices and reparse points are refused even when their length looks valid.
        if ((fi.Attributes & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0) return null;
        return DecodeN3(File.ReadAllBytes(full));
    }

    private string? ResolveUif(string dir, string uif)
    {
        // uif is a path relative to the game folder, with or without the ".uif" extension.
        var rel = uif.Replace('/', '\\').TrimStart('\\');
        var candidates = new[]
        {
            Path.Combine(dir, rel),
            Path.Combine(dir, rel + ".uif"),
            Path.Combine(dir, "icon", rel + ".uif"),
        };
        foreach (var c in candidates) if (File.Exists(c)) return c;
        return null;
    }

    private readonly record struct UifEntry(string Dxt, float U0, float V0, float U1, float V1);

    private static List<UifEntry> ParseUif(byte[] b)
    {
        // UIF blob layout: each "<atlas>.dxt" path is followed directly by its 4 float UVs.
        var outl = new List<UifEntry>();
        // Latin1 maps each byte to exactly one char, so string indices equal byte offsets and the
        // float reads can index b directly.
        var s = System.Text.Encoding.Latin1.GetString(b);
        int pos = 0;
        while (true)
        {
            int ext = s.IndexOf(".dxt", pos, StringComparison.OrdinalIgnoreCase);
            if (ext < 0) break;
            int end = ext + 4;
            int start = end;
            while (start > 0 && s[start - 1] >= 32 && s[start - 1] <= 126) start--;
            var dxt = s.Substring(start, end - start);
            if (end + 16 <= b.Length)
            {
                float u0 = BitConverter.ToSingle(b, end), v0 = BitConverter.ToSingle(b, end + 4);
                float u1 = BitConverter.ToSingle(b, end + 8), v1 = BitConverter.ToSingle(b, end + 12);
                // Finite UVs in -0.01..4.01 and a backslash in the path filter out accidental
                // ".dxt" matches in binary data.
                if (IsPlausibleUv(u0) && IsPlausibleUv(v0) && IsPlausibleUv(u1) && IsPlausibleUv(v1) && dxt.IndexOf('\\') >= 0)
                    outl.Add(new UifEntry(dxt, u0, v0, u1, v1));
            }
            // Scanning resumes after the extension, so the float bytes just read are still
            // searched for further paths.
            pos = end;
        }
        return outl;
    }

    private static bool IsPlausibleUv(float f) => !float.IsNaN(f) && !float.IsInfinity(f) && f >= -0.01f && f <= 4.01f;

    private static readonly int[] AtlasWidths = { 32, 64, 128, 256, 512, 1024 };
    /// <summary>
    /// Returns the nearest listed width. Because the comparison is strict, ties go to the smaller
    /// width: 48 gives 32.
    /// </summary>
    private static int SnapWidth(double v)
    {
        int best = 256; double bd = double.MaxValue;
        foreach (var w in AtlasWidths)
        {
            double d = Math.Abs(w - v);
            if (d < bd) { bd = d; best = w; }
        }
        return best;
    }

    /// <summary>
    /// Set by DecodeTexture to the fourcc and final size, for example "DXT5 256x128".
    /// </summary>
    public string LastInfo = "";

    /// <summary>
    /// Reads the whole file and finds "NTF" at the expected offset, or anywhere in the file if it
    /// is not there. It picks the earliest DXT tag after that signature. Width and height come from
    /// the 8 bytes before the tag if both are in 4..4096. Otherwise the hint sets the width and the
    /// height is derived from the remaining bytes. Pixel data starts 8 bytes after the tag.
    /// </summary>
    private Texture? DecodeTexture(string path, int widthHint)
    {
        var b = File.ReadAllBytes(path);
        if (b.Length < 24) return null;
        // header: u32 metaSize, then "NTF" after the meta block
        int n3 = 4 + BitConverter.ToInt32(b, 0);
        // An implausible meta size falls back to searching from the file start.
        if (n3 < 0 || n3 + 20 > b.Length) n3 = 0;
        int sig = IndexOf(b, n3, "NTF");
        if (sig < 0) sig = IndexOf(b, 0, "NTF");
        if (sig < 0) return null;
        // find the DXT fourcc
        int fourccPos = -1; string fourcc = "";
        foreach (var tag in new[] { "DXT1", "DXT2", "DXT3", "DXT4", "DXT5" })
        {
            int t = IndexOf(b, sig, tag);
            if (t >= 0 && (fourccPos < 0 || t < fourccPos)) { fourccPos = t; fourcc = tag; }
        }
        if (fourccPos < 0) return null;
        // atlas dims: width then height right before the fourcc; fall back to UV-implied width
        int w = widthHint, h = 0;
        if (fourccPos - 8 >= 0)
        {
            int hw = BitConverter.ToInt32(b, fourccPos - 8), hh = BitConverter.ToInt32(b, fourccPos - 4);
            if (hw >= 4 && hw <= 4096 && hh >= 4 && hh <= 4096) { w = hw; h = hh; }
        }
        int start = fourccPos + 8;
        int avail = b.Length - start;
        if (avail <= 0) return null;
        bool dxt1 = fourcc == "DXT1";
        bool alphaExplicit = fourcc is "DXT2" or "DXT3";
        int block = dxt1 ? 8 : 16;
        w -= w % 4;
        if (w < 4) w = widthHint >= 4 ? widthHint - (widthHint % 4) : 256;
        // DXT1 stores 8 bytes per 16 pixels (half a byte per pixel), and the other formats store
        // one byte per pixel. For example, 32768 bytes of DXT1 at w=256 gives 32768*2/256 = 256
        // rows.
        if (h < 4) { int bpb = dxt1 ? 2 : 1; h = (int)((long)avail * bpb / w); }
        h -= h % 4;
        if (h < 4) return null;
        var dst = new byte[w * h * 4];
        int bx = w / 4, by = h / 4, off = start;
        for (int y = 0; y < by; y++)
            for (int x = 0; x < bx && off + block <= b.Length; x++, off += block)
            {
                if (dxt1) { DecodeColorBlock(b, off, dst, x * 4, y * 4, w, null); continue; }
                var alpha = new byte[16];
                if (alphaExplicit) Dxt3Alpha(b, off, alpha); else Dxt5Alpha(b, off, alpha);
                DecodeColorBlock(b, off + 8, dst, x * 4, y * 4, w, alpha);
            }
        LastInfo = $"{fourcc} {w}x{h}";
        return new Texture { Bgra = dst, W = w, H = h };
    }

    // DXT3 alpha: 16 × 4-bit explicit, low nibble first.
    private static void Dxt3Alpha(byte[] b, int o, byte[] a)
    {
        for (int k = 0; k < 8; k++)
        {
            int lo = b[o + k] & 0xF, hi = (b[o + k] >> 4) & 0xF;
            // Multiplying a nibble by 17 maps 0..15 onto 0..255.
            a[k * 2] = (byte)(lo * 17); a[k * 2 + 1] = (byte)(hi * 17);
        }
    }

    // DXT5 alpha: two endpoints + 16 × 3-bit, LSB first.
    private static void Dxt5Alpha(byte[] b, int o, byte[] a)
    {
        int a0 = b[o], a1 = b[o + 1];
        var tab = new int[8];
        tab[0] = a0; tab[1] = a1;
        // With a0 > a1 there are six interpolated steps; for example, a0=255 and a1=0 give tab[2]
        // = 6*255/7 = 218. Otherwise there are four steps plus fixed 0 and 255.
        if (a0 > a1) { for (int k = 1; k < 7; k++) tab[k + 1] = ((7 - k) * a0 + k * a1) / 7; }
        else
        {
            for (int k = 1; k < 5; k++) tab[k + 1] = ((5 - k) * a0 + k * a1) / 5;
            tab[6] = 0; tab[7] = 255;
        }
        ulong bits = 0;
        // The 48 bits of 3-bit indices are packed little-endian, with pixel 0 in the lowest bits.
        for (int k = 0; k < 6; k++) bits |= (ulong)b[o + 2 + k] << (8 * k);
        for (int i = 0; i < 16; i++) a[i] = (byte)tab[(int)((bits >> (3 * i)) & 7)];
    }

    /// <summary>
    /// Writes one 4x4 block into the BGRA buffer at (dx,dy), with row width dw. The pal array holds
    /// four RGB triples.
    /// </summary>
    private static void DecodeColorBlock(byte[] b, int o, byte[] dst, int dx, int dy, int dw, byte[]? alpha)
    {
        ushort c0 = (ushort)(b[o] | (b[o + 1] << 8)), c1 = (ushort)(b[o + 2] | (b[o + 3] << 8));
        var pal = new int[12];
        Rgb(c0, pal, 0); Rgb(c1, pal, 3);
        // DXT2/3/4/5 colour blocks are always 4-colour. Only DXT1 with
        // c0 <= c1 uses the black-transparent 3-colour mode.
        if (c0 > c1 || alpha is not null)
        {
            for (int k = 0; k < 3; k++) { pal[6 + k] = (2 * pal[k] + pal[3 + k]) / 3; pal[9 + k] = (pal[k] + 2 * pal[3 + k]) / 3; }
        }
        else
        {
            for (int k = 0; k < 3; k++) { pal[6 + k] = (pal[k] + pal[3 + k]) / 2; pal[9 + k] = 0; }
        }
        uint lut = (uint)b[o + 4] | ((uint)b[o + 5] << 8) | ((uint)b[o + 6] << 16) | ((uint)b[o + 7] << 24);
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 4; x++)
            {
                int i = y * 4 + x;
                int idx = (int)((lut >> (2 * i)) & 3);
                int px = dx + x, py = dy + y;
                int di = (py * dw + px) * 4;
                // Pixels past the end of the buffer are skipped instead of throwing.
                if (di + 3 < dst.Length)
                {
                    // The palette is stored as RGB, so the channels are written in reverse to
                    // produce BGRA.
                    dst[di] = (byte)pal[idx * 3 + 2]; dst[di + 1] = (byte)pal[idx * 3 + 1];
                    dst[di + 2] = (byte)pal[idx * 3]; dst[di + 3] = alpha is null ? (byte)255 : alpha[i];
                }
            }
    }

    private static void Rgb(ushort c, int[] arr, int off)
    {
        int r = (c >> 11) & 31, g = (c >> 5) & 63, bl = c & 31;
        // The 5- and 6-bit channels expand to 8 bits by repeating their high bits, so the maximum
        // value maps to 255.
        arr[off] = (r << 3) | (r >> 2); arr[off + 1] = (g << 2) | (g >> 4); arr[off + 2] = (bl << 3) | (bl >> 2);
    }

    /// <summary>
    /// Scales the UVs by the texture size, rounds them, orders each pair and clamps them to the
    /// texture. For example, W=256 with u0=0.25 and u1=0.375 gives columns 64..96. An empty
    /// rectangle falls back to the whole texture. Freeze makes the bitmap usable from any thread.
    /// </summary>
    private static BitmapSource Crop(Texture t, float u0, float v0, float u1, float v1)
    {
        int x0 = (int)Math.Round(Math.Min(u0, u1) * t.W), y0 = (int)Math.Round(Math.Min(v0, v1) * t.H);
        int x1 = (int)Math.Round(Math.Max(u0, u1) * t.W), y1 = (int)Math.Round(Math.Max(v0, v1) * t.H);
        x0 = Math.Clamp(x0, 0, t.W); x1 = Math.Clamp(x1, 0, t.W);
        y0 = Math.Clamp(y0, 0, t.H); y1 = Math.Clamp(y1, 0, t.H);
        int cw = x1 - x0, ch = y1 - y0;
        if (cw <= 0 || ch <= 0) { x0 = 0; y0 = 0; cw = t.W; ch = t.H; }
        var outp = new byte[cw * ch * 4];
        for (int row = 0; row < ch; row++)
            Array.Copy(t.Bgra, ((y0 + row) * t.W + x0) * 4, outp, row * cw * 4, cw * 4);
        var bmp = BitmapSource.Create(cw, ch, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, outp, cw * 4);
        bmp.Freeze();
        return bmp;
    }

    private static int IndexOf(byte[] hay, int start, string needle)
    {
        byte[] nb = System.Text.Encoding.ASCII.GetBytes(needle);
        // A negative start is treated as 0; the search returns the first full match at or after
        // it.
        for (int i = Math.Max(0, start); i <= hay.Length - nb.Length; i++)
        {
            bool ok = true;
            for (int k = 0; k < nb.Length; k++) if (hay[i + k] != nb[k]) { ok = false; break; }
            if (ok) return i;
        }
        return -1;
    }

    /// <summary>
    /// Bgra holds W*H*4 bytes, row-major from the top row.
    /// </summary>
    internal struct Texture { public byte[] Bgra; public int W, H; }
}
