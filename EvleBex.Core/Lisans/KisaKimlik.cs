using System.Globalization;
using System.Text;

namespace EvleBex.Core.Lisans;

/// <summary>
/// Bağlama bilgisinin sabit ve düzeltmeye açık kısa biçimi.
///
/// Uzun onalı metnin birebir okunması (örneğin e-posta şablonundan el ile
/// yazılması) sık sık hataya bağlanıyordu. Bu kod yalnızca rakam ve büyük
/// harften oluşur; 32 harfli alfabede O yerine 0, I ve L yerine 1
/// kullanıldığı için okuma-yazmadaki kötü karakterlerden arındırılmıştır.
///
/// Kod kaynaktan türetilir, saklanmaz: aynı bilgi her zaman aynı kodu üretir.
/// </summary>
/// <remarks>
/// 15 onaltılık karakter 60 bit eder; 12 haneli, 5 bitlik grupların toplamı
/// olan 60 bite tam karşılık gelir.
/// </remarks>
public static class KisaKimlik
{
    /// <summary>
    /// Crockford-style base-32 alphabet: 32 symbols, so each character carries exactly 5 bits; I,
    /// L, O and U are left out.
    /// </summary>
    const string Abece = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public const int Uzunluk = 12;

    /// <summary>
    /// Parmak izinin ilk 15 onaltılı karakterinden kararlı bir kod üretir;
    /// aynı parmak izi her zaman aynı kısa kodu verir.
    /// </summary>
    public static string Uret(string parmakIzi)
    {
        var metin = (parmakIzi ?? string.Empty).Trim();
        // A fingerprint shorter than 16 characters gives an empty code rather than a short or
        // padded one.
        if (metin.Length < 16)
            return string.Empty;

        // Fifteen hex digits are at most 60 bits, so the value always fits in a ulong; a non-hex
        // character gives an empty code.
        if (!ulong.TryParse(metin[..15], System.Globalization.NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out var sayi))
            return string.Empty;

        var karakterler = new char[Uzunluk];
        // Fills from the right, 5 bits at a time; 12 steps use up all 60 bits, so the most
        // significant bits land in the first character.
        for (var i = Uzunluk - 1; i >= 0; i--)
        {
            karakterler[i] = Abece[(int)(sayi & 0b11111)];
            sayi >>= 5;
        }

        // Capacity is 12 characters plus 3 dashes.
        var sonuc = new StringBuilder(Uzunluk + Uzunluk / 4);
        for (var i = 0; i < Uzunluk; i++)
        {
            // A dash before positions 4 and 8 gives XXXX-XXXX-XXXX, the same layout Bicimle
            // produces.
            if (i > 0 && i % 4 == 0)
                sonuc.Append('-');
            sonuc.Append(karakterler[i]);
        }
        return sonuc.ToString();
    }

    /// <summary>
    /// Kullanıcının girdiği kodu temizler: boşluk, tire ve noktalama silinir,
    /// büyük harfe evrilir, karışan karakterler okunaklı olanlara çevrilir.
    /// </summary>
    public static string Duzelt(string? girilen)
    {
        if (string.IsNullOrWhiteSpace(girilen))
            return string.Empty;

        var sonuc = new StringBuilder(Uzunluk);
        foreach (var c in girilen.ToUpperInvariant())
        {
            // Maps look-alike letters onto alphabet characters, so a hand-typed O, I, L or U still
            // matches the generated code.
            var temiz = c switch
            {
                'O' => '0',
                'I' or 'L' => '1',
                'U' => 'V',
                _ => c,
            };
            // Anything outside the alphabet, dashes and spaces included, is dropped rather than
            // rejected.
            if (Abece.Contains(temiz))
                sonuc.Append(temiz);
        }

        // Eksik veya fazla karakter sessizce doğru kodmuş gibi kabul edilmez.
        if (sonuc.Length != Uzunluk)
            return string.Empty;

        return sonuc.ToString();
    }

    /// <summary>Gösterim biçimi: 4'lü gruplar arası tire.</summary>
    public static string Bicimle(string? kod)
    {
        var temiz = Duzelt(kod);
        // Runs Duzelt first, so any input that cleans to 12 characters is displayed in the
        // canonical grouping.
        return temiz.Length != Uzunluk ? string.Empty : $"{temiz[..4]}-{temiz[4..8]}-{temiz[8..]}";
    }
}
