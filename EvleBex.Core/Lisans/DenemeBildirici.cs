using System.Net.Http.Json;
using System.Text.Json.Serialization;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;

namespace EvleBex.Core.Lisans;

/// <summary>Deneme olayinin adi.</summary>
public static class DenemeOlay
{
    /// <summary>
    /// These strings are sent as "olay" and must match what the trial server expects.
    /// </summary>
    public const string Kurulum = "kurulum";
    public const string Durum = "durum";

    /// <summary>Bosluk ve buyuk harf atilir; bilinmeyen ad <see cref="Durum"/> sayilir.</summary>
    public static string Duzelt(string olay) =>
        (olay ?? "").Trim().ToLowerInvariant() == Kurulum ? Kurulum : Durum;
}

/// <summary>
/// Deneme olayini deneme adresine (<c>deneme_adres</c>) bildirir: kurulumun parmak izi, surum ve
/// depo verilmisse durum ozeti. Sunucu kabul ederse (2xx) true; ulasilamazsa hata firlar.
/// </summary>
public sealed class DenemeBildirici : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _httpBenim;

    public DenemeBildirici(HttpClient http, bool httpSahipligi = false)
    {
        _http = http;
        _httpBenim = httpSahipligi;
    }

    /// <summary>
    /// The client is owned, so Dispose closes it. The ayar argument is not read here.
    /// </summary>
    public static DenemeBildirici Kur(Ayarlar ayar)
    {
        // A timeout surfaces from BildirAsync as a TaskCanceledException, not as false.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"EvleBex/{Ayarlar.Surum}");
        return new DenemeBildirici(http, httpSahipligi: true);
    }

    public async Task<bool> BildirAsync(Ayarlar ayar, KullaniciDeposu? depo, DateTimeOffset an, string olay,
        CancellationToken iptal = default)
    {
        var istek = new DenemeIstek
        {
            Olay = DenemeOlay.Duzelt(olay),
            Cihaz = CihazParmakIzi.Uret(Path.Combine(ayar.VeriKlasoru, "cihaz.kimlik")),
            Surum = Ayarlar.Surum,
            Sunucu = ayar.SunucuAdi,
            Zaman = an.ToString("o"),
            Durum = depo is null ? null : LisansYonetici.Ozetle(depo.Say(an)),
        };
        // Only network failures throw. A reachable server with a non-2xx status gives false.
        using var yanit = await _http.PostAsJsonAsync(ayar.DenemeAdres, istek, iptal).ConfigureAwait(false);
        return yanit.IsSuccessStatusCode;
    }

    public void Dispose()
    {
        // An injected client belongs to the caller and stays open.
        if (_httpBenim) _http.Dispose();
    }

    private sealed class DenemeIstek
    {
        [JsonPropertyName("olay")] public string Olay { get; set; } = "";
        [JsonPropertyName("cihaz")] public string Cihaz { get; set; } = "";
        /// <summary>
        /// The product code is always sent and cannot be set by the caller.
        /// </summary>
        [JsonPropertyName("urun")] public string Urun { get; set; } = EvleBex.Core.Urun.Kod;
        [JsonPropertyName("surum")] public string? Surum { get; set; }
        [JsonPropertyName("sunucu")] public string? Sunucu { get; set; }
        [JsonPropertyName("zaman")] public string? Zaman { get; set; }
        /// <summary>
        /// With no store given, "durum" is left out of the JSON entirely rather than sent as null.
        /// </summary>
        [JsonPropertyName("durum")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DurumOzeti? Durum { get; set; }
    }
}
