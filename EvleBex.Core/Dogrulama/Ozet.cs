using System.Security.Cryptography;
using System.Text;

namespace EvleBex.Core.Dogrulama;

/// <summary>
/// Yedek kurtarma kodu ve SMS gecici kodu icin <b>tuzlu, yavas</b> ozet ve
/// <b>sabit-zamanli</b> dogrulama.
/// <para>
/// KDF: <c>PBKDF2-SHA256, 100000 tur</c>, <c>RandomNumberGenerator.GetBytes(16)</c>
/// tuz, 32-byte ikili ozet (Rfc2898DeriveBytes).
/// </para>
/// <para>
/// Format: <c>pbkdf2$dongu$tuzB64$ozetB64</c>.
/// </para>
/// </summary>
public static class Ozet
{
    /// <summary>PBKDF2 yineleme sayisi.</summary>
    public const int Dongu = 100000;

    private const int TuzUzunluk = 16;
    private const int OzetUzunluk = 32;

    /// <summary>Kod → tuzlu <c>"pbkdf2$&lt;dongu&gt;$&lt;tuzB64&gt;$&lt;ozetB64&gt;"</c>.</summary>
    public static string Uret(string kod)
    {
        // A fresh salt on every call means the same code hashes to a different record each time,
        // so only Dogrula can compare a code with a record.
        byte[] tuz = RandomNumberGenerator.GetBytes(TuzUzunluk);
        byte[] ozet = Turet(kod, tuz, Dongu);
        return "pbkdf2$" + Dongu + "$" + Convert.ToBase64String(tuz) + "$" + Convert.ToBase64String(ozet);
    }

    /// <summary>Girilen kodu kayitli ozetle karsilastirir; <b>sabit-zamanli</b>.
    /// Bos kayitta ya da bozuk bicimde <c>false</c> doner.</summary>
    public static bool Dogrula(string kod, string kayit)
    {
        if (string.IsNullOrEmpty(kayit)) return false;
        var parca = kayit.Split('$');
        // pbkdf2$TUR$TUZB64$OZETB64
        if (parca.Length != 4 || parca[0] != "pbkdf2" || !int.TryParse(parca[1], out int dongu)) return false;
        try
        {
            byte[] tuz = Convert.FromBase64String(parca[2]);
            byte[] beklenen = Convert.FromBase64String(parca[3]);
            // The output length is taken from the stored hash, so FixedTimeEquals always compares
            // two arrays of the same length.
            byte[] hesaplanan = Turet(kod, tuz, dongu, beklenen.Length);
            return CryptographicOperations.FixedTimeEquals(hesaplanan, beklenen);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>PBKDF2-SHA256 (.NET 8 Rfc2898DeriveBytes).</summary>
    private static byte[] Turet(string kod, byte[] tuz, int dongu, int uzunluk = OzetUzunluk)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(kod.Trim()), tuz, dongu, HashAlgorithmName.SHA256, uzunluk);
}
