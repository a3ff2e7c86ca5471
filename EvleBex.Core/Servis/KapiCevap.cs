using System.Text.Json.Serialization;

namespace EvleBex.Core.Servis;

/// <summary>Kapinin bu kullanici icin yapacagi: kod sor, kurulum yaptir, gecir ya da engelle.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum KapiEylem
{
    Sor,
    Kurulum,
    Gec,
    Engelle
}

/// <summary>
/// Kapi borusunun cevabi (bir JSON satiri). "durum" isteginde kapinin durumu, diger isteklerde
/// islemin sonucu. <see cref="Tamam"/> false ve <see cref="Mesaj"/> bos degilse servise
/// ulasilamamis ya da islem reddedilmistir.
/// </summary>
public sealed class KapiCevap
{
    [JsonPropertyName("tamam")] public bool Tamam { get; init; }
    [JsonPropertyName("mesaj")] public string? Mesaj { get; init; }

    [JsonPropertyName("eylem")] public KapiEylem Eylem { get; init; }
    [JsonPropertyName("yayinci")] public string Yayinci { get; init; } = "";
    [JsonPropertyName("goruntu_ad")] public string GoruntuAd { get; init; } = "";
    /// <summary>"uygulama", "sms" ya da "eposta"; kaydi olmayanda null.</summary>
    [JsonPropertyName("yontem")] public string? Yontem { get; init; }
    /// <summary>Lisans/deneme notu; kapinin alt satirinda gosterilir.</summary>
    [JsonPropertyName("uyari")] public string? Uyari { get; init; }
    [JsonPropertyName("bekleme_saniye")] public int BeklemeSaniye { get; init; }
    [JsonPropertyName("azami_deneme")] public int AzamiDeneme { get; init; }
    [JsonPropertyName("kalan_atlama")] public int KalanAtlama { get; init; }

    /// <summary>Kodun gonderildigi gizlenmis hedef.</summary>
    [JsonPropertyName("hedef")] public string? Hedef { get; init; }
    /// <summary>otpauth:// adresi (QR).</summary>
    [JsonPropertyName("adres")] public string? Adres { get; init; }
    /// <summary>Gizli anahtarin elle girilecek hali.</summary>
    [JsonPropertyName("gizli")] public string? Gizli { get; init; }
    [JsonPropertyName("yedek_kodlar")] public string[]? YedekKodlar { get; init; }

    [JsonIgnore] public bool Kurulum => Eylem == KapiEylem.Kurulum;
}

/// <summary>
/// Kapi borusuna giden istek (bir JSON satiri). Islemler: durum, kod_gonder, dogrula,
/// kurulum_basla, kurulum_hedef, kurulum_bitir, kurulum_ertele.
/// </summary>
public sealed class KapiIstek
{
    [JsonPropertyName("islem")] public string Islem { get; set; } = "";
    /// <summary>Kapinin calistigi oturum; servis bunu borudaki kullanicinin oturumlariyla karsilastirir.</summary>
    [JsonPropertyName("oturum")] public uint Oturum { get; set; }
    [JsonPropertyName("kod")] public string? Kod { get; set; }
    [JsonPropertyName("yontem")] public string? Yontem { get; set; }
    [JsonPropertyName("hedef")] public string? Hedef { get; set; }
}
