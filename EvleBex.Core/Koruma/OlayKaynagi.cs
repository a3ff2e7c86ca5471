/*
 * Polls the Windows Security event log for failed-logon events and turns each new one into a
 * BasarisizGiris. Each read queries from a stored start time and skips record IDs at or below the
 * last one seen, so overlapping windows return each record only once. Only events with a
 * non-loopback IP address and a remote logon type are kept. Read errors are logged and give an
 * empty or partial list. If the event log types cannot load, reading stays off for the life of the
 * instance.
 */
using System.Diagnostics.Eventing.Reader;
using System.Net;
using System.Xml;

namespace EvleBex.Core.Koruma;

/// <summary>
/// Güvenlik günlüğündeki başarısız girişleri (Olay 4625) okur; her kayıt
/// yalnızca bir kez verilir. Adresi olmayan ya da uzak oturum türünde
/// olmayan girişler sayılmaz.
/// </summary>
public class OlayKaynagi
{
    private const int BasarisizGirisOlayi = 4625;

    /// <summary>
    /// Yalnızca uzak oturum türlerindeki (3 ağ, 8 düz metin ağ, 10 uzak
    /// etkileşimli) olaylar saldırı sayılır.
    /// </summary>
    public static bool UzakMi(int tur) => UzakTurler.Contains(tur);

    private readonly Action<string> _gunluk;
    private long _sonKayit;
    private DateTimeOffset _sonZaman;

    /// <summary>
    /// _sonKayit starts at 0, so the first read accepts every matching record in the window.
    /// </summary>
    public OlayKaynagi(Action<string> gunluk, DateTimeOffset? baslangic = null)
    {
        _gunluk = gunluk;
        // Başlangıç verilmezse son 5 dakikadan itibaren okunur.
        _sonZaman = baslangic ?? DateTimeOffset.Now.AddMinutes(-5);
    }

    /// <summary>
    /// Mono'da System.Diagnostics.Eventing.Reader yoktur: <see cref="Oku"/> ilk cagrida
    /// TypeLoadException firlatir; bu bir kez yazilir, sonra bos liste doner.
    /// </summary>
    public virtual IReadOnlyList<BasarisizGiris> Yenileri()
    {
        // Once the event log types have failed to load, later calls return an empty list without
        // trying again or logging.
        if (_okunamaz) return [];
        try { return Oku(); }
        catch (TypeLoadException)
        {
            _okunamaz = true;
            _gunluk("Guvenlik olay gunlugu bu sistemde okunamiyor; basarisiz girisler sayilmiyor.");
            return [];
        }
    }

    private bool _okunamaz;

    private IReadOnlyList<BasarisizGiris> Oku()
    {
        var sonuc = new List<BasarisizGiris>();
        try
        {
            // Selects event 4625 entries created at or after _sonZaman and reads them oldest
            // first, so _sonKayit rises with each record.
            var sorgu = new EventLogQuery("Security", PathType.LogName, XPath(_sonZaman))
            {
                ReverseDirection = false
            };
            using var okuyucu = new EventLogReader(sorgu);
            while (okuyucu.ReadEvent() is { } olay)
            {
                using (olay)
                {
                    // A record whose ID is at or below the last one handled was already returned
                    // by an earlier call. Records without an ID are never skipped.
                    if (olay.RecordId is { } kimlik && kimlik <= _sonKayit)
                        continue;
                    if (olay.RecordId is { } k)
                        _sonKayit = k;
                    if (Coz(olay) is { } giris)
                        sonuc.Add(giris);
                }
            }
            // Only a completed read moves the window, to one second before now. This overlap
            // catches events written during the read, and the record ID check removes the
            // duplicates. After an error, the next call queries from the same start time.
            _sonZaman = DateTimeOffset.Now.AddSeconds(-1);
        }
        catch (EventLogNotFoundException)
        {
            _gunluk("Guvenlik olay gunlugu bulunamadi; saldiri korumasi calisamiyor.");
        }
        catch (UnauthorizedAccessException)
        {
            _gunluk("Guvenlik olay gunlugu okunamadi (yetki yok); saldiri korumasi calisamiyor.");
        }
        catch (Exception e)
        {
            // Any other failure is logged with its type name, and records collected before the
            // failure are still returned.
            _gunluk("Olay gunlugu okunamadi: " + e.GetType().Name + ": " + e.Message);
        }
        return sonuc;
    }

    /// <summary>
    /// The start time is written as a UTC round-trip timestamp in invariant culture, so the
    /// comparison does not depend on the local time zone or culture.
    /// </summary>
    private static string XPath(DateTimeOffset baslangic) =>
        $"*[System[(EventID={BasarisizGirisOlayi}) and " +
        $"TimeCreated[@SystemTime>='{baslangic.UtcDateTime.ToString("o", System.Globalization.CultureInfo.InvariantCulture)}']]]";

    private BasarisizGiris? Coz(EventRecord olay)
    {
        try
        {
            var xml = new XmlDocument();
            xml.LoadXml(olay.ToXml());
            var adres = Alan(xml, "IpAddress");
            // Events are dropped when the address field is missing, blank, '-', loopback or not a
            // parseable IP address.
            if (string.IsNullOrWhiteSpace(adres) || adres == "-" || !Adresli(adres))
                return null;
            // A missing or non-numeric LogonType leaves tur at 0, which is not a remote type, so
            // the event is dropped.
            int.TryParse(Alan(xml, "LogonType"), out var tur);
            if (!UzakMi(tur))
                return null;
            // When the event has no creation time, the current local time is used instead.
            return new BasarisizGiris(
                adres,
                Alan(xml, "TargetUserName"),
                olay.TimeCreated ?? DateTime.Now,
                tur,
                SebepCoz(Alan(xml, "Status"), Alan(xml, "SubStatus")),
                Alan(xml, "WorkstationName"));
        }
        catch (XmlException)
        {
            // Malformed event XML drops only that one event.
            return null;
        }
    }

    /// <summary>
    /// 4625'in Status/SubStatus alanlarından (0xC000xxxx) okunabilir bir neden
    /// üretir; önce SubStatus, tanınmazsa Status denenir.
    /// </summary>
    public static string SebepCoz(string durum, string altDurum)
    {
        // For example, SubStatus 0xC000006A with Status 0xC000006D gives the SubStatus name. A
        // SubStatus of 0x0, or one not in the table, falls back to Status. If the Status code is
        // also not listed, it is shown as 0x plus eight lowercase hex digits, or as bilinmiyor
        // when it is 0.
        var kod = Kod(altDurum);
        if (kod == 0 || Ad(kod) == null) kod = Kod(durum);
        return Ad(kod) ?? (kod == 0 ? "bilinmiyor" : $"0x{kod:x8}");
    }

    private static uint Kod(string metin)
    {
        // Null, blank or non-hex text gives 0, which SebepCoz treats as no code. An optional 0x
        // prefix is removed before parsing.
        var s = (metin ?? "").Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        return uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var k) ? k : 0;
    }

    private static string? Ad(uint kod) => kod switch
    {
        0xC0000064 => "kullanıcı adı yok",
        0xC000006A => "parola yanlış",
        0xC000006D => "kimlik bilgisi geçersiz",
        0xC000006E => "hesap kısıtlaması",
        0xC000006F => "izin verilen saat dışında",
        0xC0000070 => "bu makineden girişe izin yok",
        0xC0000071 => "parolanın süresi dolmuş",
        0xC0000072 => "hesap devre dışı",
        0xC00000DC => "sunucu durumu uygun değil",
        0xC0000133 => "saat farkı çok büyük",
        0xC000015B => "bu oturum türüne izin yok",
        0xC000018C => "güven ilişkisi hatası",
        0xC0000192 => "netlogon çalışmıyor",
        0xC0000193 => "hesabın süresi dolmuş",
        0xC0000224 => "parola değiştirilmeli",
        0xC0000225 => "Windows hatası",
        0xC0000234 => "hesap kilitli",
        _ => null
    };

    private static bool Adresli(string adres) =>
        IPAddress.TryParse(adres, out var ip) && !IPAddress.IsLoopback(ip);

    private static string? Alan(XmlDocument belge, string ad)
    {
        // Returns the text of the first Data element whose Name attribute equals ad exactly, or
        // null when there is no such element.
        foreach (XmlNode dugum in belge.GetElementsByTagName("Data"))
            if (dugum.Attributes?["Name"]?.Value == ad)
                return dugum.InnerText;
        return null;
    }

    /// <summary>
    /// Logon types counted as remote. UzakMi reads this array, so editing it changes which failed
    /// logons are counted.
    /// </summary>
    private static readonly int[] UzakTurler = [3, 8, 10];
}
