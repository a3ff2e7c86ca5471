using System.Text.Json.Serialization;

namespace EvleBex.Core.Guncelleme;

/// <summary>
/// Güncelleme bilgisi: yayınlanan JSON dosyasının içeriği. "adres" kurulum dosyasının
/// https adresi, "ozet" kurulum dosyasının SHA-256 özeti (64 hex karakter).
/// </summary>
public sealed class GuncellemeBilgisi
{
    [JsonPropertyName("surum")]
    public string Surum { get; set; } = "";

    [JsonPropertyName("adres")]
    public string Adres { get; set; } = "";

    [JsonPropertyName("ozet")]
    public string Ozet { get; set; } = "";

    /// <summary>Kurulum dosyasının bayt cinsinden boyutu.</summary>
    [JsonPropertyName("boyut")]
    public long Boyut { get; set; }

    [JsonPropertyName("notlar")]
    public string? Notlar { get; set; }

    /// <summary>Kurulabilmesi için gereken en eski çalışan sürüm; boş ya da bozuksa engel yok.</summary>
    [JsonPropertyName("asgari_surum")]
    public string? AsgariSurum { get; set; }

    [JsonPropertyName("zaman")]
    public DateTimeOffset? Zaman { get; set; }

    /// <summary>
    /// Only the length of the digest is checked, not that it is hex; the address must be https in
    /// any case.
    /// </summary>
    public bool Gecerli => Surum.Length > 0 && Adres.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                           && Ozet.Length == 64;

    /// <summary>Yayındaki sürüm çalışan sürümden yeni mi?</summary>
    public bool DahaYeni(string calisanSurum)
        => Version.TryParse(Surum, out var yayin) && Version.TryParse(calisanSurum, out var calisan) && yayin > calisan;

    /// <summary>Çalışan sürüm asgari sürümü karşılıyor mu? Sürümler okunamazsa engel yok.</summary>
    public bool AtlanabilirMi(string calisanSurum)
    {
        // Missing or unreadable versions allow installation, so a bad "asgari_surum" never blocks
        // it.
        if (string.IsNullOrWhiteSpace(AsgariSurum)
            || !Version.TryParse(AsgariSurum, out var asgari)
            || !Version.TryParse(calisanSurum, out var calisan)) return true;
        return calisan >= asgari;
    }
}

/// <summary>Güncelleme ilerlemesi: aşama, yüzde, inen ve toplam bayt.</summary>
public sealed record GuncellemeIlerleme(string Asama, int Yuzde, long Inen, long Toplam)
{
    public string Metin => Asama switch
    {
        "indiriliyor" when Toplam > 0 => $"İndiriliyor… %{Yuzde}  ({Inen / (1024 * 1024)} / {Toplam / (1024 * 1024)} MB)",
        "indiriliyor" => "İndiriliyor…",
        "dogrulaniyor" => "İndirilen dosya doğrulanıyor…",
        "kuruluyor" => "Kurulum başlatılıyor…",
        _ => Asama
    };
}
