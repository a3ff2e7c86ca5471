using EvleBex.Core.Ayar;
using EvleBex.Kurulum;
using Xunit;

namespace EvleBex.Tests;

public class KurulumTestleri
{
    [Fact]
    public void VarOlanAyarlarBirlesirAnahtarKalir()
    {
        // A fresh folder is used for each run so that an existing settings file cannot leak
        // between tests.
        var klasor = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        var yol = Path.Combine(klasor, "ayarlar.json");
        File.WriteAllText(yol, """
            {"lisans_anahtar": "TSG-ESKI", "lisans_adres": "https://eski/", "deneme_gun": 30,
             "guncelleme_adresi": "https://eski/surum.json", "bildirim_dakika": 15, "muaf_hesaplar": ["yedek"]}
            """);
        var secenek = new Secenekler { Veri = klasor };

        // Iki kurulum ust uste: kurtarma hesabi bir kez eklenir.
        Kurulum.Kurulum.AyarlariYaz(yol, secenek);
        // The second run checks that writing is idempotent: nothing is duplicated.
        Kurulum.Kurulum.AyarlariYaz(yol, secenek);

        var metin = File.ReadAllText(yol);
        // Keys the installer no longer knows are removed from the file.
        Assert.DoesNotContain("lisans_adres", metin);
        Assert.DoesNotContain("deneme_gun", metin);
        var ayar = Ayarlar.Oku(yol, out var hata);
        Assert.Null(hata);
        Assert.Equal("TSG-ESKI", ayar.LisansAnahtar);
        // The update address is always replaced by the installer's own value, even when one is
        // already set.
        Assert.Equal("https://guncelleme.example/guncelleme/surum.json", ayar.GuncellemeAdresi);
        // Existing exempt accounts are kept, and the default recovery account is appended only
        // once.
        Assert.Equal(["yedek", "kurtarma"], ayar.MuafHesaplar);
        Assert.Equal(klasor, ayar.VeriKlasoru);
        // Values the installer does not manage keep their existing setting.
        Assert.Contains("\"bildirim_dakika\": 15", metin);

        // Verilen anahtar eskisinin yerine buyuk harfle yazilir.
        Kurulum.Kurulum.AyarlariYaz(yol, new Secenekler { Veri = klasor, LisansAnahtari = " tsg-yeni " });
        Assert.Equal("TSG-YENI", Ayarlar.Oku(yol, out _).LisansAnahtar);
        Directory.Delete(klasor, true);
    }

    [Fact]
    public void YeniAyarDosyasiSablondanYazilir()
    {
        var klasor = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        var yol = Path.Combine(klasor, "ayarlar.json");

        // A new file comes from the template. A given recovery account replaces the default one,
        // and the install is not yet marked as done.
        Kurulum.Kurulum.AyarlariYaz(yol, new Secenekler { Veri = klasor, KurtarmaHesabi = "acil" });

        var ayar = Ayarlar.Oku(yol, out var hata);
        Assert.Null(hata);
        Assert.False(ayar.Kurulu);
        Assert.Equal(["acil"], ayar.MuafHesaplar);
        Assert.Contains("\"devredisi\": false", File.ReadAllText(yol));
        Directory.Delete(klasor, true);
    }
}
