using System.Text.Json.Serialization;

namespace EvleBex.Core.Lisans;

/// <summary>Kod gondermek icin SMTP hesabi (ayarlar.json > eposta ya da lisans cevabi).</summary>
public sealed class EpostaBilgisi
{
    [JsonPropertyName("sunucu")]
    public string Sunucu { get; set; } = "";

    [JsonPropertyName("port")]
    public int Port { get; set; } = 587;

    [JsonPropertyName("ssl")]
    public bool Ssl { get; set; } = true;

    [JsonPropertyName("kullanici")]
    public string? Kullanici { get; set; }

    [JsonPropertyName("parola")]
    public string? Parola { get; set; }

    [JsonPropertyName("gonderen")]
    public string Gonderen { get; set; } = "";

    [JsonPropertyName("gonderen_ad")]
    public string? GonderenAd { get; set; }

    /// <summary>Sunucu, port ve gonderen adresi dolu olmali.</summary>
    [JsonIgnore]
    public bool Kullanilabilir =>
        !string.IsNullOrWhiteSpace(Sunucu) && Port > 0 && !string.IsNullOrWhiteSpace(Gonderen);
}
