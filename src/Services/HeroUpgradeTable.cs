/*
 * Loads upgrade codes from the game's item table once, on first use, and maps numeric upgrade ids
 * to them. EnsureLoaded scans the file for length-prefixed printable strings and groups them into
 * rows by byte gaps. FlushRow keeps column 1 of each qualifying row, and a code's position in that
 * list is its id. Build parses a brace list and concatenates the matching codes.
 */
using System.IO;
using System.Text;

namespace Torsario.Launcher.Services;

/// <summary>
/// Hero upgrade numbers resolved against tb_ItemTable_Normal.tbl. The table holds
/// length-prefixed printable-ASCII strings; rows are grouped by gaps between strings,
/// and col1 of each row is the upgrade code.
/// </summary>
public sealed class HeroUpgradeTable
{
    private readonly HeroIconService _icons;
    private string[]? _codes;
    /// <summary>
    /// Set before loading, so a failed load is never retried; Diag records the outcome.
    /// </summary>
    private bool _tried;
    public string Diag = "";
    public HeroUpgradeTable(HeroIconService icons) => _icons = icons;

    public bool Loaded => _codes is { Length: > 0 };

    /// <summary>{38,39,40} → the matching upgrade codes, concatenated.</summary>
    public string Build(string upgradesArr)
    {
        EnsureLoaded();
        if (_codes is null || string.IsNullOrWhiteSpace(upgradesArr)) return "";
        var sb = new StringBuilder();
        foreach (var p in upgradesArr.Trim('{', '}', ' ').Split(','))
        {
            // Non-numeric, zero and negative entries are skipped, and out-of-range ids add
            // nothing. For example, "{2, x, 0}" appends only Code(2).
            if (int.TryParse(p.Trim(), out var n) && n > 0) sb.Append(Code(n));
        }
        return sb.ToString();
    }

    private string Code(int n) => _codes is not null && n >= 0 && n < _codes.Length ? _codes[n] : "";

    private void EnsureLoaded()
    {
        if (_tried) return;
        _tried = true;
        try
        {
            var dir = _icons.HeroDir();
            if (dir is null) { Diag = "HeroDir yok"; return; }
            var tbl = Path.Combine(dir, "data", "tb_ItemTable_Normal.tbl");
            if (!File.Exists(tbl)) { Diag = "tbl yok"; return; }
            var b = File.ReadAllBytes(tbl);
            var codes = new List<string>(4096);
            var dump = new StringBuilder();
            var row = new List<string>(24);
            int rowEnd = -1;
            // A gap of more than 8 bytes after the previous string starts a new row.
            int i = 4;
            // The scan starts at offset 4 and moves one byte at a time. When a length of 1..96 is
            // followed by that many printable bytes, it takes the string and jumps past it.
            while (i + 4 <= b.Length)
            {
                int len = BitConverter.ToInt32(b, i);
                if (len >= 1 && len <= 96 && i + 4 + len <= b.Length && AllPrintable(b, i + 4, len))
                {
                    // For example, if the previous string ended at 100 and the next length prefix
                    // is at 110, its text starts at 114; 114-100 = 14 > 8, so a new row begins.
                    if (rowEnd >= 0 && i + 4 - rowEnd > 8) { FlushRow(row, codes, dump); row.Clear(); }
                    row.Add(Encoding.Latin1.GetString(b, i + 4, len));
                    rowEnd = i + 4 + len;
                    i = rowEnd;
                }
                else i++;
            }
            // The last row has no following gap, so it is flushed here.
            FlushRow(row, codes, dump);
            _codes = codes.ToArray();
            Diag = $"satir={_codes.Length}";
        }
        catch (Exception ex) { Diag = "hata: " + ex.Message; }
    }
    private static void FlushRow(List<string> row, List<string> codes, StringBuilder dump)
    {
        // Rows with fewer than seven strings or a long key add nothing, so ids count only accepted
        // rows.
        if (row.Count < 7) return;
        // A valid upgrade row has a code of at most 6 characters in col1.
        var key = row[1];
        if (key.Length > 6) return;
        var n = codes.Count;
        codes.Add(key);
        dump.Append(n).Append('\t').Append(row[0]).Append('\t').Append(key).Append('\t').Append(row.Count >= 3 ? row[2] : "").Append('\n');
    }

    private static List<string> ScanStrings(byte[] b)
    {
        var o = new List<string>(8192);
        int i = 4;
        while (i + 4 <= b.Length)
        {
            int len = BitConverter.ToInt32(b, i);
            if (len >= 1 && len <= 96 && i + 4 + len <= b.Length && AllPrintable(b, i + 4, len))
            {
                o.Add(Encoding.Latin1.GetString(b, i + 4, len));
                i += 4 + len;
            }
            else i++;
        }
        return o;
    }

    private static bool AllPrintable(byte[] b, int off, int len)
    {
        for (int k = 0; k < len; k++)
        {
            var c = b[off + k];
            if (c < 32 || c > 126) return false;
        }
        return true;
    }
}
