using System;
using System.Collections.Generic;
using System.Linq;

namespace EvleBex.Core;

/// <summary>
/// İstemcinin arayüz dili. Türkçe kaynak metin zaten her arayüz dosyasında
/// gömülü durumdadır; bu yüzden bir metin İngilizceye çevrilemiyorsa olduğu
/// gibi Türkçe gösterilir — bilgi asla kaybolmaz.
///
/// Ayar yalnızca "otomatik / tr / en" diyebilir; tarayıcının dil tercihi
/// <see cref="Tarayicidan"/> ile bu kodlardan birine indirgenir.
/// </summary>
public static class Dil
{
    /// <summary>Etkin dil Türkçe değilse true.</summary>
    public static bool Cevrili => Kod != "tr";

    /// <summary>Etkin kod: "tr" ya da "en".</summary>
    public static string Kod { get; private set; } = "tr";

    /// <summary>Değer: otomatik / tr / en. Türkçe işletim sisteminde
    /// otomatik Türkçedir.</summary>
    public static void Ayarla(string kod)
    {
        // Anything other than tr or en, including null and "otomatik", falls back to the system
        // culture.
        Kod = (kod ?? "otomatik").Trim().ToLowerInvariant() switch
        {
            "en" => "en",
            "tr" => "tr",
            _ => Otomatik(),
        };
    }

    private static string Otomatik()
    {
        try
        {
            return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                .Equals("tr", StringComparison.OrdinalIgnoreCase) ? "tr" : "en";
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            // Turkish is the safe default because Turkish text is always present.
            return "tr";
        }
    }

    public static string Al(string turkce) => Cevir(Kod, turkce);

    /// <summary>
    /// Formats with the current culture, while the Cevir overload below always uses invariant
    /// culture.
    /// </summary>
    public static string Al(string turkce, params object[] deger) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Al(turkce), deger);

    /// <summary>İstenen dilde: çeviri yoksa Türkçe döner.</summary>
    public static string Cevir(string kod, string turkce) =>
        Ingilizce(kod) && EvleBex.Core.Ingilizce.Sozluk.TryGetValue(turkce, out string? ceviri) ? ceviri : turkce;

    public static string Cevir(string kod, string turkce, params object[] deger) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, Cevir(kod, turkce), deger);

    private static bool Ingilizce(string kod) => (kod ?? "tr").Trim().Equals("en", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tarayıcının gönderdiği <c>Accept-Language</c> başlığından dil kodu
    /// çıkar: en yüksek q değerli ilk tanınan dil alınır. Hiçbiri
    /// tanınmıyorsa <paramref name="yedek"/>e bakılır.
    /// </summary>
    public static string Tarayicidan(string? baslik, string? yedek)
    {
        foreach (string dil in Sirala(baslik))
        {
            if (dil is "tr" or "en")
            {
                return dil;
            }
        }
        // Only reached when no tr or en tag is found; an unrecognised fallback also goes to the
        // system culture.
        return (yedek ?? "").Trim().ToLowerInvariant() switch
        {
            "en" => "en",
            "tr" => "tr",
            _ => Otomatik(),
        };
    }

    private static IEnumerable<string> Sirala(string? baslik)
    {
        if (string.IsNullOrWhiteSpace(baslik))
        {
            return [];
        }
        // Caps parsing work on oversized headers; a tag cut at 512 characters may be lost.
        if (baslik.Length > 512)
        {
            baslik = baslik[..512];
        }
        var parcalar = new List<(string Kod, double Q, int Sira)>();
        int sira = 0;
        foreach (string parca in baslik.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            string[] dilVeQ = parca.Split(';').Select(p => p.Trim()).ToArray();
            string dil = dilVeQ[0];
            // A part starting with ';' has an empty tag and is skipped.
            if (dil.Length == 0)
            {
                continue;
            }
            double q = 1.0;
            foreach (string oz in dilVeQ.Skip(1))
            {
                // The last parseable q= wins; an unparseable q keeps the default 1.0.
                if (oz.StartsWith("q=", StringComparison.OrdinalIgnoreCase) && double.TryParse(oz[2..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
                {
                    q = v;
                }
            }
            // Only the primary subtag counts: "tr-TR" and "en-GB" both reduce to their two-letter
            // code; tags like "*" or "x" fail the 2–3 length check and are dropped.
            string birinci = dil.Split('-')[0].ToLowerInvariant();
            if (birinci.Length is >= 2 and <= 3)
            {
                parcalar.Add((birinci, q, sira++));
            }
        }
        // Stable order: equal q values keep header order, so "en;q=0.8, tr;q=0.8" yields en first.
        // A q of 0 is still listed, not excluded, and the first tr or en is taken regardless.
        return parcalar.OrderByDescending(g => g.Q).ThenBy(g => g.Sira).Select(g => g.Kod);
    }
}
