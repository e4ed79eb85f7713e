/*
 * Reads and writes the Hero2008 client's INI settings file in the game folder, mapping known keys
 * onto typed properties. Load parses the file line by line and replaces missing, unparsable or
 * out-of-range values with defaults or clamped values. Save reloads the current file text and
 * updates each known key in place through Set, then writes it back through a temp file. Get and
 * Set share the same rules for finding section headers and keys, so whatever Load reads, Save
 * overwrites at the same line.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Torsario.Launcher.Services;

/// <summary>
/// Hero2008 istemcisinin kendi ayar dosyası "TDH_Launcher.ini".
/// GRAPHIC, SOUND ve CLIENT bölümlerindeki bilinen anahtarlar okunur/yazılır;
/// bilinmeyen bölüm/anahtarlar dosyanın geri kalanıyla birlikte aynen korunur.
/// Seviye ayarları 0-2 aralığına, CAMERASPEED 1-1000 aralığına, ses değerleri
/// 0-1 aralığına sıkıştırılır. Çözünürlük yalnızca Resolutions listesinden olabilir.
/// </summary>
public sealed class Hero2008Options
{
    public const string FileName = "TDH_Launcher.ini";

    /// <summary>
    /// Both Load and Save check width and height against this list as a pair through IsSupported,
    /// and fall back to 1024x768 when the pair is not listed.
    /// </summary>
    public static readonly IReadOnlyList<(int W, int H)> Resolutions = new (int, int)[]
    {
        (800, 600), (960, 600), (1024, 768), (1280, 720), (1280, 800), (1280, 1024),
        (1366, 768), (1440, 900), (1600, 900), (1600, 1200), (1680, 1050),
        (1920, 1080), (1920, 1200), (2560, 1440)
    };

    /// <summary>
    /// Pairs each code that can be written to CLIENT.LANG with a display label.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Label)> Languages = new[]
    {
        ("tr", "Türkçe"),
        ("en", "English")
    };

    public static bool IsSupported(int w, int h)
        => Resolutions.Any(r => r.W == w && r.H == h);

    /// <summary>
    /// CLIENT.LANG — "tr" varsayılan; "en" dışındaki her kod 'tr'ye çekilir.
    /// </summary>
    public string Language { get; set; } = "tr";

    public int ScreenWidth { get; set; } = 1024;
    public int ScreenHeight { get; set; } = 768;

    /// <summary>GRAPHIC.SIGHT — 0-2.</summary>
    public int Sight { get; set; } = 2;

    public int SightChar { get; set; } = 1;

    /// <summary>GRAPHIC.SHAPE — 0-2.</summary>
    public int Shape { get; set; } = 1;

    /// <summary>GRAPHIC.TEXTURE — 0-2 (bool değil, 3 değerli).</summary>
    public int Texture { get; set; } = 1;

    /// <summary>GRAPHIC.EFFECT — 0-2.</summary>
    public int Effect { get; set; } = 1;

    /// <summary>GRAPHIC.MOTIONBLUR — 0-2.</summary>
    public int MotionBlur { get; set; } = 2;

    /// <summary>
    /// GRAPHIC.CAMERASPEED — 1-1000 aralığına sıkıştırılır.
    /// </summary>
    public int CameraSpeed { get; set; } = 240;

    /// <summary>GRAPHIC.CHARSHADOW — 0/1.</summary>
    public bool CharShadow { get; set; } = true;

    public bool ShowName { get; set; } = true;

    /// <summary>GRAPHIC.FILTERING — 0/1.</summary>
    public bool Filtering { get; set; }

    public bool Glass { get; set; }
    public bool Camera { get; set; } = true;
    public bool VoiceOn { get; set; } = true;
    public bool Window { get; set; }
    public bool Bloom { get; set; }

    /// <summary>0-1 aralığında; 0 = sessiz.</summary>
    public double MasterVolume { get; set; } = 1.0;
    public double SfxVolume { get; set; } = 0.8;
    public double BgmVolume { get; set; } = 0.8;

    /// <summary>CLIENT.INTRO — 0/1.</summary>
    public bool Intro { get; set; } = true;

    /// <summary>
    /// "Hero Online".NOTICE=1 her kaydettiğimizde zorla yazılır.
    /// </summary>
    public bool Notice => true;

    public static string Path(string gameDir) => System.IO.Path.Combine(gameDir, FileName);

    /// <summary>
    /// Starts from a fresh instance with default values, so an absent or unreadable file yields all
    /// defaults. Each missing or unparsable key keeps its own default; for example SIGHT=5 becomes
    /// 2 through Level and CAMERASPEED=0 becomes 1.
    /// </summary>
    public static Hero2008Options Load(string gameDir)
    {
        var o = new Hero2008Options();
        string path = Path(gameDir);
        if (!File.Exists(path)) return o;

        List<string> lines;

        // These local helpers capture lines and are called only after the try block below has
        // assigned it. In B, any nonzero integer counts as true, so "2" gives true, while "yes"
        // fails to parse and returns the default.
        int I(string sec, string key, int def)
            => int.TryParse(Get(lines, sec, key), out int r) ? r : def;
        bool B(string sec, string key, bool def)
            => int.TryParse(Get(lines, sec, key), out int r) ? r != 0 : def;
        // Parsing uses the invariant culture, so "0.5" reads the same on any system locale, and
        // 1.7 is clamped to 1.0.
        double D(string sec, string key, double def)
            => double.TryParse(Get(lines, sec, key), NumberStyles.Float, CultureInfo.InvariantCulture, out double r)
               ? Math.Clamp(r, 0, 1) : def;

        try
        {
            lines = File.ReadAllLines(path, Encoding.Latin1).ToList();
        }
        catch
        {
            // Dosya okunamıyorsa (ör. kilitli) çökertmek yerine varsayılanlar döner.
            return o;
        }

        o.ScreenWidth = I("GRAPHIC", "SCREEN_WIDTH", 1024);
        o.ScreenHeight = I("GRAPHIC", "SCREEN_HEIGHT", 768);
        // The two values are validated together: 1920 with 768 is not in the list, so both are
        // reset even though each number alone occurs in it.
        if (!IsSupported(o.ScreenWidth, o.ScreenHeight))
        {
            o.ScreenWidth = 1024;
            o.ScreenHeight = 768;
        }

        o.Window = B("GRAPHIC", "WINDOW", false);
        o.Sight = Level(I("GRAPHIC", "SIGHT", 2));
        o.SightChar = Level(I("GRAPHIC", "SIGHTCHAR", 1));
        o.Shape = Level(I("GRAPHIC", "SHAPE", 1));
        o.Texture = Level(I("GRAPHIC", "TEXTURE", 1));
        o.Effect = Level(I("GRAPHIC", "EFFECT", 1));
        o.MotionBlur = Level(I("GRAPHIC", "MOTIONBLUR", 2));
        o.CameraSpeed = Math.Clamp(I("GRAPHIC", "CAMERASPEED", 240), 1, 1000);
        o.Bloom = B("GRAPHIC", "BLOOM", false);
        o.Filtering = B("GRAPHIC", "FILTERING", false);
        o.CharShadow = B("GRAPHIC", "CHARSHADOW", true);
        o.ShowName = B("GRAPHIC", "SHOWNAME", true);
        o.Glass = B("GRAPHIC", "GLASS", false);
        o.Camera = B("GRAPHIC", "CAMERA", true);
        o.VoiceOn = B("GRAPHIC", "VOICEON", true);

        o.MasterVolume = D("SOUND", "MASTERVOLUME", 1.0);
        o.SfxVolume = D("SOUND", "SFXVOLUME", 0.8);
        o.BgmVolume = D("SOUND", "BGMVOLUME", 0.8);

        o.Intro = B("CLIENT", "INTRO", true);
        // A missing key gives null, which becomes "tr"; " EN " trims and lowercases to "en".
        string lang = (Get(lines, "CLIENT", "LANG") ?? "tr").Trim().ToLowerInvariant();
        o.Language = lang == "en" ? "en" : "tr";
        return o;
    }

    private static int Level(int v) => Math.Clamp(v, 0, 2);

    /// <summary>
    /// Rereading the existing lines keeps unknown sections, keys and comments in place. Only the
    /// keys written below are changed or appended.
    /// </summary>
    public void Save(string gameDir)
    {
        string path = Path(gameDir);
        var lines = File.Exists(path)
            ? File.ReadAllLines(path, Encoding.Latin1).ToList()
            : new List<string>();

        static string N(bool v) => v ? "1" : "0";
        void S(string sec, string key, string val) => Set(lines, sec, key, val);

        // Unlike the level and volume clamps below, which only affect the written text, this step
        // also changes the instance's own ScreenWidth and ScreenHeight.
        if (!IsSupported(ScreenWidth, ScreenHeight)) { ScreenWidth = 1024; ScreenHeight = 768; }

        var inv = CultureInfo.InvariantCulture;
        // Level clamps the value only in the file; a property holding 7 keeps 7 in memory while
        // "2" is written.
        S("GRAPHIC", "SIGHT", Level(Sight).ToString(inv));
        S("GRAPHIC", "SIGHTCHAR", Level(SightChar).ToString(inv));
        S("GRAPHIC", "SHAPE", Level(Shape).ToString(inv));
        S("GRAPHIC", "TEXTURE", Level(Texture).ToString(inv));
        S("GRAPHIC", "GLASS", N(Glass));
        S("GRAPHIC", "SHOWNAME", N(ShowName));
        S("GRAPHIC", "CHARSHADOW", N(CharShadow));
        S("GRAPHIC", "FILTERING", N(Filtering));
        S("GRAPHIC", "CAMERA", N(Camera));
        S("GRAPHIC", "EFFECT", Level(Effect).ToString(inv));
        S("GRAPHIC", "WINDOW", N(Window));
        S("GRAPHIC", "BLOOM", N(Bloom));
        S("GRAPHIC", "VOICEON", N(VoiceOn));
        S("GRAPHIC", "SCREEN_WIDTH", ScreenWidth.ToString(inv));
        S("GRAPHIC", "SCREEN_HEIGHT", ScreenHeight.ToString(inv));
        S("GRAPHIC", "MOTIONBLUR", Level(MotionBlur).ToString(inv));
        S("GRAPHIC", "CAMERASPEED", Math.Clamp(CameraSpeed, 1, 1000).ToString(inv));

        // 6 basamaklı sabit nokta; ondalık ayırıcı yerel kültüre göre değil,
        // invariant kültürle (nokta) yazılır.
        S("SOUND", "MASTERVOLUME", Math.Clamp(MasterVolume, 0, 1).ToString("0.000000", inv));
        S("SOUND", "SFXVOLUME", Math.Clamp(SfxVolume, 0, 1).ToString("0.000000", inv));
        S("SOUND", "BGMVOLUME", Math.Clamp(BgmVolume, 0, 1).ToString("0.000000", inv));

        S("CLIENT", "LANG", Language == "en" ? "en" : "tr");
        S("CLIENT", "INTRO", N(Intro));
        // NOTICE=1 is written on every save, whatever the file held before.
        SetAlwaysOn(lines);

        WriteAtomic(gameDir, path, lines);
    }

    private static void SetAlwaysOn(List<string> lines)
        => Set(lines, "Hero Online", "NOTICE", "1");

    /// <summary>
    /// "Hero Online".NOTICE zaten 1 değilse 1 yazar. Başarıda true,
    /// herhangi bir hata olursa false döner.
    /// </summary>
    public static bool EnforceAlwaysOn(string gameDir)
    {
        // The file is rewritten only when Get does not return exactly "1", so a value such as "01"
        // or a missing key triggers a write. Any exception, including a failed read or move,
        // results in false.
        try
        {
            string path = Path(gameDir);
            var lines = File.Exists(path)
                ? File.ReadAllLines(path, Encoding.Latin1).ToList()
                : new List<string>();
            if (Get(lines, "Hero Online", "NOTICE") == "1") return true;

            SetAlwaysOn(lines);
            WriteAtomic(gameDir, path, lines);
            return true;
        }
        catch (Exception) { return false; }
    }

    private static void WriteAtomic(string gameDir, string file, List<string> lines)
    {
        Directory.CreateDirectory(gameDir);
        // The temp file sits beside the target so that the final Move replaces it directly; a .tmp
        // left over from an earlier failed run is overwritten by WriteAllText.
        string tmp = file + ".tmp";
        // CRLF satır sonları ve sonda bir satır sonu ile yazılır.
        File.WriteAllText(tmp, string.Join("\r\n", lines) + "\r\n", Encoding.Latin1);
        // Hedef dosya kilitliyse Move başarısız olur; hata çağırana iletilir.
        File.Move(tmp, file, overwrite: true);
    }

    private static bool IsSection(string line, out string name)
    {
        string t = line.Trim();
        // Length > 2 excludes "[]", so an empty name never counts as a header; "[ SOUND ]" yields
        // "SOUND".
        if (t.Length > 2 && t[0] == '[' && t[^1] == ']')
        {
            name = t[1..^1].Trim();
            return true;
        }
        name = "";
        return false;
    }

    private static bool IsKey(string line, string key)
    {
        // eq > 0 means a line that starts with '=' or has no '=' never matches. The key is trimmed
        // and compared case-insensitively, so "  Sight =2" matches SIGHT.
        int eq = line.IndexOf('=');
        return eq > 0 && string.Equals(line[..eq].Trim(), key, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first matching key found inside any header with a matching name, or null when
    /// there is none. Lines before the first header never match, and inSec is recomputed at every
    /// header, so a repeated section is searched too.
    /// </summary>
    internal static string? Get(List<string> lines, string section, string key)
    {
        bool inSec = false;
        foreach (string line in lines)
        {
            if (IsSection(line, out string name))
            {
                inSec = string.Equals(name, section, StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inSec || !IsKey(line, key)) continue;

            // Only the first '=' separates key from value, so "A=b=c" gives "b=c".
            string v = line[(line.IndexOf('=') + 1)..];
            // INI'de `;` satır-içi yorum olarak kabul edilip değerden ayrılır.
            int c = v.IndexOf(';');
            return (c >= 0 ? v[..c] : v).Trim();
        }
        return null;
    }

    /// <summary>
    /// Anahtar bölümde varsa satırını günceller, yoksa bölümün son dolu satırından
    /// sonra ekler; bölüm yoksa dosya sonunda [yeni bölüm] olarak oluşturur.
    /// Diğer satır ve yorumlar olduğu gibi kalır.
    /// </summary>
    internal static void Set(List<string> lines, string section, string key, string value)
    {
        // Only the first section with a matching name is located; secEnd is the next header after
        // it, or the end of the list.
        int secStart = -1, secEnd = lines.Count;
        for (int i = 0; i < lines.Count; i++)
        {
            if (!IsSection(lines[i], out string name)) continue;
            if (secStart >= 0) { secEnd = i; break; }
            if (string.Equals(name, section, StringComparison.OrdinalIgnoreCase)) secStart = i;
        }

        if (secStart < 0)
        {
            // Yeni bölümden önce, son satır doluysa bir boş satır bırakılır.
            if (lines.Count > 0 && lines[^1].Trim().Length > 0) lines.Add("");
            lines.Add("[" + section + "]");
            lines.Add(key + "=" + value);
            return;
        }

        for (int i = secStart + 1; i < secEnd; i++)
        {
            // Only the first matching line is replaced. It is rewritten as key=value with the
            // caller's spelling of the key, so the old key casing and any inline comment on that
            // line are lost.
            if (IsKey(lines[i], key)) { lines[i] = key + "=" + value; return; }
        }

        // Bölüm sonundaki boş satırların önüne eklenir, böylece bir sonraki
        // bölüm başlığından önceki boşluk korunur.
        int ins = secEnd;
        while (ins > secStart + 1 && lines[ins - 1].Trim().Length == 0) ins--;
        // For example, with [GRAPHIC], A=1, an empty line and [SOUND] at indices 0 to 3, secEnd is
        // 3, ins steps back to 2, and the new key lands directly after A=1.
        lines.Insert(ins, key + "=" + value);
    }
}
