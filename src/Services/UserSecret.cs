/*
 * Encrypts and decrypts short strings with Windows DPAPI under the current user and exchanges them
 * as Base64. Protect and Unprotect both go through Run, which copies the input into unmanaged
 * memory, calls crypt32, copies the result back and frees both buffers. Failures come back as null
 * rather than as exceptions.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Torsario.Launcher.Services;

/// <summary>
/// Windows DPAPI (CurrentUser) ile kullanıcı-özgü gizli metin koruma.
/// Şifreleme ANAHTARI işletim sistemi tarafından o Windows oturum/kullanıcı
/// sırrından türetilir — uygulama koduna GÖMÜLÜ GİZLİ ANAHTAR YOKTUR.
/// </summary>
internal static class UserSecret
{
    /// <summary>Metni DPAPI ile şifreler ve Base64 olarak döndürür; başarısızsa null.</summary>
    public static string? Protect(string? plain)
    {
        // Null and empty text both map to null, so an empty value is never encrypted.
        if (string.IsNullOrEmpty(plain)) return null;
        var dataBlob = Run(Encoding.UTF8.GetBytes(plain), protect: true);
        return dataBlob is null ? null : Convert.ToBase64String(dataBlob);
    }

    /// <summary>DPAPI şifre çözme; çözülemezse null.</summary>
    public static string? Unprotect(string? protectedBase64)
    {
        if (string.IsNullOrEmpty(protectedBase64)) return null;
        try
        {
            // FromBase64String throws on malformed input, and the catch turns that into null.
            var encrypted = Convert.FromBase64String(protectedBase64);
            var dataBlob = Run(encrypted, protect: false);
            return dataBlob is null ? null : Encoding.UTF8.GetString(dataBlob);
        }
        catch
        {
            return null;
        }
    }

    // DPAPI CurrentUser — Windows kullanıcı sırrından türetilir, entropy kullanılmaz,
    // UI istemi yok.
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>
    /// Sequential layout matches the native DATA_BLOB: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// Run checks only the returned bool, not the last Win32 error.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob pDataIn,
        string? szDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn,
        IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DataBlob pDataOut);

    /// <summary>
    /// DPAPI allocates the output buffer itself, and that buffer is released here with LocalFree.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    private static byte[]? Run(byte[] input, bool protect)
    {
        var inBlob = new DataBlob
        {
            pbData = Marshal.AllocHGlobal(input.Length),
            cbData = input.Length
        };
        var outBlob = new DataBlob();

        try
        {
            Marshal.Copy(input, 0, inBlob.pbData, input.Length);

            // The "Torsario" description is stored inside the protected blob; unprotecting passes
            // IntPtr.Zero, so it isn't read back. CRYPTPROTECT_UI_FORBIDDEN makes DPAPI fail
            // rather than show a prompt.
            bool ok = protect
                ? CryptProtectData(ref inBlob, "Torsario", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outBlob);

            // A false result or an empty output pointer is reported as null.
            if (!ok || outBlob.pbData == IntPtr.Zero) return null;

            var output = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, output, 0, outBlob.cbData);
            return output;
        }
        catch
        {
            return null;
        }
        finally
        {
            // The input buffer is freed on every path; the output buffer only if DPAPI allocated
            // one.
            Marshal.FreeHGlobal(inBlob.pbData);
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
        }
    }
}
