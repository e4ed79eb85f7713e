namespace Torsario.Launcher.Services;

/// <summary>
/// Hero Online login digest. The password is uppercased (ASCII), split into 32-bit
/// little-endian blocks, each block gets the salt added and its bits permuted, and
/// every block is encoded base-36 (7 chars per 32-bit word).
/// </summary>
public static class HeroLoginToken
{
    private const int Block = 4;
    private const int Group = 7;
    private const uint Salt = 1000;
    private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    private static readonly byte[] Permute =
    {
        26, 31, 17, 10, 30, 16, 24,  2,
        29,  8, 20, 15, 28, 11, 13,  4,
        19, 23,  0, 12, 14, 27,  6, 18,
        21,  3,  9,  7, 22,  1, 25,  5,
    };

    /// <summary>Accepts unicode passwords via cp1254 encoding, which matches the client's
    /// CP_ACP char handling on Turkish Windows.</summary>
    public static string Make(string password)
    {
        // An unencodable password is treated as empty, so a null password yields an empty token.
        var src = Cp1254(password ?? "");
        // Only ASCII a-z is uppercased, and only after encoding, so cp1254 letters outside that
        // range keep their case.
        for (int i = 0; i < src.Length; i++)
            if (src[i] is >= (byte)'a' and <= (byte)'z') src[i] -= 32;

        var sb = new System.Text.StringBuilder();
        for (int off = 0; off < src.Length; off += Block)
        {
            uint w = 0;
            // Packs the bytes little-endian and pads a short final block with zeros, e.g. "AB"
            // gives 0x00004241.
            for (int k = Block - 1; k >= 0; k--)
                w = (w << 8) | (off + k < src.Length ? src[off + k] : (byte)0);
            sb.Append(EncodeGroup(Scramble(w)));
        }
        return sb.ToString();
    }

    private static uint Scramble(uint block)
    {
        // Adding the salt can carry past uint.MaxValue and wrap.
        uint left = block + Salt;
        uint right = 0;
        for (int i = 0; i < 32; i++)
            if ((left >> i & 1) == 1) right |= 1u << Permute[i];
        return right;
    }

    private static string EncodeGroup(uint v)
    {
        var c = new char[Group];
        // Digits are written least significant first; seven base-36 digits cover any uint, e.g. 1
        // gives "1000000".
        for (int k = 0; k < Group; k++) { c[k] = Alphabet[(int)(v % 36)]; v /= 36; }
        return new string(c);
    }

    private static byte[] Cp1254(string s)
    {
        try
        {
            // .NET 5+ ships single-byte code pages only via the provider.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            return System.Text.Encoding.GetEncoding(1254).GetBytes(s);
        }
        catch
        {
            // Non-ASCII characters become '?', so their tokens differ from the cp1254 path.
            var o = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
                o[i] = s[i] < 128 ? (byte)s[i] : (byte)'?';
            return o;
        }
    }
}
