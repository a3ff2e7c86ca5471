/*
 * Posts a LisansIstek as JSON to the configured address and expects back an envelope with base64
 * data and a base64 signature. The signature is checked over the raw data bytes with the public
 * key before those bytes are parsed into a LisansCevap. A valid answer is stored in LisansOnbellek
 * exactly as received, and a negative one deletes the stored copy. Network failures, an unreadable
 * envelope or unparsable data fall back to the stored answer, which goes through the same
 * signature check plus clock and expiry checks. Every path returns a LisansSonuc.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvleBex.Core.Lisans;

/// <summary>
/// Lisans servisini çağırır.
///
/// Cevabın imzası açık anahtarla doğrulanır; imzasız veya kurcalanmış
/// cevap kabul edilmez.
/// </summary>
public sealed class LisansIstemci : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _adres;
    private readonly byte[] _acikAnahtar;
    private readonly LisansOnbellek _onbellek;
    /// <summary>
    /// True only when Kur created the HttpClient; Dispose releases the client only in that case, so
    /// a client passed in by the caller stays with its owner.
    /// </summary>
    private readonly bool _httpBenim;

    public LisansIstemci(
        HttpClient http,
        string adres,
        string acikAnahtarBase64,
        LisansOnbellek onbellek,
        bool httpSahipligi = false)
    {
        _http = http;
        _adres = adres;
        // The key is decoded once here, so live and cached verifications use the same bytes.
        _acikAnahtar = Ed25519.AnahtarCoz(acikAnahtarBase64);
        _onbellek = onbellek;
        _httpBenim = httpSahipligi;
    }

    public static LisansIstemci Kur(Ayar.Ayarlar ayar)
    {
        // If a request runs past 20 seconds, HttpClient throws TaskCanceledException, which
        // DogrulaAsync catches and turns into a fallback to the stored answer.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"EvleBex/{Ayar.Ayarlar.Surum}");
        return new LisansIstemci(http, ayar.LisansAdres, ayar.AcikAnahtar,
                                 new LisansOnbellek(ayar.Yol("lisans.imzali")),
                                 httpSahipligi: true);
    }

    /// <summary>
    /// Sunucuya sorar. Ulaşılamıyorsa veya cevap okunamıyorsa önbellek devreye
    /// girer; önbellek de yoksa sonuç "ulaşılamadı" olur ve arayan taraf
    /// programı açmaz.
    /// </summary>
    public async Task<LisansSonuc> DogrulaAsync(LisansIstek istek, CancellationToken iptal = default)
    {
        // The time is taken once, so the cache write, the clock-rollback check and the expiry
        // check all compare against the same moment.
        var simdi = DateTimeOffset.Now;
        try
        {
            // The HTTP status is not checked here; an error response is rejected only because its
            // body lacks veri or imza.
            using var yanit = await _http.PostAsJsonAsync(_adres, istek, iptal).ConfigureAwait(false);

            ImzaliCevap? zarf;
            try
            {
                zarf = await yanit.Content.ReadFromJsonAsync<ImzaliCevap>(iptal).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                zarf = null;
            }

            if (zarf?.Veri is null || zarf.Imza is null)
            {
                return Onbellekten($"Sunucu beklenmedik bir cevap dondu (HTTP {(int)yanit.StatusCode}).", simdi);
            }

            byte[] ham, imza;
            try
            {
                ham = Convert.FromBase64String(zarf.Veri);
                imza = Convert.FromBase64String(zarf.Imza);
            }
            catch (FormatException)
            {
                return Onbellekten("Sunucu cevabi cozulemedi.", simdi);
            }

            // A bad live signature returns Yok at once without trying the stored answer, so a
            // tampered reply cannot unlock offline mode.
            if (!Ed25519.Dogrula(imza, ham, _acikAnahtar))
            {
                return new LisansSonuc(null, LisansKaynak.Yok,
                    "Lisans cevabinin imzasi dogrulanamadi.");
            }

            var cevap = Coz(ham);
            if (cevap is null)
            {
                return Onbellekten("Lisans cevabi ayristirilamadi.", simdi);
            }

            if (cevap.Gecerli)
            {
                // The original base64 strings are stored, not a re-serialized answer, so the
                // stored signature still matches the exact signed bytes.
                _onbellek.Yaz(zarf.Veri, zarf.Imza, simdi);
            }
            else
            {
                // Olumsuz cevapta eski geçerli kayıt silinir; sonraki
                // çevrimdışı denemede kullanılmasın.
                _onbellek.Sil();
            }
            return new LisansSonuc(cevap, LisansKaynak.Sunucu,
                cevap.Gecerli ? null : cevap.KullaniciMesaji());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // A cancelled caller token also ends up here, so even a cancelled call returns
            // whatever the stored answer allows.
            return Onbellekten($"Lisans sunucusuna ulasilamadi: {ex.Message}", simdi);
        }
    }

    /// <summary>Önbellekteki imzalı cevabı okur ve doğrular.</summary>
    public LisansSonuc Onbellekten() => Onbellekten("Onbellekten okundu.", DateTimeOffset.Now);

    /// <summary>
    /// Checks run in order: the record exists, base64 decodes, the signature matches, the clock was
    /// not rolled back, the answer is valid, and it has not expired. Each failure returns Kaynak
    /// Yok with its own note, and only full success marks the run time.
    /// </summary>
    private LisansSonuc Onbellekten(string sebep, DateTimeOffset simdi)
    {
        var kayit = _onbellek.Oku();
        if (kayit?.Veri is null || kayit.Imza is null)
            return new LisansSonuc(null, LisansKaynak.Yok, sebep);

        byte[] ham, imza;
        try
        {
            ham = Convert.FromBase64String(kayit.Veri);
            imza = Convert.FromBase64String(kayit.Imza);
        }
        catch (FormatException)
        {
            return new LisansSonuc(null, LisansKaynak.Yok, "Kayitli lisans cevabi bozuk.");
        }

        if (!Ed25519.Dogrula(imza, ham, _acikAnahtar))
        {
            return new LisansSonuc(null, LisansKaynak.Yok, "Kayitli lisans cevabi kurcalanmis.");
        }

        if (LisansOnbellek.SaatGeriAlinmis(kayit, simdi))
        {
            return new LisansSonuc(null, LisansKaynak.Yok,
                "Sistem saati geri alinmis; cevrimdisi calisma hakki verilemiyor.");
        }

        var cevap = Coz(ham);
        if (cevap is null || !cevap.Gecerli)
        {
            // The parsed answer is still returned for display, but Kaynak Yok keeps Calisabilir
            // false.
            return new LisansSonuc(cevap, LisansKaynak.Yok, "Kayitli lisans gecerli degil.");
        }

        if (cevap.SuresiGecti(simdi))
        {
            return new LisansSonuc(cevap, LisansKaynak.Yok,
                "Lisans sunucusuna uzun suredir ulasilamiyor; cevrimdisi calisma suresi doldu.");
        }

        // Moves the last-seen time forward so later rollback checks measure from this run.
        _onbellek.ZamaniIsaretle(simdi);
        return new LisansSonuc(cevap, LisansKaynak.Onbellek, sebep);
    }

    public void Dispose()
    {
        if (_httpBenim)
            _http.Dispose();
    }

    static LisansCevap? Coz(byte[] ham)
    {
        try
        {
            return JsonSerializer.Deserialize<LisansCevap>(ham);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    sealed class ImzaliCevap
    {
        [JsonPropertyName("veri")] public string? Veri { get; set; }
        [JsonPropertyName("imza")] public string? Imza { get; set; }
    }
}

/// <summary>Doğrulama sonucu.</summary>
public sealed record LisansSonuc(
    LisansCevap? Cevap,
    LisansKaynak Kaynak,
    string? Not)
{
    /// <summary>
    /// Program çalışabilir mi.
    /// </summary>
    public bool Calisabilir => Cevap is { Gecerli: true } && Kaynak != LisansKaynak.Yok;

    /// <summary>
    /// The null-forgiving operator relies on Calisabilir having already required a non-null Cevap.
    /// </summary>
    public bool OlayGonderilebilir => Calisabilir && Cevap!.OlayGonder;
}

public enum LisansKaynak
{
    Yok,
    Sunucu,
    Onbellek,
}
