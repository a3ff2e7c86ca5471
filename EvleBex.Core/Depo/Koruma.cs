/*
 * Encrypts and decrypts strings with Windows DPAPI at machine scope, adding a fixed entropy value
 * that both directions must share.
 */
using System.Security.Cryptography;
using System.Text;

namespace EvleBex.Core.Depo;

public static class Koruma
{
    private static readonly byte[] Entropi = Encoding.UTF8.GetBytes("EvleBex/1 kullanici deposu");

    public static byte[] Kilitle(string? acikMetin)
    {
        // Null or empty input yields an empty array, which Ac maps back to null rather than to an
        // empty string.
        if (string.IsNullOrEmpty(acikMetin)) return [];
        byte[] ham = Encoding.UTF8.GetBytes(acikMetin);
        return ProtectedData.Protect(ham, Entropi, DataProtectionScope.LocalMachine);
    }

    public static string? Ac(byte[]? sifreli)
    {
        if (sifreli is null || sifreli.Length == 0) return null;
        try
        {
            byte[] acik = ProtectedData.Unprotect(sifreli, Entropi, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(acik);
        }
        catch (CryptographicException)

        {
            // Data protected on another machine or with different entropy fails to decrypt and is
            // returned as null.
            return null;
        }
    }
}
