using System.Security.Cryptography;

namespace EvleBex.Core.Dogrulama;

/// <summary>
/// Telefonla dogrulamanin tek seferlik kodu ve telefon numarasi gosterimi.
/// Bu cekirdek yalniz <b>uretim + format yardimcisi</b>: telefona yollanacak
/// degeri ve ekranda goruntulenen masklanmis numarayi uretir.
/// </summary>
public static partial class GeciciKod
{
    /// <summary>Kod hane sayisi.</summary>
    public const int Hane = 6;

    /// <summary>Kodun gecerlilik suresi (saniye) — 5 dakika.</summary>
    public const int GecerlilikSaniye = 300;

    /// <summary>Ardisik yanlis dogrulama hakki.</summary>
    public const int AzamiDeneme = 5;

    /// <summary>
    /// Rastgele 6 haneli kod uretir (rakamlar, baslangictaki sifirlar korunur —
    /// <c>42</c>, <c>"000042"</c> olarak gorunur). <see cref="RandomNumberGenerator.GetInt32(int, int)"/>
    /// [min, max) araliginda modulo bias olmadan uretir.
    /// </summary>
    public static string Uret()
    {
        // The upper bound is exclusive, so every value from 0 to 999999 can come out and all
        // six-digit codes are equally likely.
        int sayi = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1000000);
        // The D format pads with leading zeros up to Hane digits, so 42 becomes "000042".
        return sayi.ToString("D" + System.Convert.ToString(Hane));
    }

    /// <summary>
    /// Telefon numarasini ekranda goruntulenecek masklanmis bicimde uretir:
    /// sadelestirilmis numaranin son 4 hanesi gorunur, gerisi yildizla degistirilir.
    /// </summary>
    /// <param name="telefon">Gosterilecek telefon numarasi.</param>
    public static string TelefonGizle(string telefon)
    {
        // YedekKodlar.Sadelestir's rules for stripping characters decide which characters are
        // counted and masked.
        string saf = YedekKodlar.Sadelestir(telefon);
        if (saf.Length < 4) return "***"; // Cok kisa, maskleme anlamsiz
        // A 10-digit number gives six asterisks followed by the last four digits.
        return new string('*', saf.Length - 4) + saf[^4..];
    }
}
