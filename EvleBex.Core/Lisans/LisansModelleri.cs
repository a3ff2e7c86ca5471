/*
 * Defines the JSON shapes of the license exchange. LisansIstek is posted by LisansIstemci.
 * LisansCevap is parsed from the signed data bytes. DurumOzeti, Olay and Kullanim nest inside the
 * request as an optional status report. Wire names are fixed by JsonPropertyName attributes, so
 * renaming a C# property does not change the JSON. Properties marked WhenWritingNull are left out
 * of the request when null, while other nullable properties are written as null.
 */
using System.Text.Json.Serialization;

namespace EvleBex.Core.Lisans;

/// <summary>
/// Lisans sunucusu cevabı.
/// </summary>
public sealed class LisansCevap
{
    /// <summary>
    /// Defaults to an empty string, so an answer without kod falls through KullaniciMesaji to Mesaj
    /// or the generic text.
    /// </summary>
    [JsonPropertyName("kod")] public string Kod { get; set; } = "";
    /// <summary>
    /// Decides whether LisansIstemci caches or deletes the answer, and whether Calisabilir can be
    /// true.
    /// </summary>
    [JsonPropertyName("gecerli")] public bool Gecerli { get; set; }
    [JsonPropertyName("mesaj")] public string? Mesaj { get; set; }
    [JsonPropertyName("urun")] public string? Urun { get; set; }
    [JsonPropertyName("musteri")] public string? Musteri { get; set; }
    [JsonPropertyName("tur")] public string? Tur { get; set; }
    [JsonPropertyName("baslangic")] public string? Baslangic { get; set; }
    [JsonPropertyName("bitis")] public string? Bitis { get; set; }
    [JsonPropertyName("kalan_gun")] public int? KalanGun { get; set; }
    /// <summary>
    /// Non-nullable, so a missing azami_cihaz or azami_kullanici field reads as 0.
    /// </summary>
    [JsonPropertyName("azami_cihaz")] public int AzamiCihaz { get; set; }
    [JsonPropertyName("azami_kullanici")] public int AzamiKullanici { get; set; }
    [JsonPropertyName("eposta")] public EpostaBilgisi? Eposta { get; set; }
    [JsonPropertyName("sms")] public SmsBilgisi? Sms { get; set; }
    /// <summary>
    /// Takes effect only through OlayGonderilebilir, which also requires Calisabilir.
    /// </summary>
    [JsonPropertyName("olay_gonder")] public bool OlayGonder { get; set; }
    /// <summary>
    /// Offline deadline checked by SuresiGecti when the answer comes from the cache.
    /// </summary>
    [JsonPropertyName("gecerlilik")] public DateTimeOffset? Gecerlilik { get; set; }
    [JsonPropertyName("zaman")] public DateTimeOffset? Zaman { get; set; }

    /// <summary>
    /// A missing Gecerlilik counts as expired. With Gecerlilik 10:00 and simdi 10:01 the result is
    /// true. With both at 10:00, t &lt; simdi is false, so the answer still holds.
    /// </summary>
    public bool SuresiGecti(DateTimeOffset simdi) => Gecerlilik is not { } t || t < simdi;

    /// <summary>Kullanıcıya gösterilecek Türkçe durum satırı.</summary>
    public string KullaniciMesaji() => Kod switch
    {
        "tamam" => "Lisans gecerli.",
        "bulunamadi" => "Lisans anahtari taninmadi.",
        "iptal" => "Lisans iptal edilmis. Ornek Yazilim ile gorusun.",
        "askida" => "Lisans askiya alinmis. Ornek Yazilim ile gorusun.",
        "suresi_doldu" => "Lisans suresi doldu. Yenilemek icin Ornek Yazilim ile gorusun.",
        "cihaz_siniri" => "Bu anahtar baska bir bilgisayara tanimli. " +
                       "Lisans e-postasindaki kurulum numarasi ile bu ekrandaki 'Kurulum no' ayni mi, denetleyin.",
        "cihaz_kapali" => "Bu makine icin lisans yetkisi kaldirilmis.",
        "eksik_alan" => "Lisans istegi eksik gonderildi.",
        _ => Mesaj ?? "Lisans dogrulanamadi.",
    };
}

/// <summary>İstemci → lisans sunucusu durum isteği.</summary>
public sealed class LisansIstek
{
    [JsonPropertyName("anahtar")] public string Anahtar { get; set; } = "";
    [JsonPropertyName("cihaz")] public string Cihaz { get; set; } = "";

    /// <summary>Ürün kodu.</summary>
    [JsonPropertyName("urun")] public string Urun { get; set; } = EvleBex.Core.Urun.Kod;

    /// <summary>
    /// Without WhenWritingNull this is sent as an explicit null when unset.
    /// </summary>
    [JsonPropertyName("surum")] public string? Surum { get; set; }

    /// <summary>
    /// Son çalışma özeti; boşsa istekte gönderilmez.
    /// </summary>
    [JsonPropertyName("durum")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DurumOzeti? Durum { get; set; }
}

public sealed class DurumOzeti
{
    [JsonPropertyName("surum")] public string? Surum { get; set; }
    [JsonPropertyName("isletim")] public string? Isletim { get; set; }
    [JsonPropertyName("servis_durumu")] public string? ServisDurumu { get; set; }
    /// <summary>
    /// These counters are always written and send 0 when never set.
    /// </summary>
    [JsonPropertyName("kullanici_sayisi")] public int KullaniciSayisi { get; set; }
    [JsonPropertyName("kurulu_2fa")] public int Kurulu2fa { get; set; }
    [JsonPropertyName("basarili_24s")] public int Basarili24s { get; set; }
    [JsonPropertyName("basarisiz_24s")] public int Basarisiz24s { get; set; }
    [JsonPropertyName("son_giris")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SonGiris { get; set; }
    [JsonPropertyName("uyari")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Uyari { get; set; }

    /// <summary>Giriş olayları.</summary>
    [JsonPropertyName("olaylar")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<Olay>? Olaylar { get; set; }

    /// <summary>Çalışma süresi özeti.</summary>
    [JsonPropertyName("kullanim")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Kullanim? KullanimOzeti { get; set; }
}

/// <summary>Tek bir giriş olayı.</summary>
public sealed class Olay
{
    [JsonPropertyName("kullanici")] public string? Kullanici { get; set; }
    [JsonPropertyName("yontem")] public string? Yontem { get; set; }

    /// <summary>
    /// An event created without setting Sonuc is reported as successful.
    /// </summary>
    [JsonPropertyName("sonuc")] public string Sonuc { get; set; } = "basarili";

    [JsonPropertyName("ayrinti")] public string? Ayrinti { get; set; }
    [JsonPropertyName("zaman")] public string? Zaman { get; set; }
}

/// <summary>Çalışma süresi özeti.</summary>
public sealed class Kullanim
{
    /// <summary>Oturum sayısı.</summary>
    [JsonPropertyName("oturum")] public int Oturum { get; set; }
    [JsonPropertyName("kisi")] public int Kisi { get; set; }
    [JsonPropertyName("bagli_dk")] public int BagliDakika { get; set; }
    [JsonPropertyName("calisma_dk")] public int CalismaDakika { get; set; }
    [JsonPropertyName("bosta_dk")] public int BostaDakika { get; set; }
    [JsonPropertyName("kopuk_dk")] public int KopukDakika { get; set; }
    /// <summary>
    /// Always written, as an empty string if the day was never filled in.
    /// </summary>
    [JsonPropertyName("gun")] public string Gun { get; set; } = "";
}
