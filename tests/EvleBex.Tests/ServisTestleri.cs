using System.Net;
using EvleBex.Core.Ayar;
using EvleBex.Core.Bildirim;
using EvleBex.Core.Depo;
using EvleBex.Core.Dogrulama;
using EvleBex.Core.Lisans;
using EvleBex.Core.Oturumlar;
using EvleBex.Core.Servis;
using Xunit;

namespace EvleBex.Tests;

/// <summary>Oturumlari elle verilen, baslatma/kapatmayi kaydeden ortam.</summary>
sealed class SahteOrtam : IOturumOrtami
{
    public List<OturumBilgisi> Liste = [];
    public List<uint> Baslatilan = [], Kapatilan = [];
    public HashSet<uint> Calisan = [];
    /// <summary>
    /// Returns a copy, so the test can edit Liste while the code under test holds its own list.
    /// </summary>
    public IReadOnlyList<OturumBilgisi> Oturumlar() => Liste.ToList();
    public bool Baslat(uint oturum, string program) { Baslatilan.Add(oturum); return true; }
    /// <summary>
    /// Closing also removes the session, so the next listing no longer shows it.
    /// </summary>
    public bool Kapat(uint oturum) { Kapatilan.Add(oturum); Liste.RemoveAll(o => o.Kimlik == oturum); return true; }
    /// <summary>
    /// Every path is reported as existing, so a missing program never blocks a start.
    /// </summary>
    public bool DosyaVar(string yol) => true;
    public bool KapiCalisiyor(uint oturum) => Calisan.Contains(oturum);
}

/// <summary>Gonderilen kodu saklayan gonderici.</summary>
sealed class SahteGonderici : IKodGonderici
{
    public string? Kod;
    /// <summary>
    /// Codes for Uygulama are read from the authenticator app, not sent. This sender refuses only
    /// that method.
    /// </summary>
    public bool Destekler(Yontem yontem) => yontem != Yontem.Uygulama;
    public Task<GonderimSonuc> GonderAsync(Kullanici kullanici, string kod, CancellationToken iptal = default)
    {
        Kod = kod;
        // Returns a masked target. The setup test expects this exact value back.
        return Task.FromResult(GonderimSonuc.Oldu("***@ornek.test"));
    }
}

public class ServisTestleri
{
    // Boruyu acan surecin kullanicisi; sunucu adi borudan ogrenir.
    static readonly string Ben = Environment.UserName;
    /// <summary>
    /// A fixed secret lets the test compute the expected code with Totp.Kod.
    /// </summary>
    const string Gizli = "JBSWY3DPEHPK3PXP";

    /// <summary>Gecici veri klasorunde calisan sunucu ve ona bagli istemci; oturum 7 bu kullanicinin.</summary>
    sealed class Kurgu : IDisposable
    {
        /// <summary>
        /// One skip right allows exactly one postponement. With LisanssizGecir off, an expired
        /// trial blocks.
        /// </summary>
        public readonly Ayarlar Ayar = new() { VeriKlasoru = Gecici.Klasor(), KurulumAtlamaHakki = 1, LisanssizGecir = false };
        public readonly SahteOrtam Ortam = new();
        public readonly SahteGonderici Gonderici = new();
        public readonly List<string> Gunluk = [];
        public KapiSunucu Sunucu = null!;
        public KapiIstemci Istemci = null!;
        readonly CancellationTokenSource _iptal = new();
        Task _dinle = Task.CompletedTask;

        public Kurgu Baslat(Yontem yontem, bool kurulu)
        {
            using (var depo = KullaniciDeposu.Ac(Ayar))
                depo.Kaydet(new Kullanici { Ad = Ben, Yontem = yontem, Kurulu = kurulu, TotpGizli = Gizli, Eposta = "ben@ornek.test" });
            // Session 7 is this user's only session. The client sends session 0, and the server
            // has to resolve it to 7.
            Ortam.Liste.Add(new OturumBilgisi(7, Ben, OturumDurumu.Aktif, TimeSpan.Zero, TimeSpan.Zero));
            // A unique pipe name per test, so a pipe from another run cannot answer.
            var boru = "EvleBex.Test." + Guid.NewGuid().ToString("N");
            Sunucu = KapiSunucu.Kur(Ayar, Gunluk.Add, boru, Ortam, gonderici: Gonderici);
            _dinle = Sunucu.DinleAsync(_iptal.Token);
            Istemci = new KapiIstemci(boru, oturum: 0);
            return this;
        }

        /// <summary>
        /// Order matters. Stop the listener, wait for it, dispose the server, and delete its data
        /// folder last.
        /// </summary>
        public void Dispose()
        {
            _iptal.Cancel();
            _dinle.Wait(5000);
            Sunucu?.Dispose();
            Directory.Delete(Ayar.VeriKlasoru, true);
        }
    }

    [Fact]
    public void HazirKullaniciKodlaGecerOturumDefteregirer()
    {
        using var k = new Kurgu().Baslat(Yontem.Uygulama, kurulu: true);

        var durum = k.Istemci.Durum();
        Assert.True(durum.Tamam);
        Assert.Equal(KapiEylem.Sor, durum.Eylem);
        Assert.False(durum.Kurulum);
        Assert.Equal(("uygulama", Ben, 120, 5), (durum.Yontem, durum.GoruntuAd, durum.BeklemeSaniye, durum.AzamiDeneme));
        Assert.StartsWith("Deneme sürümü", durum.Uyari);
        Assert.True(k.Sunucu.KapiGerekli(Ben));
        Assert.False(k.Sunucu.KapiGerekli("kaydi-olmayan"));

        var dogru = Totp.Kod(Gizli);
        // Picks a wrong code that is sure to differ from the right one.
        var yanlis = k.Istemci.Dogrula(dogru == "000000" ? "111111" : "000000");
        Assert.Equal((false, "Kod doğru değil."), (yanlis.Tamam, yanlis.Mesaj));
        // Kurulum islemleri kod sorulan kullaniciya kapali.
        Assert.False(k.Istemci.KurulumErtele().Tamam);
        Assert.False(k.Sunucu.Defter.GectiMi(7));

        // Istemci oturum 0 der (Mono); sunucu kullanicinin tek oturumuna yazar.
        Assert.True(k.Istemci.Dogrula(dogru).Tamam);
        Assert.True(k.Sunucu.Defter.GectiMi(7));
        // With the session gone, Bakim drops its pass record.
        k.Ortam.Liste.Clear();
        k.Sunucu.Bakim();
        Assert.False(k.Sunucu.Defter.GectiMi(7));
    }

    [Fact]
    public void DegisenAyarAyniSunucununDurumCevabinaGecer()
    {
        using var k = new Kurgu().Baslat(Yontem.Uygulama, kurulu: true);
        Assert.Equal(KapiEylem.Sor, k.Istemci.Durum().Eylem);

        // Servisin kapi dongusu gibi: dosyadan yeniden okunan ayar calisan sunucuya verilir.
        k.Sunucu.AyarYenile(new Ayarlar { VeriKlasoru = k.Ayar.VeriKlasoru, AzamiDeneme = 3, MuafHesaplar = [Ben] });
        var durum = k.Istemci.Durum();
        Assert.Equal((KapiEylem.Gec, 3), (durum.Eylem, durum.AzamiDeneme));
        Assert.False(k.Sunucu.KapiGerekli(Ben));
    }

    [Fact]
    public void KurulumHedefeKodGonderirYedekKodlarlaBiter()
    {
        using var k = new Kurgu().Baslat(Yontem.Eposta, kurulu: false);

        var durum = k.Istemci.Durum();
        Assert.Equal((KapiEylem.Kurulum, "eposta", 1), (durum.Eylem, durum.Yontem, durum.KalanAtlama));
        Assert.True(durum.Kurulum);
        Assert.True(k.Istemci.KurulumBasla().Tamam);
        var hedef = k.Istemci.KurulumHedef("eposta", "yeni@ornek.test");
        Assert.Equal((true, "***@ornek.test"), (hedef.Tamam, hedef.Hedef));
        Assert.False(k.Istemci.Dogrula(k.Gonderici.Kod!).Tamam);   // kurulumdayken kod sorulmaz
        // A wrong code that is sure to differ from the one sent.
        Assert.False(k.Istemci.KurulumBitir("000000" == k.Gonderici.Kod ? "111111" : "000000").Tamam);

        var bitis = k.Istemci.KurulumBitir(k.Gonderici.Kod!);
        Assert.True(bitis.Tamam);
        Assert.Equal(10, bitis.YedekKodlar!.Length);
        Assert.True(k.Sunucu.Defter.GectiMi(7));
        Assert.Equal(KapiEylem.Sor, k.Istemci.Durum().Eylem);
    }

    [Fact]
    public void UygulamaKurulumuQrVerirErtelemeHakkiBiter()
    {
        using var k = new Kurgu().Baslat(Yontem.Uygulama, kurulu: false);

        var basla = k.Istemci.KurulumBasla();
        Assert.StartsWith("otpauth://totp/", basla.Adres);
        Assert.Equal(Totp.GizliGoster(Gizli), basla.Gizli);   // var olan gizli yeniden kullanilir

        var ertele = k.Istemci.KurulumErtele();
        // The single skip right is used up, and the session counts as passed.
        Assert.Equal((true, 0), (ertele.Tamam, ertele.KalanAtlama));
        Assert.True(k.Sunucu.Defter.GectiMi(7));
        var red = k.Istemci.KurulumErtele();
        Assert.Equal((false, "Erteleme hakkınız bitti."), (red.Tamam, red.Mesaj));
    }

    [Fact]
    public void DenemeBitinceKapiEngellerVeKodSinanamaz()
    {
        using var k = new Kurgu();
        // Okunamayan deneme kaydi denemeyi bitmis sayar; lisans yok, "lisanssiz gecir" kapali.
        File.WriteAllText(k.Ayar.Yol("deneme.kayit"), "bozuk");
        k.Baslat(Yontem.Uygulama, kurulu: true);

        var durum = k.Istemci.Durum();
        Assert.Equal(KapiEylem.Engelle, durum.Eylem);
        Assert.StartsWith("Deneme süresi", durum.Mesaj);
        Assert.False(k.Istemci.Dogrula(Totp.Kod(Gizli)).Tamam);
        Assert.False(k.Sunucu.Defter.GectiMi(7));
        Assert.Equal(GirisEylem.Engelle, k.Sunucu.LisansKarari().Eylem);
        using var depo = KullaniciDeposu.Ac(k.Ayar);
        // The block is stored as an unreported event.
        Assert.Contains(depo.BildirilmemisOlaylar(10), o => o.Sonuc == "engellendi");

        // "Lisanssiz gecir" ile kapi acilmaz.
        k.Ayar.LisanssizGecir = true;
        Assert.False(k.Sunucu.KapiGerekli(Ben));
        Assert.Equal(KapiEylem.Gec, k.Istemci.Durum().Eylem);
    }

    [Fact]
    public void ServisBorusuYoksaIstemciUlasamaz()
    {
        // A random pipe name that nothing listens on.
        var cevap = new KapiIstemci("EvleBex.Test.yok." + Guid.NewGuid().ToString("N"), 1).Durum();
        Assert.False(cevap.Tamam);
        Assert.Equal("EvleBex servisine ulaşılamadı.", cevap.Mesaj);
    }

    [Fact]
    public void TetikleyiciYeniVeGeriGelenOturumdaKapiyiAcar()
    {
        var ortam = new SahteOrtam();
        var defter = new KapiDefteri();
        var engellenen = new List<string>();
        OturumBilgisi O(uint id, string ad, OturumDurumu d = OturumDurumu.Aktif) => new(id, ad, d, TimeSpan.Zero, TimeSpan.Zero);
        ortam.Liste.Add(O(1, "ahmet"));
        // Only "muaf" is exempt. MevcutlariAtla marks session 1 as already present, so it never
        // gets a gate.
        var t = new KapiTetikleyici(new Ayarlar(), "kapi.exe", _ => { }, defter, ad => ad != "muaf",
            (ad, _) => engellenen.Add(ad), ortam);
        t.MevcutlariAtla();
        var an = DateTimeOffset.Now;

        ortam.Liste.AddRange([O(2, "ayse"), O(3, "muaf"), O(4, "veli", OturumDurumu.Kopuk)]);
        t.Denetle(an);
        // Only 2 starts: 3 is exempt and 4 is disconnected.
        Assert.Equal([2u], ortam.Baslatilan);

        // Gecen oturum kopup geri gelince kapi yeniden acilir; kopuk gelen baglaninca acilir.
        defter.Gecti(2);
        ortam.Liste[1] = O(2, "ayse", OturumDurumu.Kopuk);
        t.Denetle(an);
        ortam.Liste[1] = O(2, "ayse");
        ortam.Liste[3] = O(4, "veli");
        t.Denetle(an);
        Assert.Equal([2u, 2u, 4u], ortam.Baslatilan);
        Assert.False(defter.GectiMi(2));

        // Kapi zorunlu degilken gecilmeden kapanan kapiya dokunulmaz.
        t.Denetle(an + KapiTetikleyici.AcilisSuresi);
        Assert.Equal(3, ortam.Baslatilan.Count);
        Assert.Empty(ortam.Kapatilan);
    }

    [Fact]
    public void KapiZorunluykenKapananKapiBirKezAcilirSonraOturumKapanir()
    {
        var ortam = new SahteOrtam();
        var defter = new KapiDefteri();
        var engellenen = new List<(string, string?)>();
        var t = new KapiTetikleyici(new Ayarlar { KapiZorunlu = true }, "kapi.exe", _ => { }, defter, _ => true,
            (ad, not) => engellenen.Add((ad, not)), ortam);
        t.MevcutlariAtla();
        ortam.Liste.AddRange([new OturumBilgisi(5, "ayse", OturumDurumu.Aktif, default, default),
            new OturumBilgisi(6, "ali", OturumDurumu.Aktif, default, default)]);
        var an = DateTimeOffset.Now;
        t.Denetle(an);
        // Both gates are seen running before they close.
        ortam.Calisan.UnionWith([5u, 6u]);
        t.Denetle(an.AddSeconds(3));
        defter.Gecti(6);                       // ali kodla gecti

        ortam.Calisan.Clear();                 // iki kapi da kapandi
        t.Denetle(an.AddSeconds(6));
        // Only 5 is reopened; 6 already passed with a code.
        Assert.Equal([5u, 6u, 5u], ortam.Baslatilan);
        // Yeniden acilan kapi hic gorunmeden acilis suresi dolar: oturum kapatilir.
        t.Denetle(an.AddSeconds(6) + KapiTetikleyici.AcilisSuresi);
        Assert.Equal([5u], ortam.Kapatilan);
        Assert.Equal("ayse", Assert.Single(engellenen).Item1);
    }

    [Fact]
    public void PlanliYenidenBaslatmaSaatVeGunKurali()
    {
        // "3:5" is read as 03:05. Hour 24, a seconds field and empty text are refused.
        Assert.True(YenidenBaslatma.Saat("3:5", out var s) && s == new TimeSpan(3, 5, 0));
        Assert.False(YenidenBaslatma.Saat("24:00", out _) || YenidenBaslatma.Saat("03:30:00", out _) || YenidenBaslatma.Saat("", out _));
        // Day names are trimmed and matched ignoring case. An empty list means every day.
        Assert.True(YenidenBaslatma.GunUyar(DayOfWeek.Wednesday, [" Çarşamba "]));
        Assert.True(YenidenBaslatma.GunUyar(DayOfWeek.Saturday, []));
        Assert.False(YenidenBaslatma.GunUyar(DayOfWeek.Saturday, ["pazar", "PAZARTESI", "fri"]));

        var ayar = new Ayarlar { YenidenBaslatSaat = "03:30", YenidenBaslatGunler = ["Pazartesi", "cuma"], OturumVarsaBaslat = false };
        var gunluk = new List<string>();
        var komutlar = new List<string>();
        // The command runner only records its arguments, so nothing is restarted.
        var y = new YenidenBaslatma(ayar, gunluk.Add, a => { komutlar.Add(a); return true; });
        var pazartesi = new DateTime(2025, 1, 6);   // gecmis bir gun: servis ondan sonra acilmis sayilir
        var oturum = new OturumBilgisi(2, "ali", OturumDurumu.Aktif, default, default);

        // 3.6 hours is 03:36, already past 03:30 when the service started, so it is skipped.
        y.Denetle(pazartesi.AddHours(3.6), []);                       // gec acilan servis o ani atlar
        y.Denetle(pazartesi.AddDays(1).AddHours(3.6), []);            // sali listede yok
        // 3.3 hours is 03:18, 12 minutes before 03:30, so only a warning is logged.
        y.Denetle(pazartesi.AddDays(4).AddHours(3.3), []);            // cuma 03:18: uyari
        y.Denetle(pazartesi.AddDays(4).AddHours(3.6), [oturum]);      // acik oturum var: atlanir
        Assert.Empty(komutlar);
        Assert.Contains("Planli yeniden baslatma uyarisi gonderildi (12 dk kaldi).", gunluk);
        Assert.Contains("Planli yeniden baslatma atlandi: 1 acik oturum var.", gunluk);

        ayar.OturumVarsaBaslat = true;
        // 03:24 gives a warning, 03:36 restarts, and 03:42 must not restart a second time.
        y.Denetle(pazartesi.AddDays(7).AddHours(3.4), [oturum]);
        y.Denetle(pazartesi.AddDays(7).AddHours(3.6), [oturum]);
        y.Denetle(pazartesi.AddDays(7).AddHours(3.7), [oturum]);
        Assert.StartsWith("/r /f /t 0", Assert.Single(komutlar));
    }

    [Fact]
    public async Task DenemeOlayiParmakIziyleBildirilir()
    {
        Assert.Equal("kurulum", DenemeOlay.Duzelt(" KURULUM "));
        // Unknown event names fall back to "durum".
        Assert.Equal("durum", DenemeOlay.Duzelt("baska"));

        // Requests go to the stub handler, so the address is only checked as the request URI.
        var ayar = new Ayarlar { VeriKlasoru = Gecici.Klasor(), DenemeAdres = "http://127.0.0.1:9/deneme/" };
        var govdeler = new List<string>();
        var kod = HttpStatusCode.OK;
        var tasima = new Yanitlayici(i => { govdeler.Add(i.Content!.ReadAsStringAsync().Result); return Yanitlayici.Metin("{}", kod); });
        using var bildirici = new DenemeBildirici(new HttpClient(tasima));

        // Without a store, the body has no user count. The event name is normalized to lowercase.
        Assert.True(await bildirici.BildirAsync(ayar, null, DateTimeOffset.Now, "Kurulum"));
        using (var depo = KullaniciDeposu.Ac(ayar))
        {
            kod = HttpStatusCode.BadRequest;
            // A 400 reply counts as failed.
            Assert.False(await bildirici.BildirAsync(ayar, depo, DateTimeOffset.Now, "durum"));
        }
        Assert.Equal("http://127.0.0.1:9/deneme/", tasima.Istekler[0].RequestUri!.ToString());
        var cihaz = CihazParmakIzi.Uret(ayar.Yol("cihaz.kimlik"));
        Assert.Contains("\"olay\":\"kurulum\"", govdeler[0]);
        Assert.Contains($"\"cihaz\":\"{cihaz}\"", govdeler[0]);
        Assert.DoesNotContain("kullanici_sayisi", govdeler[0]);
        Assert.Contains("\"kullanici_sayisi\":0", govdeler[1]);
        Directory.Delete(ayar.VeriKlasoru, true);
    }
}
