using System.Text.Json;
using System.Text.Json.Serialization;
using EvleBex.Core.Lisans;
using Microsoft.Win32;

namespace EvleBex.Core.Ayar;

/// <summary>
/// ayarlar.json — anahtarlar snake_case. Dosyada olmayan anahtar varsayilan degerinde kalir.
/// </summary>
public sealed class Ayarlar
{
    /// <summary>
    /// Written into every backup package as its version; it is static, so it never appears in
    /// ayarlar.json.
    /// </summary>
    public static string Surum => "1.0.0";

    /// <summary>Kurulumun kaydettigi veri klasoru (HKLM\SOFTWARE\Ornek Yazilim\EvleBex > Veri), yoksa ProgramData\Ornek\EvleBex.</summary>
    public static string VarsayilanYol
    {
        get
        {
            string? veri = null;
            // GetValue gives null when the key or value is missing, and a non-string value becomes
            // null through the as cast. Permission and read errors are swallowed so the fallback
            // below still applies.
            try { veri = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Ornek Yazilim\EvleBex", "Veri", null) as string; }
            catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException) { }
            // A blank registry value falls back too, not only a missing one.
            if (string.IsNullOrWhiteSpace(veri))
                veri = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ornek", "EvleBex");
            return Path.Combine(veri, "ayarlar.json");
        }
    }

    /// <summary>
    /// Path last read or written, which Yaz(null) reuses. As a private field it is never
    /// serialized.
    /// </summary>
    private string? _yol;

    [JsonPropertyName("veri_klasoru")] public string VeriKlasoru { get; set; } = "";
    [JsonPropertyName("sunucu_adi")] public string SunucuAdi { get; set; } = Environment.MachineName;
    [JsonPropertyName("yayinci")] public string Yayinci { get; set; } = "Ornek Yazilim";
    [JsonPropertyName("lisans_anahtar")] public string LisansAnahtar { get; set; } = "";
    [JsonPropertyName("lisans_adres")] public string LisansAdres { get; set; } = "https://lisans.example/lisans/";
    [JsonPropertyName("deneme_adres")] public string DenemeAdres { get; set; } = "https://lisans.example/deneme/";
    [JsonPropertyName("satin_alma_adresi")] public string SatinAlmaAdresi { get; set; } = "https://lisans.example/satin-al/";
    [JsonPropertyName("guncelleme_adresi")] public string GuncellemeAdresi { get; set; } = "https://guncelleme.example/guncelleme/surum.json";
    [JsonPropertyName("acik_anahtar")] public string AcikAnahtar { get; set; } = "0VRql9w406YDg0ZdrH0EheehixgSwpEsjKCYs2f3OPw=";
    [JsonPropertyName("lisanssiz_gecir")] public bool LisanssizGecir { get; set; } = true;
    [JsonPropertyName("deneme_bildir")] public bool DenemeBildir { get; set; } = true;
    [JsonPropertyName("ozet_gonder")] public bool OzetGonder { get; set; } = true;
    [JsonPropertyName("devredisi")] public bool Devredisi { get; set; }
    [JsonPropertyName("muaf_hesaplar")] public string[] MuafHesaplar { get; set; } = [];
    [JsonPropertyName("dil")] public string DilKodu { get; set; } = "otomatik";
    [JsonPropertyName("bildirim_dakika")] public int BildirimDakika { get; set; } = 60;
    [JsonPropertyName("bekleme_saniye")] public int BeklemeSaniye { get; set; } = 120;
    [JsonPropertyName("azami_deneme")] public int AzamiDeneme { get; set; } = 5;
    [JsonPropertyName("kapi_zorunlu")] public bool KapiZorunlu { get; set; }
    [JsonPropertyName("kurulum_atlama_hakki")] public int KurulumAtlamaHakki { get; set; } = 3;
    [JsonPropertyName("yonetim_parolasi")] public string? YonetimParolasi { get; set; }
    [JsonPropertyName("eposta")] public EpostaBilgisi? Eposta { get; set; }
    [JsonPropertyName("sms")] public SmsBilgisi? Sms { get; set; }
    [JsonPropertyName("web_logo")] public string? WebLogo { get; set; }

    [JsonPropertyName("guncelleme")] public string Guncelleme { get; set; } = "otomatik";
    [JsonPropertyName("guncelleme_saat")] public int GuncellemeSaat { get; set; } = 24;

    [JsonPropertyName("bosta_dakika")] public int BostaDakika { get; set; }
    [JsonPropertyName("kopuk_dakika")] public int KopukDakika { get; set; }
    [JsonPropertyName("oturum_uyari_dakika")] public int OturumUyariDakika { get; set; } = 5;
    [JsonPropertyName("etkinlik_kaydi")] public bool EtkinlikKaydi { get; set; }
    [JsonPropertyName("gunluk_hedef_dakika")] public int GunlukHedefDakika { get; set; } = 480;
    [JsonPropertyName("oturum_cpu_yuzde")] public int OturumCpuYuzde { get; set; }
    [JsonPropertyName("oturum_bellek_mb")] public int OturumBellekMb { get; set; }
    [JsonPropertyName("yeniden_baslat_saat")] public string YenidenBaslatSaat { get; set; } = "";
    [JsonPropertyName("yeniden_baslat_gunler")] public string[] YenidenBaslatGunler { get; set; } = [];
    [JsonPropertyName("yeniden_baslat_uyari_dakika")] public int YenidenBaslatUyariDakika { get; set; } = 15;
    [JsonPropertyName("oturum_varsa_baslat")] public bool OturumVarsaBaslat { get; set; } = true;
    [JsonPropertyName("oturum_kaydi")] public bool OturumKaydi { get; set; }
    [JsonPropertyName("oturum_kaydi_gun")] public int OturumKaydiGun { get; set; } = 365;

    [JsonPropertyName("saldiri_korumasi")] public bool SaldiriKorumasi { get; set; } = true;
    [JsonPropertyName("basarisiz_esik")] public int BasarisizEsik { get; set; } = 5;
    [JsonPropertyName("sayim_dakika")] public int SayimDakika { get; set; } = 10;
    [JsonPropertyName("engel_dakika")] public int EngelDakika { get; set; } = 60;
    [JsonPropertyName("yerel_agi_muaf_tut")] public bool YerelAgiMuafTut { get; set; } = true;
    [JsonPropertyName("muaf_adresler")] public string[] MuafAdresler { get; set; } = [];
    [JsonPropertyName("deneme_kaydi")] public bool DenemeKaydi { get; set; } = true;
    [JsonPropertyName("deneme_kaydi_gun")] public int DenemeKaydiGun { get; set; } = 30;
    [JsonPropertyName("azami_deneme_kaydi")] public int AzamiDenemeKaydi { get; set; } = 50000;
    [JsonPropertyName("azami_engel")] public int AzamiEngel { get; set; } = 1000;

    /// <summary>Lisans anahtari girilmisse kurulu sayilir; gecerliligine servis karar verir.</summary>
    [JsonIgnore] public bool Kurulu => !string.IsNullOrWhiteSpace(LisansAnahtar);

    /// <summary>
    /// Derived from Guncelleme and kept out of the file. Matching ignores surrounding spaces and
    /// case. Anything unrecognised, including an empty string, means Otomatik: " Bildir " gives
    /// Bildir, "off" gives Otomatik.
    /// </summary>
    [JsonIgnore]
    public GuncellemeKipi GuncellemeKipi => Guncelleme.Trim().ToLowerInvariant() switch
    {
        "bildir" => GuncellemeKipi.Bildir,
        "kapali" => GuncellemeKipi.Kapali,
        _ => GuncellemeKipi.Otomatik,
    };

    /// <summary>Veri klasorundeki bir dosyanin yolu.</summary>
    public string Yol(string dosyaAdi) => Path.Combine(VeriKlasoru, dosyaAdi);

    /// <summary>
    /// Same as the two-argument overload, but the error text is thrown away.
    /// </summary>
    public static Ayarlar Oku(string? yol) => Oku(yol, out _);

    /// <summary>Dosya yoksa ya da okunamazsa varsayilanlar doner, sebebi <paramref name="hata"/>'dadir.</summary>
    public static Ayarlar Oku(string? yol, out string? hata)
    {
        yol ??= VarsayilanYol;
        hata = null;
        Ayarlar? ayar = null;
        try
        {
            // Keys missing from the file keep their initializer defaults. A file holding only null
            // deserializes to null, which is handled below.
            ayar = JsonSerializer.Deserialize<Ayarlar>(File.ReadAllText(yol));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are turned into a message; anything else
            // propagates.
            hata = $"{yol}: {ex.Message}";
        }
        ayar ??= new Ayarlar();
        ayar._yol = yol;
        // An empty data folder becomes the settings file's folder, e.g. C:\Veri\ayarlar.json gives
        // C:\Veri. This value reaches the file only on the next Yaz.
        if (string.IsNullOrWhiteSpace(ayar.VeriKlasoru))
            ayar.VeriKlasoru = Path.GetDirectoryName(Path.GetFullPath(yol)) ?? "";
        return ayar;
    }

    /// <summary>Yol verilmezse okundugu dosyaya yazar.</summary>
    public void Yaz(string? yol)
    {
        // Explicit path first, then the one last read or written, then the default location.
        yol ??= _yol ?? VarsayilanYol;
        var klasor = Path.GetDirectoryName(Path.GetFullPath(yol));
        // GetDirectoryName can return null or empty, e.g. for a root path, so a folder is created
        // only when there is one.
        if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
        // The whole file is overwritten. JsonIgnore properties and the static Surum are not
        // written.
        File.WriteAllText(yol, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        _yol = yol;
    }
}

public enum GuncellemeKipi
{
    Otomatik,
    Bildir,
    Kapali
}
