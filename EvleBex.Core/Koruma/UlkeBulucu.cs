/*
 * Turns an IPv4 address string into a two-letter country code and a display text by looking it up
 * in a range table read from an embedded binary resource. `Kod(string)` parses the address, turns
 * it into a 32-bit number and passes it to a binary search over the table, which is loaded once
 * through `Yuklu`. `Metin` adds the country name from `Ad` when one is known. Non-IPv4, loopback
 * and unmatched addresses, or a table that failed to load, all give an empty code.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;

namespace EvleBex.Core.Koruma;

/// <summary>
/// IPv4 için ülke çözümleyici. Tablo aralık başına göre sıralıdır (Baslangic); arama ikilik
/// arama + bitiş kontrolüdür. Veri gömülü kaynak dosyasından bir kez yüklenir; eksik ya da
/// bozuk dosyada tablo boş kalır ve arama boş döner.
/// </summary>
public static class UlkeBulucu
{
    /// <summary>"Kod - Ülke" yazısı (ör. "RU - Rusya"); bilinmiyorsa "-".</summary>
    public static string Metin(string adres)
    {
        var kod = Kod(adres);
        // An empty code covers several cases: an unparseable address, an IPv6 address, loopback,
        // an address in no range, or an empty table.
        if (kod.Length == 0) return "-";
        var ad = Ad(kod);
        // Codes missing from `Ad`'s list show as the bare code, e.g. "XX" rather than "XX - ...".
        return ad.Length > 0 ? $"{kod} - {ad}" : kod;
    }

    /// <summary>
    /// Compared with the first UInt32 of the resource; any other value leaves the table empty.
    /// </summary>
    private const uint Imza = 0x554C4B45;
    private const string Kaynak = "EvleBex.Core.Koruma.veri.ulkeler.bin";

    /// <summary>Yüklü tablodaki aralık sayısı.</summary>
    public static int BlokSayisi => Yuklu.Value.Baslangic.Length;

    /// <summary>IPv4 adresin ülke koduna çevirir; bilinmiyorsa boş metin.</summary>
    public static string Kod(string adres)
        => IPAddress.TryParse(adres, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            && !IPAddress.IsLoopback(ip) ? Kod(Sayi(ip)) : "";

    private static string Kod(uint deger)
    {
        var t = Yuklu.Value;
        if (t.Baslangic.Length == 0) return "";

        // `en` ends as the last index whose start is at or below `deger`, so `Baslangic` must be
        // in ascending order. Example: starts [10,20,30], ends [15,25,35], value 22 gives en=1,
        // and 22 ≤ 25 matches; value 17 gives en=0, but 17 > 15 returns "".
        int sol = 0, sag = t.Baslangic.Length - 1, en = -1;
        while (sol <= sag)
        {
            var orta = sol + (sag - sol) / 2;
            if (t.Baslangic[orta] <= deger) { en = orta; sol = orta + 1; }
            else sag = orta - 1;
        }
        if (en < 0 || deger > t.Bitis[en]) return "";
        return string.Create(2, t.Ulke[en], static (hedef, k) =>
        {
            hedef[0] = (char)(k >> 8);
            hedef[1] = (char)(k & 0xFF);
        });
    }

    private static uint Sayi(IPAddress adres)
    {
        var b = adres.GetAddressBytes();
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }

    /// <summary>
    /// Three parallel arrays: index i in each describes the same range.
    /// </summary>
    private sealed record Tablo(uint[] Baslangic, uint[] Bitis, ushort[] Ulke)
    {
        public static readonly Tablo Bos = new([], [], []);
    }

    public static string Ad(string kod) => kod switch
    {
        "TR" => "Türkiye",
        "DE" => "Almanya",
        "US" => "ABD",
        "GB" => "Birleşik Krallık",
        "NL" => "Hollanda",
        "FR" => "Fransa",
        "RU" => "Rusya",
        "CN" => "Çin",
        "IN" => "Hindistan",
        "BR" => "Brezilya",
        "VN" => "Vietnam",
        "ID" => "Endonezya",
        "IR" => "İran",
        "UA" => "Ukrayna",
        "PL" => "Polonya",
        "RO" => "Romanya",
        "BG" => "Bulgaristan",
        "IT" => "İtalya",
        "ES" => "İspanya",
        "KR" => "Güney Kore",
        "JP" => "Japonya",
        "TW" => "Tayvan",
        "HK" => "Hong Kong",
        "SG" => "Singapur",
        "TH" => "Tayland",
        "PK" => "Pakistan",
        "BD" => "Bangladeş",
        "PH" => "Filipinler",
        "MY" => "Malezya",
        "EG" => "Mısır",
        "MA" => "Fas",
        "DZ" => "Cezayir",
        "TN" => "Tunus",
        "NG" => "Nijerya",
        "ZA" => "Güney Afrika",
        "KE" => "Kenya",
        "SA" => "Suudi Arabistan",
        "AE" => "BAE",
        "IQ" => "Irak",
        "IL" => "İsrail",
        "AZ" => "Azerbaycan",
        "GE" => "Gürcistan",
        "KZ" => "Kazakistan",
        "AM" => "Ermenistan",
        "GR" => "Yunanistan",
        "CY" => "Kıbrıs",
        "BE" => "Belçika",
        "AT" => "Avusturya",
        "CH" => "İsviçre",
        "SE" => "İsveç",
        "NO" => "Norveç",
        "DK" => "Danimarka",
        "FI" => "Finlandiya",
        "CZ" => "Çekya",
        "HU" => "Macaristan",
        "SK" => "Slovakya",
        "RS" => "Sırbistan",
        "HR" => "Hırvatistan",
        "PT" => "Portekiz",
        "IE" => "İrlanda",
        "CA" => "Kanada",
        "MX" => "Meksika",
        "AR" => "Arjantin",
        "CL" => "Şili",
        "CO" => "Kolombiya",
        "PE" => "Peru",
        "VE" => "Venezuela",
        "AU" => "Avustralya",
        "NZ" => "Yeni Zelanda",
        "MD" => "Moldova",
        "BY" => "Belarus",
        "LT" => "Litvanya",
        "LV" => "Letonya",
        "EE" => "Estonya",
        "AL" => "Arnavutluk",
        "MK" => "Kuzey Makedonya",
        "BA" => "Bosna Hersek",
        "SI" => "Slovenya",
        "LU" => "Lüksemburg",
        "SC" => "Seyşeller",
        "PA" => "Panama",
        "BZ" => "Belize",
        _ => "",
    };

    private static Tablo Yukle()
    {
        try
        {
            using var akis = typeof(UlkeBulucu).Assembly.GetManifestResourceStream(Kaynak);
            if (akis is null) return Tablo.Bos;
            using var okuyucu = new BinaryReader(akis);
            // `BinaryReader` reads multi-byte values little-endian.
            if (okuyucu.ReadUInt32() != Imza) return Tablo.Bos;

            var adet = okuyucu.ReadInt32();
            // Caps the allocation when the count field is corrupt or negative.
            if (adet <= 0 || adet > 5_000_000) return Tablo.Bos;   // bozuk dosya için tavan

            var baslangic = new uint[adet];
            var bitis = new uint[adet];
            var ulke = new ushort[adet];
            for (var i = 0; i < adet; i++)
            {
                baslangic[i] = okuyucu.ReadUInt32();
                bitis[i] = okuyucu.ReadUInt32();
                // The country code is stored as two single bytes; the first becomes the high byte.
                ulke[i] = (ushort)(okuyucu.ReadByte() << 8 | okuyucu.ReadByte());
            }
            return new Tablo(baslangic, bitis, ulke);
        }
        catch (Exception ex) when (ex is IOException or BadImageFormatException)
        {
            return Tablo.Bos;
        }
    }

    /// <summary>
    /// `Lazy`'s default thread-safe mode runs `Yukle` at most once, even when lookups start
    /// concurrently.
    /// </summary>
    private static readonly Lazy<Tablo> Yuklu = new(Yukle);
}
