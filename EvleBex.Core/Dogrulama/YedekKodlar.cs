using System.Security.Cryptography;
using System.Text;

namespace EvleBex.Core.Dogrulama;

/// <summary>
/// Yedek kurtarma kodu uretimi + girdi sadelestirme yardimcisi.
/// <see cref="Sadelestir"/> girilen kodu normalize etmek icin kullanilir.
/// </summary>
public static class YedekKodlar
{
    /// <summary>Uretilen kodlarin varsayilan adedi.</summary>
    public const int VarsayilanAdet = 10;

    /// <summary>
    /// Kurtarma kodu abecesi: karisabilen I, O, 0 ve 1 cikarilmistir.
    /// </summary>
    private const string Abece = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Yedek kurtarma kodlarini uretir. Kodlarin her biri <c>xxxx-xxxx</c>
    /// bicimindedir (abeceden 8 karakter, ortadan <c>-</c> ile ayrilmis).
    /// </summary>
    public static IReadOnlyList<string> Uret(int adet = VarsayilanAdet)
    {
        // Zero or a negative count is rejected, so the result is never an empty list.
        if (adet <= 0) throw new ArgumentOutOfRangeException(nameof(adet), "Kod adedi sifirdan buyuk olmali.");
        var liste = new List<string>(adet);
        for (int i = 0; i < adet; i++) liste.Add(TekUret());
        return liste;
    }

    private static string TekUret()
    {
        var kod = new StringBuilder(9);
        for (int i = 0; i < 8; i++)
        {
            if (i == 4) kod.Append('-');
            // The alphabet has 32 characters, so each character gives 5 bits and each code 40 bits
            // of randomness.
            kod.Append(Abece[RandomNumberGenerator.GetInt32(Abece.Length)]);
        }
        return kod.ToString();
    }

    /// <summary>
    /// Kullanicinin girdigi yedek kodu duz bicime getirir: harf ve rakam
    /// disindaki karakterler (bosluk, tire vb.) kaldirilir, buyuk harfe cevrilir.
    /// </summary>
    public static string Sadelestir(string kod)
    {
        if (string.IsNullOrEmpty(kod)) return "";
        var sb = new StringBuilder(kod.Length);
        foreach (char ch in kod)
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToUpperInvariant(ch));
        return sb.ToString();
    }
}
