using System.Net;
using System.Security.Cryptography;
using EvleBex.Core.Ayar;
using EvleBex.Core.Guncelleme;
using Xunit;

namespace EvleBex.Tests;

public class GuncellemeTestleri
{
    const string DuyuruAdresi = "https://guncelleme.test/surum.json";
    readonly TestAnahtari _anahtar = new();
    readonly List<string> _gunluk = [];

    /// <summary>
    /// The extra text is spliced in just before the closing brace, so it must start with a comma.
    /// </summary>
    static string Duyuru(string surum, string ozet, long boyut, string ek = "")
        => $$"""{"surum":"{{surum}}","adres":"https://guncelleme.test/kurulum.exe","ozet":"{{ozet}}","boyut":{{boyut}}{{ek}}}""";

    /// <summary>
    /// Each call builds a fresh client over the given handler. Log lines land in _gunluk.
    /// </summary>
    GuncellemeIstemci Istemci(Yanitlayici y, string kip = "otomatik")
        => new(new Ayarlar { AcikAnahtar = _anahtar.Acik, GuncellemeAdresi = DuyuruAdresi, Guncelleme = kip }, _gunluk.Add, new HttpClient(y));

    [Fact]
    public async Task ImzaliDuyuruOkunur()
    {
        var ozet = new string('a', 64);
        var y = new Yanitlayici(_ => Yanitlayici.Metin(_anahtar.Zarf(Duyuru("2.1.0", ozet, 10, ""","notlar":"yeni","asgari_surum":"1.5" """))));
        var duyuru = await Istemci(y).DuyuruAlAsync();

        Assert.Equal(DuyuruAdresi, y.Istekler[0].RequestUri!.ToString());
        Assert.Equal("2.1.0", duyuru!.Surum);
        Assert.Equal(ozet, duyuru.Ozet);
        Assert.Equal("yeni", duyuru.Notlar);
        Assert.True(duyuru.DahaYeni("2.0.9"));
        Assert.False(duyuru.DahaYeni("2.1.0"));
        Assert.False(duyuru.AtlanabilirMi("1.4"));
        Assert.True(duyuru.AtlanabilirMi("1.5"));
        // An unparseable minimum version does not block skipping.
        Assert.True(new GuncellemeBilgisi { AsgariSurum = "bozuk" }.AtlanabilirMi("1.0"));
    }

    [Fact]
    public async Task BozukDuyuruReddedilir()
    {
        var ozet = new string('a', 64);
        var zarf = _anahtar.Zarf(Duyuru("2.1.0", ozet, 10));
        // Each failure must return null and write exactly one log line. A leading "AAAA" keeps the
        // payload valid Base64 but changes the signed bytes, so only the signature check can catch
        // it.
        foreach (var (yanit, not) in new (Func<HttpResponseMessage>, string)[]
        {
            (() => Yanitlayici.Metin("", HttpStatusCode.NotFound), "Guncelleme duyurusu alinamadi: HTTP 404"),
            (() => Yanitlayici.Metin("""{"veri":"e30="}"""), "Guncelleme duyurusu beklenen bicimde degil."),
            (() => Yanitlayici.Metin("""{"veri":"***","imza":"***"}"""), "Guncelleme duyurusu cozulemedi."),
            (() => Yanitlayici.Metin(zarf.Replace("\"veri\":\"", "\"veri\":\"AAAA")), "Guncelleme duyurusunun imzasi dogrulanamadi; yok sayildi."),
            (() => Yanitlayici.Metin(_anahtar.Zarf(Duyuru("2.1.0", "kisa", 10))), "Guncelleme duyurusu eksik alan iceriyor."),
            (() => throw new HttpRequestException("ag yok"), "Guncelleme denetimi yapilamadi: HttpRequestException: ag yok"),
        })
        {
            // The log is cleared for each case so that Assert.Single sees only this case's line.
            _gunluk.Clear();
            Assert.Null(await Istemci(new Yanitlayici(_ => yanit())).DuyuruAlAsync());
            Assert.StartsWith(not, Assert.Single(_gunluk));
        }
    }

    [Fact]
    public async Task UyusmayanIndirmeSilinir()
    {
        var dosya = new byte[] { 1, 2, 3, 4, 5 };
        var ozet = Convert.ToHexString(SHA256.HashData(dosya));
        // The first case fails on size (5 bytes against 6 announced) before any hash is compared.
        // The second has the right size but a wrong digest.
        foreach (var (surum, duyuru, not) in new[]
        {
            ("9.0.1", Duyuru("9.0.1", ozet, 6), "Indirilen dosya boyutu tutmadi (5 / 6)."),
            ("9.0.2", Duyuru("9.0.2", new string('0', 64), 5), "Indirilen dosyanin ozeti duyurudakiyle uyusmuyor; silindi."),
        })
        {
            var y = new Yanitlayici(i => i.RequestUri!.AbsolutePath.EndsWith(".exe")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(dosya) }
                : Yanitlayici.Metin(_anahtar.Zarf(duyuru)));
            _gunluk.Clear();
            Assert.False(await Istemci(y).DenetleAsync());
            // Two requests are made: the announcement, then the installer download.
            Assert.Equal(2, y.Istekler.Count);
            Assert.Equal(not, _gunluk[^1]);
            // A rejected download must not be left in the temp folder.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), $"EvleBex-Kurulum-{surum}.exe")));
        }
    }

    [Fact]
    public async Task IndirmeOncesiKurallar()
    {
        var ozet = new string('a', 64);
        // The expected request count shows where each case stops. "kapali" never fetches. The
        // others stop after the announcement. A null note means nothing was logged.
        foreach (var (kip, duyuru, istek, not) in new[]
        {
            ("kapali", Duyuru("9.1.0", ozet, 5), 0, null),
            ("otomatik", Duyuru("1.0.0", ozet, 5), 1, null),
            ("otomatik", Duyuru("9.1.0", ozet, 5, ""","asgari_surum":"2.0" """), 1, "Guncelleme 9.1.0 icin once 2.0 surumu gerekiyor; atlandi."),
            ("bildir", Duyuru("9.1.0", ozet, 5), 1, "Guncelleme kipi 'bildir'; indirme yapilmadi."),
        })
        {
            var y = new Yanitlayici(_ => Yanitlayici.Metin(_anahtar.Zarf(duyuru)));
            _gunluk.Clear();
            Assert.False(await Istemci(y, kip).DenetleAsync());
            Assert.Equal(istek, y.Istekler.Count);
            Assert.Equal(not, _gunluk.LastOrDefault());
        }
    }
}
