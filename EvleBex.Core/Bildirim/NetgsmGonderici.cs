/*
 * Sends a login code by SMS through the provider's HTTP GET interface, reading the account details
 * through the supplied delegate on every support check and every send, so changed settings take
 * effect without rebuilding the sender. GonderAsync turns the user's phone into a ten-digit local
 * number with NumaraDuzelt, builds an escaped query string, and reads the first space-separated
 * token of the reply as the status. The status "00" gives a success carrying the masked number,
 * and any other status is turned into text by HataMesaji. Network and cancellation errors become
 * failed results rather than exceptions.
 */
using System.Text;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Dogrulama;
using EvleBex.Core.Lisans;

namespace EvleBex.Core.Bildirim;

/// <summary>
/// Giris kodunu SMS ile, yapilandirilmis NetGSM hesabi uzerinden gonderir.
/// </summary>
public sealed partial class NetgsmGonderici : IKodGonderici
{
    private const string Adres = "https://api.netgsm.com.tr/sms/send/get/";

    /// <summary>
    /// May return null; both null and an unusable account make Destekler false for SMS.
    /// </summary>
    private readonly Func<SmsBilgisi?> _bilgiAl;
    private readonly Ayarlar _ayar;
    private readonly HttpClient _http;

    public NetgsmGonderici(Func<SmsBilgisi?> bilgiAl, Ayarlar ayar, HttpClient? http = null)
    {
        _bilgiAl = bilgiAl;
        _ayar = ayar;
        // Without an injected client, a private one with a 30-second timeout is created.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public bool Destekler(Yontem yontem) =>
        yontem == Yontem.Sms && _bilgiAl() is { Kullanilabilir: true };

    /// <summary>
    /// NetGSM'in GET arayuzuyle gonderir; "00 ..." cevabi gonderildi demektir, diger kodlar
    /// <see cref="HataMesaji"/> ile anlatilir.
    /// </summary>
    public async Task<GonderimSonuc> GonderAsync(Kullanici kullanici, string kod,
        CancellationToken iptal = default)
    {
        var bilgi = _bilgiAl();
        if (bilgi is null || !bilgi.Kullanilabilir)
            return GonderimSonuc.Olmadi("SMS hesabi yapilandirilmamis (ayarlar.json > sms).");
        // Example: "+90 (532) 123 45 67" keeps only the digits "905321234567", which has 12 digits
        // and starts with "90", so it becomes "5321234567".
        var numara = NumaraDuzelt(kullanici.Telefon);
        if (numara is null)
            return GonderimSonuc.Olmadi("Kullanicinin gecerli bir cep telefonu numarasi yok.");

        var mesaj = $"{_ayar.Yayinci} giris kodunuz: {kod} (5 dakika gecerli)";
        // Only the number is not escaped, because NumaraDuzelt returns nothing but ten ASCII
        // digits.
        var adres = Adres +
            "?usercode=" + Uri.EscapeDataString(bilgi.Kullanici!) +
            "&password=" + Uri.EscapeDataString(bilgi.Parola!) +
            "&gsmno=" + numara +
            "&message=" + Uri.EscapeDataString(mesaj) +
            "&msgheader=" + Uri.EscapeDataString(bilgi.Baslik!);
        try
        {
            using var cevap = await _http.GetAsync(adres, iptal).ConfigureAwait(false);
            var metin = (await cevap.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
            // A reply of "00 123456" gives "00" and a success; an empty reply gives "", which
            // falls to the default message of HataMesaji.
            var durum = metin.Split(' ')[0];
            return durum == "00"
                ? GonderimSonuc.Oldu(GeciciKod.TelefonGizle(numara))
                : GonderimSonuc.Olmadi(HataMesaji(durum));
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // A client timeout surfaces as a TaskCanceledException, which is an
            // OperationCanceledException, so it is reported here as well.
            return GonderimSonuc.Olmadi($"SMS gonderilemedi: {ex.Message}");
        }
    }

    /// <summary>"5xx xxx xx xx" / "5xxxxxxxxx" → 10 haneli yerel numara (5......).</summary>
    public static string? NumaraDuzelt(string? telefon)
    {
        var hane = new StringBuilder();
        foreach (var ch in telefon ?? "")
            if (char.IsAsciiDigit(ch)) hane.Append(ch);
        var s = hane.ToString();
        // 12 haneli "90..." ve 11 haneli "0..." numaralarda onek atilir.
        if (s.StartsWith("90", StringComparison.Ordinal) && s.Length == 12) s = s[2..];
        else if (s.StartsWith('0') && s.Length == 11) s = s[1..];
        // Anything else, such as a nine-digit number or a number not starting with 5, gives null.
        return s.Length == 10 && s.StartsWith('5') ? s : null;
    }

    /// <summary>
    /// Unknown statuses fall through to a message that keeps the raw status text.
    /// </summary>
    public static string HataMesaji(string kod) => kod switch
    {
        "20" => "Mesaj metni uzun ya da karakter sorunu var.",
        "30" => "Kullanici adi, parola ya da API erisim izni hatali.",
        "40" => "Mesaj basligi (gonderici adi) onayli degil.",
        "50" => "Aboneligi IYS kontrollu hesaplar bu mesaji gonderemiyor.",
        "51" => "IYS marka bilgisi eksik.",
        "70" => "Eksik ya da hatali parametre.",
        "80" => "Gonderim sinirina takildi.",
        "85" => "Ayni numaraya cok fazla istek gonderildi.",
        "100" => "Sistem hatasi.",
        "101" => "Bakiye yetersiz.",
        _ => $"NetGSM yaniti anlasilamadi: {kod}",
    };
}
