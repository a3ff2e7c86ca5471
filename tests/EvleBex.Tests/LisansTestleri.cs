using System.Net;
using System.Text;
using EvleBex.Core.Lisans;
using Xunit;
using EvleBex.Core.Depo;

namespace EvleBex.Tests;

public class LisansTestleri
{
    // Testin anahtariyla yalniz GECERSIZ cevaplar imzalanir; gecerli lisans hic imzalanmaz.
    const string Iptal = """{"kod":"iptal","gecerli":false,"gecerlilik":"2099-01-01T00:00:00+00:00"}""";

    readonly TestAnahtari _anahtar = new();
    readonly string _klasor = Gecici.Klasor();

    /// <summary>
    /// The cache lives in this test's temp folder, so tests cannot see each other's records.
    /// </summary>
    LisansIstemci Istemci(Yanitlayici y, out LisansOnbellek onbellek)
    {
        onbellek = new LisansOnbellek(Path.Combine(_klasor, "lisans.imzali"));
        return new LisansIstemci(new HttpClient(y), "https://lisans.test/", _anahtar.Acik, onbellek);
    }

    static Yanitlayici Sunucusuz() => new(_ => throw new HttpRequestException("baglanti yok"));

    /// <summary>
    /// Returns the pair that the cache stores: the Base64 payload and its signature.
    /// </summary>
    string[] Imzali(string json)
    {
        var ham = Encoding.UTF8.GetBytes(json);
        return [Convert.ToBase64String(ham), _anahtar.Imzala(ham)];
    }

    [Fact]
    public void KisaKimlikUretilirVeDuzeltilir()
    {
        // Input is trimmed and treated case-insensitively. Anything that is not 20 hex characters,
        // such as 15 characters or a 'g', gives an empty string.
        Assert.Equal("04HM-ASW9-NF6Y", KisaKimlik.Uret(" 0123456789abcdef0123 "));
        Assert.Equal("", KisaKimlik.Uret("0123456789abcde"));
        Assert.Equal("", KisaKimlik.Uret("0123456789abcdgf0123"));
        Assert.Equal("04HMASW9NF6Y", KisaKimlik.Duzelt("o4hm asw9.nf6y"));
        Assert.Equal("11111111VVVV", KisaKimlik.Duzelt("IIII-LLLL-UUUU"));
        Assert.Equal("", KisaKimlik.Duzelt("04HM-ASW9-NF6"));
        Assert.Equal("04HM-ASW9-NF6Y", KisaKimlik.Bicimle("04hmasw9nf6y"));
    }

    [Fact]
    public void CihazParmakIziKalicidirBozuguYenilenir()
    {
        var yol = Path.Combine(_klasor, "alt", "cihaz.kimlik");
        // Missing parent folders are created. The value is 64 uppercase hex characters and stays
        // the same on every later call.
        var ilk = CihazParmakIzi.Uret(yol);
        Assert.Matches("^[0-9A-F]{64}$", ilk);
        Assert.Equal(ilk, CihazParmakIzi.Uret(yol));
        // An unreadable file is replaced by a new value, and that new value is written back.
        File.WriteAllText(yol, "bozuk");
        var yeni = CihazParmakIzi.Uret(yol);
        Assert.NotEqual(ilk, yeni);
        Assert.Equal(yeni, File.ReadAllText(yol));
    }

    [Fact]
    public async Task ImzaliOlumsuzCevapOnbellegiSiler()
    {
        var y = new Yanitlayici(_ => Yanitlayici.Metin(_anahtar.Zarf(Iptal)));
        using var istemci = Istemci(y, out var onbellek);
        var eski = Imzali(Iptal);
        // A cached record must be deleted once the server sends a signed negative answer.
        onbellek.Yaz(eski[0], eski[1], DateTimeOffset.Now);

        var sonuc = await istemci.DogrulaAsync(new LisansIstek { Anahtar = "TSG-1", Cihaz = "abc" });

        Assert.Equal(LisansKaynak.Sunucu, sonuc.Kaynak);
        Assert.False(sonuc.Calisabilir);
        Assert.Equal("Lisans iptal edilmis. Ornek Yazilim ile gorusun.", sonuc.Not);
        Assert.Null(onbellek.Oku());
        var govde = await y.Istekler[0].Content!.ReadAsStringAsync();
        Assert.Contains("\"anahtar\":\"TSG-1\"", govde);
        Assert.Contains("\"cihaz\":\"abc\"", govde);
        // The request carries key and device only, with no "durum" field.
        Assert.DoesNotContain("\"durum\"", govde);
    }

    [Fact]
    public async Task ImzasizVeKurcalanmisCevapReddedilir()
    {
        var zarf = _anahtar.Zarf(Iptal);
        // Prefixing "AAAA" keeps the payload valid Base64 but breaks the signature.
        var kurcalanmis = zarf.Replace("\"veri\":\"", "\"veri\":\"AAAA");
        // Every bad body leaves no source and no answer. Missing signatures and non-JSON bodies
        // share one message that carries the HTTP status.
        foreach (var (govde, not) in new[]
        {
            ("""{"veri":"e30="}""", "Sunucu beklenmedik bir cevap dondu (HTTP 200)."),
            ("<html>", "Sunucu beklenmedik bir cevap dondu (HTTP 200)."),
            ("""{"veri":"***","imza":"***"}""", "Sunucu cevabi cozulemedi."),
            (kurcalanmis, "Lisans cevabinin imzasi dogrulanamadi."),
        })
        {
            using var istemci = Istemci(new Yanitlayici(_ => Yanitlayici.Metin(govde)), out _);
            var sonuc = await istemci.DogrulaAsync(new LisansIstek());
            Assert.Equal(LisansKaynak.Yok, sonuc.Kaynak);
            Assert.Null(sonuc.Cevap);
            Assert.Equal(not, sonuc.Not);
        }
    }

    [Fact]
    public async Task SunucuYoksaOnbellegeBakilir()
    {
        using var istemci = Istemci(Sunucusuz(), out var onbellek);
        var sonuc = await istemci.DogrulaAsync(new LisansIstek());
        Assert.Equal(LisansKaynak.Yok, sonuc.Kaynak);
        // A network failure reports the exception message.
        Assert.Equal("Lisans sunucusuna ulasilamadi: baglanti yok", sonuc.Not);

        // Imzasi dogru ama gecersiz kayit okunur, yine de calistirmaz.
        var kayit = Imzali(Iptal);
        onbellek.Yaz(kayit[0], kayit[1], DateTimeOffset.Now);
        sonuc = await istemci.DogrulaAsync(new LisansIstek());
        Assert.Equal("iptal", sonuc.Cevap!.Kod);
        Assert.False(sonuc.Calisabilir);
        Assert.Equal("Kayitli lisans gecerli degil.", sonuc.Not);
    }

    [Fact]
    public void KurcalanmisOnbellekVeGeriAlinanSaatReddedilir()
    {
        using var istemci = Istemci(Sunucusuz(), out var onbellek);
        var kayit = Imzali(Iptal);
        var simdi = DateTimeOffset.Now;

        // Replacing "false" with "true " keeps the byte length, so only the signature check can
        // expose the edit.
        onbellek.Yaz(Convert.ToBase64String(Encoding.UTF8.GetBytes(Iptal.Replace("false", "true "))), kayit[1], simdi);
        Assert.Equal("Kayitli lisans cevabi kurcalanmis.", istemci.Onbellekten().Not);
        // Non-Base64 data is reported as corrupt, which is a different message from tampered.
        onbellek.Yaz("***", kayit[1], simdi);
        Assert.Equal("Kayitli lisans cevabi bozuk.", istemci.Onbellekten().Not);

        // Ileri tarihte gorulmus kayit: saat geri alinmis sayilir; son gorulme geri yazilmaz.
        onbellek.Yaz(kayit[0], kayit[1], simdi.AddDays(1));
        // Writing an earlier time does not lower SonGorulme, so moving the clock back cannot erase
        // the later sighting.
        onbellek.Yaz(kayit[0], kayit[1], simdi);
        Assert.Equal(simdi.AddDays(1), onbellek.Oku()!.SonGorulme);
        var sonuc = istemci.Onbellekten();
        Assert.Equal(LisansKaynak.Yok, sonuc.Kaynak);
        Assert.Null(sonuc.Cevap);
        Assert.Equal("Sistem saati geri alinmis; cevrimdisi calisma hakki verilemiyor.", sonuc.Not);

        var ref_ = new LisansOnbellek.Kayit { SonGorulme = simdi };
        // The clock may lag the last sighting by 5 hours but not by 7. The threshold lies between
        // the two.
        Assert.False(LisansOnbellek.SaatGeriAlinmis(ref_, simdi.AddHours(-5)));
        Assert.True(LisansOnbellek.SaatGeriAlinmis(ref_, simdi.AddHours(-7)));
        // With no SonGorulme, Yazildi is used for the check.
        Assert.True(LisansOnbellek.SaatGeriAlinmis(new LisansOnbellek.Kayit { Yazildi = simdi }, simdi.AddHours(-7)));
    }

    [Fact]
    public void CevapSuresiVeMesajlari()
    {
        var simdi = DateTimeOffset.Now;
        // A default Gecerlilik counts as already expired.
        Assert.True(new LisansCevap().SuresiGecti(simdi));
        Assert.False(new LisansCevap { Gecerlilik = simdi.AddMinutes(1) }.SuresiGecti(simdi));
        // For an unknown code, the server's Mesaj is shown if present. Otherwise a generic text is
        // used.
        Assert.Equal("ozel", new LisansCevap { Kod = "yeni_kod", Mesaj = "ozel" }.KullaniciMesaji());
        Assert.Equal("Lisans dogrulanamadi.", new LisansCevap { Kod = "yeni_kod" }.KullaniciMesaji());
    }

    /// <summary>Her istegi geri ceviren lisans sunucusu.</summary>
    private sealed class Reddeden : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage istek, CancellationToken iptal) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("red") });
    }

    [Fact]
    public async Task DenemeBitinceKararLisanssizGecireGore()
    {
        var ayar = Gecici.Ayar();
        using var depo = KullaniciDeposu.Ac(ayar);
        // The server always answers 503, so only the trial can allow running.
        using var yonetici = new LisansYonetici(ayar, depo, new LisansIstemci(new HttpClient(new Reddeden()),
            "https://lisans.example/", ayar.AcikAnahtar, new LisansOnbellek(ayar.Yol("lisans.imzali")), true), true);
        var sonuc = await yonetici.DogrulaAsync();
        Assert.False(sonuc.Calisabilir);
        // New users can still be added during the trial.
        Assert.True(yonetici.YeniKullaniciEklenebilir(out var sebep) && sebep is null);

        Assert.Equal(new GirisKarari(GirisEylem.Sor, "Deneme sürümü - 14 gün kaldı."), yonetici.Karar());
        // Deneme bitmis gorunur: gorulen en gec an geri gelmez.
        var bitti = yonetici.Deneme(DateTimeOffset.Now.AddDays(15));
        // Checking at day 15 records that moment as the latest seen, so later checks at the real
        // time still find the 14-day trial over.
        Assert.False(bitti.Gecerli);
        // Once the trial ends, LisanssizGecir decides between skipping the check and blocking
        // login.
        Assert.Equal(GirisEylem.Atla, yonetici.Karar().Eylem);
        ayar.LisanssizGecir = false;
        Assert.Equal(GirisEylem.Engelle, yonetici.Karar().Eylem);

        // Yeniden kurulan deneme de bitmistir; kurcalanan kayit sureyi uzatmaz.
        Assert.False(Deneme.Kur(ayar).Durum(DateTimeOffset.Now).Gecerli);
        // A zeroed record neither restarts nor extends the trial. It reports 0 days left, with
        // today as the end date.
        File.WriteAllText(ayar.Yol("deneme.kayit"), "0;0");
        var durum = Deneme.Kur(ayar).Durum(DateTimeOffset.Now);
        Assert.Equal((false, 0), (durum.Gecerli, durum.KalanGun));
        Assert.Equal($"Deneme süresi {DateTime.Today:dd.MM.yyyy} tarihinde doldu.", durum.Mesaj);
    }
}
