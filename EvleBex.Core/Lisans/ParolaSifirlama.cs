/*
 * Requests and verifies password-reset codes with the license server through JSON POSTs. Both
 * calls send the license key and this installation's device fingerprint to an address built from
 * the license URL: KodIsteAsync asks for a code to be sent, and DogrulaAsync submits the code the
 * user received. Verification succeeds only when the reply's payload carries a valid Ed25519
 * signature under the configured public key and names this key and device. Network, timeout and
 * JSON failures come back as a (false, message) pair instead of an exception. SmsBilgisi is a
 * separate JSON-bound settings shape.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvleBex.Core.Ayar;

namespace EvleBex.Core.Lisans;

/// <summary>
/// Lisans sunucusundaki <c>parola.php</c> uc noktasi uzerinden parola sifirlama: kayitli adrese kod
/// istenir, gelen kod sunucuya dogrulatilir. Sunucunun onay zarfi Ed25519 imzasiyla dogrulanir.
/// </summary>
public sealed class ParolaSifirlama : IDisposable
{
    private readonly Ayarlar _ayar;
    private readonly HttpClient _http;
    private readonly bool _httpBenim;
    private readonly byte[] _acikAnahtar;
    private readonly string _cihaz;

    public ParolaSifirlama(Ayarlar ayar, HttpClient? http = null)
    {
        _ayar = ayar;
        // Only a client created here is disposed in Dispose; an injected client stays the caller's.
        _httpBenim = http == null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The public key is decoded once here and reused for every signature check in
        // DogrulaAsync.
        _acikAnahtar = Ed25519.AnahtarCoz(ayar.AcikAnahtar);
        // The fingerprint is built from the same file path that LisansYonetici.Cihaz uses, and it
        // is computed once for the object's lifetime.
        _cihaz = CihazParmakIzi.Uret(Path.Combine(ayar.VeriKlasoru, "cihaz.kimlik"));
    }

    /// <summary>Lisans adresinin klasorundeki <c>parola.php</c>.</summary>
    private string Adres
    {
        get
        {
            var adres = _ayar.LisansAdres;
            // Only the last path segment is replaced, so "a/b/lisans.php" becomes
            // "a/b/parola.php". If there is no slash, or the only slash is the first character,
            // the license address is used unchanged.
            var bolu = adres.LastIndexOf('/');
            if (bolu <= 0)
            {
                return adres;
            }
            return adres[..(bolu + 1)] + "parola.php";
        }
    }

    /// <summary>Kayitli adrese sifirlama kodu gonderilmesini ister.</summary>
    public async Task<(bool Tamam, string Mesaj)> KodIsteAsync(CancellationToken iptal = default)
    {
        // Without a license key, no request is sent at all.
        if (!_ayar.Kurulu)
        {
            return (false, "Lisans anahtari girilmemis; kod gonderilemez.");
        }
        try
        {
            using var yanit = await _http.PostAsJsonAsync(Adres,
                new { anahtar = _ayar.LisansAnahtar, cihaz = _cihaz, islem = "iste" }, iptal).ConfigureAwait(false);
            var cevap = Coz(await yanit.Content.ReadAsStringAsync(iptal).ConfigureAwait(false));
            // Success needs both a 2xx status and gonderildi set to true. On success, the message
            // is the server's description of the destination.
            if (yanit.IsSuccessStatusCode && cevap?.Gonderildi == true)
            {
                return (true, cevap.Hedef ?? "kayitli adres");
            }
            // The server's own error text is preferred. If the body had no usable "hata" field,
            // the HTTP status code is reported instead.
            return (false, cevap?.Hata ?? $"Sunucu {(int)yanit.StatusCode} dondu.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or OperationCanceledException)
        {
            return (false, "Lisans sunucusuna ulasilamadi: " + ex.Message);
        }
    }

    /// <summary>Kodu sunucuya dogrulatir; imzali onay bu lisansa ve cihaza aitse basarilidir.</summary>
    public async Task<(bool Tamam, string Mesaj)> DogrulaAsync(string kod, CancellationToken iptal = default)
    {
        try
        {
            using var yanit = await _http.PostAsJsonAsync(Adres,
                new { anahtar = _ayar.LisansAnahtar, cihaz = _cihaz, islem = "dogrula", kod }, iptal).ConfigureAwait(false);
            var govde = await yanit.Content.ReadAsStringAsync(iptal).ConfigureAwait(false);
            // On a non-success status, only the error field is read. An unparseable body gives the
            // generic message.
            if (!yanit.IsSuccessStatusCode)
            {
                return (false, Coz(govde)?.Hata ?? "Kod dogrulanamadi.");
            }
            // A malformed envelope throws JsonException here, and the outer catch turns it into
            // the unreachable-server message.
            var zarf = JsonSerializer.Deserialize<Zarf>(govde);
            if (zarf?.Veri is null || zarf.Imza is null)
            {
                return (false, "Sunucu cevabi beklenen bicimde degil.");
            }
            byte[] veri, imza;
            try
            {
                veri = Convert.FromBase64String(zarf.Veri);
                imza = Convert.FromBase64String(zarf.Imza);
            }
            catch (FormatException)
            {
                return (false, "Sunucu cevabi cozulemedi.");
            }
            // The signature is checked over the decoded payload bytes, not over the base64 text.
            if (!Ed25519.Dogrula(imza, veri, _acikAnahtar))
            {
                return (false, "Onayin imzasi dogrulanamadi.");
            }
            var onay = JsonSerializer.Deserialize<Onay>(veri);
            // The approval flag must be true. The key is matched case-insensitively and the device
            // fingerprint exactly, so a validly signed approval for another license or machine is
            // still rejected.
            return onay?.Gecerli == true &&
                string.Equals(onay.Anahtar, _ayar.LisansAnahtar, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(onay.Cihaz, _cihaz, StringComparison.Ordinal)
                ? (true, "Onaylandi.")
                : (false, "Onay bu sunucuya ait degil.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or OperationCanceledException)
        {
            return (false, "Lisans sunucusuna ulasilamadi: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns null for bodies that are not JSON, such as error pages, so callers fall back to
    /// their default messages.
    /// </summary>
    private static Cevap? Coz(string govde)
    {
        try
        {
            return JsonSerializer.Deserialize<Cevap>(govde);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_httpBenim) _http.Dispose();
    }

    private sealed class Cevap
    {
        [JsonPropertyName("gonderildi")]
        public bool Gonderildi { get; set; }

        [JsonPropertyName("hedef")]
        public string? Hedef { get; set; }

        [JsonPropertyName("hata")]
        public string? Hata { get; set; }
    }

    private sealed class Zarf
    {
        [JsonPropertyName("veri")]
        public string? Veri { get; set; }

        [JsonPropertyName("imza")]
        public string? Imza { get; set; }
    }

    private sealed class Onay
    {
        [JsonPropertyName("onay")]
        public bool Gecerli { get; set; }

        [JsonPropertyName("anahtar")]
        public string? Anahtar { get; set; }

        [JsonPropertyName("cihaz")]
        public string? Cihaz { get; set; }
    }
}

public sealed class SmsBilgisi
{
    [JsonPropertyName("saglayici")]
    public string Saglayici { get; set; } = "";

    [JsonPropertyName("kullanici")]
    public string? Kullanici { get; set; }

    [JsonPropertyName("parola")]
    public string? Parola { get; set; }

    [JsonPropertyName("baslik")]
    public string? Baslik { get; set; }

    /// <summary>
    /// True only for one specific provider name together with non-blank user, password and header.
    /// JsonIgnore keeps this computed value out of the serialized settings.
    /// </summary>
    [JsonIgnore]
    public bool Kullanilabilir =>
        Saglayici.Equals("netgsm", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(Kullanici) &&
        !string.IsNullOrWhiteSpace(Parola) &&
        !string.IsNullOrWhiteSpace(Baslik);
}
