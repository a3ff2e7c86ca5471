using EvleBex.Core.Ayar;
using Xunit;

namespace EvleBex.Tests;

public class AyarlarTestleri
{
    [Fact]
    public void YazilanAyarlarSnakeCaseOkunur()
    {
        var klasor = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var yol = Path.Combine(klasor, "ayarlar.json");
        // A missing file still yields defaults plus an error. The data folder is taken from the
        // folder that holds the file.
        var ayar = Ayarlar.Oku(yol, out var hata);
        Assert.NotNull(hata);
        Assert.Equal(klasor, ayar.VeriKlasoru);
        ayar.LisansAnahtar = "TSG-1";
        ayar.Guncelleme = "kapali";
        ayar.MuafHesaplar = ["kurtarma"];
        ayar.Yaz(null);

        var metin = File.ReadAllText(yol);
        Assert.Contains("\"lisans_anahtar\": \"TSG-1\"", metin);
        Assert.Contains("\"muaf_hesaplar\"", metin);
        var okunan = Ayarlar.Oku(yol, out hata);
        Assert.Null(hata);
        Assert.True(okunan.Kurulu);
        // The lowercase value stored in Guncelleme is read back as the matching enum member.
        Assert.Equal(GuncellemeKipi.Kapali, okunan.GuncellemeKipi);
        Assert.Equal(Path.Combine(klasor, "lisans.imzali"), okunan.Yol("lisans.imzali"));
        Directory.Delete(klasor, true);
    }
}
