using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvleBex.Core.Ayar;
using EvleBex.Core.Lisans;

namespace EvleBex.Core.Guncelleme;

/// <summary>
/// Guncelleme merkezindeki duyuruyu okur, yeni surum varsa kurulum dosyasini indirir,
/// duyurunun imzasini, dosyanin boyutunu ve ozetini dogrular; her sey tutarsa kurucuyu
/// sessiz kipte calistirir.
///
/// <para>Duyuru Ed25519 ile imzalidir. Dosyanin kendisi ayrica imzali degildir; imzali
/// duyurudaki SHA-256 ozeti indirilen dosyayi duyuruya baglar.</para>
///
/// <para>HttpClient bu nedenle enjekte edilebilir: testler gercek ag yerine sahte tasima
/// katmani verir.</para>
/// </summary>
public sealed class GuncellemeIstemci : IDisposable
{
    private readonly HttpClient _http;
    private readonly Ayarlar _ayar;
    /// <summary>
    /// Decoded once here, so every notice this instance checks is verified against the same public
    /// key.
    /// </summary>
    private readonly byte[] _acikAnahtar;
    private readonly Action<string> _gunluk;
    private readonly bool _httpBenim;

    public GuncellemeIstemci(Ayarlar ayar, Action<string>? gunluk = null, HttpClient? http = null)
    {
        _ayar = ayar;
        _gunluk = gunluk ?? (_ => { });
        // guncellemenin dogrulama anahtari, lisans anahtariyla ayni anahtar.
        _acikAnahtar = Ed25519.AnahtarCoz(ayar.AcikAnahtar);
        // Only a client created here is disposed in Dispose; an injected client stays owned by the
        // caller.
        _httpBenim = http == null;
        // The ten-minute timeout applies only to a client created here; an injected client keeps
        // its own timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("EvleBex/" + Ayarlar.Surum);
    }

    /// <summary>
    /// Tam akis. Yeni surum indirilip dogrulandiysa ve kurucu baslatildiysa <c>true</c> doner.
    /// Kapali ya da yalniz bildirim kipinde, veya herhangi bir adim tutmazsa <c>false</c>.
    /// </summary>
    public async Task<bool> DenetleAsync(CancellationToken iptal = default, IProgress<GuncellemeIlerleme>? ilerleme = null)
    {
        // A disabled mode returns before any network request is made.
        if (_ayar.GuncellemeKipi == GuncellemeKipi.Kapali)
        {
            return false;
        }

        GuncellemeBilgisi? duyuru = await DuyuruAlAsync(iptal).ConfigureAwait(false);
        if (duyuru == null)
        {
            return false; // gunluk zaten DuyuruAlAsync icinden yazildi
        }

        // Checked before the minimum-version rule, so a current install never logs a skipped
        // update.
        if (!duyuru.DahaYeni(Ayarlar.Surum))
        {
            return false; // calisan surum guncel; bu normal durum
        }

        if (!duyuru.AtlanabilirMi(Ayarlar.Surum))
        {
            // neden guncellenmedigi gunlukte gorulebilsin
            _gunluk.Invoke($"Guncelleme {duyuru.Surum} icin once {duyuru.AsgariSurum} surumu gerekiyor; atlandi.");
            return false;
        }

        _gunluk.Invoke($"Yeni surum var: {duyuru.Surum} (calisan: {Ayarlar.Surum}). {duyuru.Notlar}");
        // Notify-only mode still fetches and verifies the notice and logs the new version, but
        // stops before downloading.
        if (_ayar.GuncellemeKipi == GuncellemeKipi.Bildir)
        {
            _gunluk.Invoke("Guncelleme kipi 'bildir'; indirme yapilmadi.");
            return false;
        }

        string? kurulumDosyasi = await IndirAsync(duyuru, iptal, ilerleme).ConfigureAwait(false);
        if (kurulumDosyasi == null)
        {
            return false;
        }

        ilerleme?.Report(new GuncellemeIlerleme("kuruluyor", 100, 0, 0));
        // True means the installer process was started, not that the install finished.
        return Uygula(kurulumDosyasi, duyuru);
    }

    /// <summary>
    /// Duyuruyu alir ve imzasini denetler. Duyuru alinamaz, cozulemez ya da imzasi
    /// dogrulanamazsa <c>null</c> doner.
    /// </summary>
    public async Task<GuncellemeBilgisi?> DuyuruAlAsync(CancellationToken iptal = default)
    {
        try
        {
            using HttpResponseMessage yanit = await _http.GetAsync(_ayar.GuncellemeAdresi, iptal).ConfigureAwait(false);
            if (!yanit.IsSuccessStatusCode)
            {
                _gunluk.Invoke($"Guncelleme duyurusu alinamadi: HTTP {(int)yanit.StatusCode}");
                return null;
            }

            // The envelope carries the payload as base64 text so the signature covers exact bytes;
            // the inner JSON is parsed only after verification.
            Zarf? z = JsonSerializer.Deserialize<Zarf>(await yanit.Content.ReadAsStringAsync(iptal).ConfigureAwait(false));
            if (z?.Veri == null || z.Imza == null)
            {
                _gunluk.Invoke("Guncelleme duyurusu beklenen bicimde degil.");
                return null;
            }

            byte[] ham;
            byte[] imza;
            try
            {
                ham = Convert.FromBase64String(z.Veri);
                imza = Convert.FromBase64String(z.Imza);
            }
            catch (FormatException)
            {
                _gunluk.Invoke("Guncelleme duyurusu cozulemedi.");
                return null;
            }

            // The signature is checked over the raw decoded bytes before any field of the notice
            // is read or trusted.
            if (!Ed25519.Dogrula(imza, ham, _acikAnahtar))
            {
                _gunluk.Invoke("Guncelleme duyurusunun imzasi dogrulanamadi; yok sayildi.");
                return null;
            }

            GuncellemeBilgisi? b = JsonSerializer.Deserialize<GuncellemeBilgisi>(ham);
            // A notice that is signed but lacks required fields is rejected like an unsigned one.
            if (b == null || !b.Gecerli)
            {
                _gunluk.Invoke("Guncelleme duyurusu eksik alan iceriyor.");
                return null;
            }
            return b;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or OperationCanceledException)
        {
            // ag yoksa denetim sessizce biter: guncellenmeyen surum da kullanilir
            _gunluk.Invoke("Guncelleme denetimi yapilamadi: " + e.GetType().Name + ": " + e.Message);
            return null;
        }
    }

    private async Task<string?> IndirAsync(GuncellemeBilgisi duyuru, CancellationToken iptal, IProgress<GuncellemeIlerleme>? ilerleme = null)
    {
        // The name contains the version, and File.Create overwrites a leftover file of the same
        // version.
        string hedef = Path.Combine(Path.GetTempPath(), "EvleBex-Kurulum-" + duyuru.Surum + ".exe");
        try
        {
            _gunluk.Invoke("Indiriliyor: " + duyuru.Adres);

            using HttpResponseMessage yanit = await _http.GetAsync(
                duyuru.Adres, HttpCompletionOption.ResponseHeadersRead, iptal).ConfigureAwait(false);
            yanit.EnsureSuccessStatusCode();

            // Without a Content-Length header the size from the notice is used. If both are zero,
            // the percentage stays 0 for the whole download.
            long toplam = yanit.Content.Headers.ContentLength ?? duyuru.Boyut;
            using (Stream akis = await yanit.Content.ReadAsStreamAsync(iptal).ConfigureAwait(false))
            using (FileStream dosya = File.Create(hedef))
            {
                var tampon = new byte[1024 * 128];
                long inen = 0;
                int sonYuzde = -1;
                for (; ; )
                {
                    int okunan = await akis.ReadAsync(tampon, iptal).ConfigureAwait(false);
                    if (okunan == 0) break;
                    await dosya.WriteAsync(tampon.AsMemory(0, okunan), iptal).ConfigureAwait(false);
                    inen += okunan;

                    // yuzde degisince bildir, ama gunluge yalniz her %25 te bir yaz
                    int yuzde = toplam > 0 ? (int)(inen * 100 / toplam) : 0;
                    if (yuzde != sonYuzde)
                    {
                        sonYuzde = yuzde;
                        ilerleme?.Report(new GuncellemeIlerleme("indiriliyor", yuzde, inen, toplam));
                        // Logs at 25, 50, 75 and 100 percent. One read that crosses a step skips
                        // that log line.
                        if (yuzde % 25 == 0 && yuzde > 0)
                        {
                            _gunluk.Invoke($"Indirme %{yuzde} ({inen / 1048576} / {toplam / 1048576} MB)");
                        }
                    }
                }
            }
            // The file is closed at this point, so the size and hash below read the complete
            // written file.
            ilerleme?.Report(new GuncellemeIlerleme("dogrulaniyor", 100, 0, 0));

            var fi = new FileInfo(hedef);
            // A size of zero in the notice skips this check. The hash check below always runs.
            if (duyuru.Boyut > 0 && fi.Length != duyuru.Boyut)
            {
                _gunluk.Invoke($"Indirilen dosya boyutu tutmadi ({fi.Length} / {duyuru.Boyut}).");
                Sil(hedef);
                return null;
            }

            // dosyanin kendisi imzali degil; imzali duyurudaki SHA-256 ozeti onu duyuruya baglar,
            // dolayisiyla bozuk ya da degistirilmis dosya burada silinir.
            string ozet = OzetHesapla(hedef);
            // ToHexString produces uppercase, so the comparison ignores case in case the notice
            // uses lowercase hex.
            if (!string.Equals(ozet, duyuru.Ozet, StringComparison.OrdinalIgnoreCase))
            {
                _gunluk.Invoke("Indirilen dosyanin ozeti duyurudakiyle uyusmuyor; silindi.");
                Sil(hedef);
                return null;
            }

            _gunluk.Invoke($"Indirildi ve dogrulandi: {fi.Length / 1048576} MB");
            return hedef;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException or OperationCanceledException or UnauthorizedAccessException)
        {
            _gunluk.Invoke("Indirme basarisiz: " + e.GetType().Name + ": " + e.Message);
            // Removes a partial file, so a later run never picks up an incomplete installer.
            Sil(hedef);
            return null;
        }
    }

    /// <summary>Dosyanin SHA-256 ozeti, buyuk harfli onaltilik. Duyuruyla ayni bicim.</summary>
    public static string OzetHesapla(string yol)
    {
        using FileStream f = File.OpenRead(yol);
        return Convert.ToHexString(SHA256.HashData(f));
    }

    private static void Sil(string yol)
    {
        // A delete that fails is ignored. The only effect is a leftover file in the temp folder.
        try { File.Delete(yol); } catch (Exception t) when (t is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Kurucuyu sessiz kipte, calisan kopyanin klasoru ve veri klasoruyle baslatir.
    /// Baslatilabildiyse <c>true</c> doner.
    /// </summary>
    private bool Uygula(string kurulumDosyasi, GuncellemeBilgisi duyuru)
    {
        try
        {
            // hedef = calisan kopya. Gecilmezse kurucu kendi varsayilan yerine kurardi ve
            // calisan kopya guncellenmeden kalirdi.
            string hedef = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string veri = _ayar.VeriKlasoru.TrimEnd(Path.DirectorySeparatorChar);
            _gunluk.Invoke("Kurulum baslatiliyor: " + duyuru.Surum + " -> " + hedef);
            Process.Start(new ProcessStartInfo
            {
                FileName = kurulumDosyasi,
                // degerler tirnaklanmazsa konumu bosluklu kullanicida kurucu ilk degeri
                // alir ve gerisi "bilinmeyen secenek" olarak duser; sessiz calismaz
                Arguments = $"/sessiz /hedef \"{hedef}\" /veri \"{veri}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            })?.Dispose();
            return true;
        }
        catch (Exception e)
        {
            _gunluk.Invoke("Kurulum baslatilamadi: " + e.GetType().Name + ": " + e.Message);
            return false;
        }
    }

    public void Dispose()
    {
        if (_httpBenim)
        {
            _http.Dispose();
        }
    }

    private sealed class Zarf
    {
        [JsonPropertyName("veri")] public string? Veri { get; set; }
        [JsonPropertyName("imza")] public string? Imza { get; set; }
    }
}
