using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvleBex.Core.Lisans;

/// <summary>
/// Sunucudan gelen cevabın tamamı (imzasıyla birlikte) saklanır.
/// Böylece çevrimdışıyken de aynı cevap *doğrulanarak* okunur; önbelleği
/// kurcalayan biri imzayı geçersiz kılar.
/// </summary>
public sealed class LisansOnbellek
{
    static readonly JsonSerializerOptions Secenek = new()
    {
        WriteIndented = true,
    };

    private readonly string _yol;

    public LisansOnbellek(string yol)
    {
        _yol = yol;
    }

    public string Yol => _yol;

    public void Yaz(string veriBase64, string imzaBase64, DateTimeOffset simdi)
    {
        // Son görülme zamanı hiçbir zaman geriye alınmaz.
        var sonGorulme = Oku()?.SonGorulme is { } gordu && gordu > simdi ? gordu : simdi;
        var kayit = new Kayit
        {
            Veri = veriBase64,
            Imza = imzaBase64,
            Yazildi = simdi,
            SonGorulme = sonGorulme,
        };

        try
        {
            var klasor = Path.GetDirectoryName(_yol);
            if (!string.IsNullOrEmpty(klasor))
                Directory.CreateDirectory(klasor);

            // Writes to a temporary file and then moves it over the target, so a crash mid-write
            // never leaves a half-written cache.
            var gecici = _yol + ".yeni";
            File.WriteAllText(gecici, JsonSerializer.Serialize(kayit, Secenek));
            File.Move(gecici, _yol, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Önbellek yazılamasa bile doğrulanan lisans kullanılabilir; sessizce atlanır.
        }
    }

    /// <summary>Çalıştığı anı kaydeder.</summary>
    public void ZamaniIsaretle(DateTimeOffset simdi)
    {
        var kayit = Oku();
        if (kayit?.Veri is null || kayit.Imza is null)
            return;
        // Skips the rewrite when the stored time is already this late or later, avoiding needless
        // disk writes.
        if (kayit.SonGorulme is { } gordu && gordu >= simdi)
            return;
        Yaz(kayit.Veri, kayit.Imza, simdi);
    }

    public Kayit? Oku()
    {
        try
        {
            if (!File.Exists(_yol))
                return null;
            // An unreadable or corrupt file is treated as no cache.
            return JsonSerializer.Deserialize<Kayit>(File.ReadAllText(_yol), Secenek);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Sil()
    {
        try
        {
            File.Delete(_yol);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Silme başarısız olursa sessizce geçilir.
        }
    }

    /// <summary>
    /// Son görülme zamanından daha gerideki bir an. Saat geri alınarak
    /// cevrimdisi calisma suresi uzatılamasın diye.
    /// </summary>
    public static bool SaatGeriAlinmis(Kayit kayit, DateTimeOffset simdi)
    {
        // Yazildi is used only for records written without SonGorulme; with neither present, the
        // check passes.
        DateTimeOffset? referans = kayit.SonGorulme ?? kayit.Yazildi;
        if (referans is null)
            return false;
        // 6 saate kadar geri kayma tolere edilir.
        return simdi < referans.Value - TimeSpan.FromHours(6);
    }

    public sealed class Kayit
    {
        [JsonPropertyName("veri")] public string? Veri { get; set; }
        [JsonPropertyName("imza")] public string? Imza { get; set; }
        [JsonPropertyName("yazildi")] public DateTimeOffset? Yazildi { get; set; }
        [JsonPropertyName("son_gorulme")] public DateTimeOffset? SonGorulme { get; set; }
    }
}
