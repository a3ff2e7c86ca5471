using System.Security.Cryptography;

namespace EvleBex.Core.Dogrulama;

/// <summary>
/// TOTP (RFC 6238) — Google Authenticator/Authy ile uyumlu, RFC 4226
/// dinamik budama uzerinden zaman-tabanli HMAC-SHA1 6 haneli kod.
/// </summary>
/// <remarks>
/// <para>
/// Dinamik budama (RFC 4226 §5):
/// <code>
/// int ofset = hmac[son] &amp; 0x0F
/// int budama = ((hmac[ofset] &amp; 0x7F) &lt;&lt; 24)
///           | ((hmac[ofset+1] &amp; 0xFF) &lt;&lt; 16)
///           | ((hmac[ofset+2] &amp; 0xFF) &lt;&lt; 8)
///           | (hmac[ofset+3] &amp; 0xFF);
/// int kod = (budama % 1000000)
/// </code>
/// </para>
/// <para>
/// Algoritma SHA-1, 6 hane, 30 saniyelik aralik, +/-1 adim pencere.
/// </para>
/// </remarks>
public static class Totp
{
    /// <summary>Kod yenilenme araligi (saniye) — TOTP standardi 30 sn.</summary>
    public const int Aralik = 30;

    /// <summary>Dogrulama toleransi (+/- adim) — istemci saat kaymasina izin verir.</summary>
    public const int Pencere = 1;

    /// <summary>Uretilen kodun hane sayisi.</summary>
    public const int Hane = 6;

    /// <summary>RFC 4648 Base32 abecesi.</summary>
    private const string Abece = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>Rastgele 20 baytlik bir TOTP gizli anahtari uretir (Base32).</summary>
    public static string GizliUret() => Base32Kodla(System.Security.Cryptography.RandomNumberGenerator.GetBytes(20));

    /// <summary>Belirli bir zaman adimi icin 6 haneli kodu hesaplar.</summary>
    public static string Kod(string gizliBase32, long? adim = null)
    {
        // The step is whole seconds divided by 30, so every time from 0 to 29 s falls in step 0
        // and 30 s starts step 1.
        long gercekAdim = adim ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds() / Aralik;
        byte[] ham = Base32Coz(gizliBase32);

        // 8 baytlik big-endian zaman sayaci
        byte[] sayac = BitConverter.GetBytes(gercekAdim);
        // RFC 4226 takes the counter as big-endian, so on little-endian machines the bytes must be
        // reversed or codes will not match other apps.
        if (BitConverter.IsLittleEndian) Array.Reverse(sayac);

        using var hmac = new HMACSHA1(ham);
        byte[] hesap = hmac.ComputeHash(sayac);

        // Dinamik budama
        int ofset = hesap[^1] & 0x0F;
        // Masking the top byte with 0x7F keeps the 31-bit value non-negative, so the modulo never
        // gives a negative code.
        int budanmis = ((hesap[ofset] & 0x7F) << 24)
                     | ((hesap[ofset + 1] & 0xFF) << 16)
                     | ((hesap[ofset + 2] & 0xFF) << 8)
                     | (hesap[ofset + 3] & 0xFF);
        int kod = budanmis % 1_000_000;
        return kod.ToString("D" + Hane);
    }

    /// <summary>
    /// Kodu dogrular — onceki, simdiki ve sonraki zaman adimlarini dener
    /// (<b>+/-30</b> saniyelik saat kaymasina tolerans).
    /// </summary>
    public static bool Dogrula(string gizliBase32, string girilen, DateTimeOffset? an = null)
    {
        if (string.IsNullOrWhiteSpace(girilen)) return false;
        // Yalniz rakamlar alinir; tam 6 hane olmali.
        string sade = new string(Array.FindAll(girilen.ToCharArray(), char.IsDigit));
        if (sade.Length != Hane) return false;
        long simdi = (an ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() / Aralik;
        // With Pencere = 1 this tries three steps, previous, current and next. Nothing here
        // records which step was used, so a code stays valid for up to about 90 seconds.
        for (long kayma = -Pencere; kayma <= Pencere; kayma++)
        {
            string beklenen = Kod(gizliBase32, simdi + kayma);
            // Every character is compared even after a mismatch, so the time taken does not show
            // how many leading digits were right.
            if (SabitZamanEsit(beklenen, sade)) return true;
        }
        return false;
    }

    /// <summary>
    /// Authenticator uygulamasinda acilacak standart kurulum adresi
    /// (<c>otpauth://</c>) — herhangi bir QR ureticisiyle taranip
    /// Authenticator'a aktarilir.
    /// </summary>
    public static string Adres(string yayinci, string hesap, string gizliBase32)
=> "otpauth://totp/" + Uri.EscapeDataString(yayinci) + ":" + Uri.EscapeDataString(hesap)
   + "?secret=" + gizliBase32 + "&issuer=" + Uri.EscapeDataString(yayinci)
   + "&algorithm=SHA1&digits=" + Hane + "&period=" + Aralik;

    /// <summary>Gizli anahtari okunakli 4'lu gruplar halinde gosterir.</summary>
    public static string GizliGoster(string gizliBase32)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < gizliBase32.Length; i += 4)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(gizliBase32, i, Math.Min(4, gizliBase32.Length - i));
        }
        return sb.ToString();
    }

    /// <summary>RFC 4648 Base32 — pad'siz, ham baytlar icin.</summary>
    public static string Base32Kodla(byte[] ham)
    {
        var bit = new System.Text.StringBuilder(ham.Length * 8);
        foreach (var b in ham) bit.Append(Convert.ToString(b, 2).PadLeft(8, '0'));
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < bit.Length; i += 5)
        {
            // The last group is padded with zeros on the right. 20 bytes are exactly 160 bits, or
            // 32 characters with no padding, while 1 byte is 8 bits and gives 2 characters.
            string dilim = bit.ToString(i, Math.Min(5, bit.Length - i)).PadRight(5, '0');
            sb.Append(Abece[Convert.ToInt32(dilim, 2)]);
        }
        return sb.ToString();
    }

    /// <summary>RFC 4648 Base32 — metni ham baytlara geri cevirir.</summary>
    public static byte[] Base32Coz(string metin)
    {
        var bit = new System.Text.StringBuilder();
        string t = metin.ToUpperInvariant();
        foreach (char ch in t)
        {
            int d = Abece.IndexOf(ch);
            // Characters outside the alphabet, such as spaces, dashes or '=', are skipped, so the
            // grouped form from GizliGoster decodes the same as the plain one.
            if (d >= 0) bit.Append(Convert.ToString(d, 2).PadLeft(5, '0'));
        }
        // Any leftover bits fewer than 8 are dropped, which undoes the zero padding added when
        // encoding.
        int uzunluk = bit.Length / 8;
        var ham = new byte[uzunluk];
        for (int i = 0; i < uzunluk; i++) ham[i] = Convert.ToByte(bit.ToString(i * 8, 8), 2);
        return ham;
    }

    private static bool SabitZamanEsit(string a, string b)
    {
        if (a.Length != b.Length) return false;
        int fark = 0;
        for (int i = 0; i < a.Length; i++) fark |= a[i] ^ b[i];
        return fark == 0;
    }
}
