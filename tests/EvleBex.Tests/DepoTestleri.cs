using System.Text;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Dogrulama;
using Xunit;
using static EvleBex.Core.Depo.Aktarim;

namespace EvleBex.Tests;

public class DepoTestleri
{
    private readonly Ayarlar _ayar = Gecici.Ayar();

    [Fact]
    public void UygulamaKaydiKurulurVeKodlarlaDogrulanir()
    {
        using var depo = KullaniciDeposu.Ac(_ayar);
        var d = new Dogrulayici(_ayar, depo);
        var bilgi = d.TotpKaydiAc("FIRMA\\Ahmet");
        // Until setup is completed, no second step is asked.
        Assert.False(d.Sorulmali("ahmet"));
        Assert.True(d.KurulumuTamamla("Ahmet", Totp.Kod(bilgi.Gizli)));
        // Names match case-insensitively and ignore a domain prefix.
        Assert.True(d.Sorulmali("firma\\AHMET"));

        Assert.True(d.Dogrula("ahmet", Totp.Kod(bilgi.Gizli)).Gecerli);
        // Backup codes are accepted in lowercase and with spaces in place of the dash.
        var yedek = d.Dogrula("ahmet", bilgi.YedekKodlar[0].ToLowerInvariant().Replace("-", " "));
        Assert.True(yedek.Gecerli);
        Assert.Equal("Yedek kod kullanıldı. Kalan yedek kod: 9.", yedek.Not);
        // A backup code that has already been used is rejected.
        Assert.False(d.Dogrula("ahmet", bilgi.YedekKodlar[0]).Gecerli);
        Assert.Equal("Kod doğru değil.", d.Dogrula("ahmet", "12345").Not);

        var sayim = depo.Say(DateTimeOffset.Now);
        // One user is set up. The two successes are the TOTP code and the backup code. The two
        // failures are the reused backup code and the wrong code.
        Assert.Equal((1, 1, 2, 2), (sayim.KullaniciSayisi, sayim.Kurulu2fa, sayim.Basarili24s, sayim.Basarisiz24s));
        // Gizli anahtar ve yedek kodlar dosyada acik durmaz.
        var dosya = Encoding.ASCII.GetString(File.ReadAllBytes(_ayar.Yol("evlebex.db")));
        Assert.DoesNotContain(bilgi.Gizli, dosya);
        Assert.DoesNotContain(bilgi.YedekKodlar[1], dosya);
    }

    [Fact]
    public void GeciciKodSuresiVeDenemeHakkiIleGecerli()
    {
        using var depo = KullaniciDeposu.Ac(_ayar);
        var d = new Dogrulayici(_ayar, depo);
        d.KodKaydiAc("veli", Yontem.Eposta, "veli@ornek.example");
        var an = DateTimeOffset.Now;

        var kod = d.KodHazirla("VELI", an)!;
        Assert.Matches("^[0-9]{6}$", kod);
        Assert.True(d.Dogrula("veli", kod, an.AddSeconds(10)).Gecerli);
        // A temporary code works once only: a second use inside the validity window fails.
        Assert.False(d.Dogrula("veli", kod, an.AddSeconds(20)).Gecerli);

        kod = d.KodHazirla("veli", an)!;
        Assert.False(d.Dogrula("veli", kod, an.AddSeconds(GeciciKod.GecerlilikSaniye + 1)).Gecerli);

        kod = d.KodHazirla("veli", an)!;
        // The wrong guess is always different from the real code.
        var yanlis = kod == "000000" ? "111111" : "000000";
        for (int i = 0; i < GeciciKod.AzamiDeneme; i++) Assert.False(d.Dogrula("veli", yanlis, an).Gecerli);
        // After AzamiDeneme wrong attempts, even the correct code is refused.
        Assert.False(d.Dogrula("veli", kod, an).Gecerli);
    }

    [Fact]
    public void KapiKurulumuErtelenirVeYedekKodlarlaBiter()
    {
        _ayar.KurulumAtlamaHakki = 2;
        using var depo = KullaniciDeposu.Ac(_ayar);
        var d = new Dogrulayici(_ayar, depo);
        d.KurulumHazirla("FIRMA\\Zeynep");
        Assert.True(d.KurulumGerekli("zeynep"));
        Assert.True(d.KurulumuErtele("zeynep", out var kalan) && kalan == 1);
        Assert.True(d.KurulumuErtele("zeynep", out kalan) && kalan == 0);
        // Each postponement lowers the remaining allowance. At zero, further postponing is
        // refused.
        Assert.False(d.KurulumuErtele("zeynep", out _));

        Assert.True(d.KurulumHedefi("zeynep", Yontem.Sms, " 0532 123 45 67 "));
        // A wrong code leaves setup unfinished and returns null.
        Assert.Null(d.KurulumuBitir("zeynep", "000000x"));
        var yedekler = d.KurulumuBitir("zeynep", d.KodHazirla("zeynep")!);
        Assert.Equal(10, yedekler!.Count);
        // The stored phone keeps its inner spacing but loses the surrounding whitespace.
        Assert.Equal("0532 123 45 67", depo.Bul("zeynep")!.Telefon);
        Assert.True(d.Sorulmali("zeynep"));
    }

    [Fact]
    public void MuafHesapVeAcilDurumAnahtariIkinciAdimiAtlar()
    {
        // An exempt entry with a domain prefix still matches the bare name.
        _ayar.MuafHesaplar = ["FIRMA\\Kurtarma"];
        using var depo = KullaniciDeposu.Ac(_ayar);
        var d = new Dogrulayici(_ayar, depo);
        foreach (var ad in new[] { "kurtarma", "ali" })
            depo.Kaydet(new Kullanici { Ad = ad, Yontem = Yontem.Eposta, Eposta = ad + "@ornek.example", Kurulu = true });

        Assert.False(d.Sorulmali("KURTARMA"));
        Assert.True(Kurtarma.Muaf("kurtarma", _ayar) && !Kurtarma.Muaf("ali", _ayar));
        Assert.True(d.Sorulmali("ali"));

        // The emergency switch skips the second step even for users who are not exempt.
        _ayar.Devredisi = true;
        Assert.False(d.Sorulmali("ali"));
        Assert.True(Kurtarma.Atlanmali("ali", _ayar, out var sebep));
        Assert.Contains("Acil durum", sebep);
    }

    [Fact]
    public void YedekKapsamaGoreTasinir()
    {
        var an = DateTimeOffset.Now;
        using var depo = KullaniciDeposu.Ac(_ayar);
        depo.Kaydet(new Kullanici { Ad = "ali", Yontem = Yontem.Sms, Telefon = "0555", Kurulu = true });
        var kodlar = depo.YedekKodYenile("ali", 2);
        depo.DenemeIsle("203.0.113.5", "ali", an, 10);
        depo.EtkinlikEkle("ali", "calisma", an);
        _ayar.BasarisizEsik = 7;
        _ayar.LisansAdres = "https://kaynak.example/";
        var dosya = DisaAktar(_ayar, depo, "parola123", Kapsam.Kullanicilar | Kapsam.Ayarlar | Kapsam.Koruma);

        // A wrong password fails as unreadable data, not as an empty result.
        Assert.Throws<InvalidDataException>(() => Incele(dosya, "parola124"));
        var ozet = Incele(dosya, "parola123");
        Assert.Equal((1, Kapsam.Kullanicilar | Kapsam.Ayarlar | Kapsam.Koruma), (ozet.Kullanici, ozet.Kapsam));

        var hedefAyar = Gecici.Ayar();
        var klasor = hedefAyar.VeriKlasoru;
        using var hedef = KullaniciDeposu.Ac(hedefAyar);
        // Etkinlik is requested but is not in the file, and Koruma is in the file but is not
        // requested, so neither arrives.
        IceAktar(dosya, hedefAyar, hedef, "parola123", istenen: Kapsam.Kullanicilar | Kapsam.Ayarlar | Kapsam.Etkinlik);
        Assert.Equal("0555", hedef.Bul("ali")!.Telefon);
        // Backup codes carry over in their hashed form: of the two, one remains after use.
        Assert.True(hedef.YedekKodHarca("ali", kodlar[1]));
        Assert.Equal(1, hedef.YedekKodKalan("ali"));
        Assert.Equal(7, hedefAyar.BasarisizEsik);
        // Makineye bagli ayarlar tasinmaz; istenmeyen ya da dosyada olmayan kapsam gelmez.
        Assert.Equal(("https://lisans.example/lisans/", klasor), (hedefAyar.LisansAdres, hedefAyar.VeriKlasoru));
        Assert.Empty(hedef.Engeller(10));
        Assert.Empty(hedef.EtkinlikRaporu(an.AddHours(-1), an.AddHours(1)));
    }
}
