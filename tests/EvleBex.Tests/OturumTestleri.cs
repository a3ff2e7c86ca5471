using EvleBex.Core;
using EvleBex.Core.Oturumlar;
using Xunit;

namespace EvleBex.Tests;

public class OturumTestleri
{
    [Fact]
    public void AppSetupListesiKapiyiSonaYazar()
    {
        const string simdiki = " userinit.exe ,\"C:\\Eski\\EvleBex.Kapi.exe\",, c:\\x\\evlebex.kapi.exe /a ,diger.exe";
        Assert.Equal("userinit.exe,diger.exe,\"C:\\Yeni\\EvleBex.Kapi.exe\"", AppSetupListesi.Duzenle(simdiki, "C:\\Yeni\\EvleBex.Kapi.exe"));
        Assert.Equal("userinit.exe,diger.exe", AppSetupListesi.Duzenle(simdiki, " "));
        Assert.Equal("\"k.exe\"", AppSetupListesi.Duzenle(null, "k.exe"));
    }

    [Fact]
    public void GunlukZamanDamgaliSatirEklerVeBudar()
    {
        var yol = Path.Combine(Gecici.Klasor(), "gunluk.txt");
        var gunluk = new Gunluk(yol);
        gunluk.Yaz("bir");
        gunluk.Yaz("iki");
        var satirlar = File.ReadAllLines(yol);
        Assert.Equal(2, satirlar.Length);
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} bir$", satirlar[0]);
        Assert.EndsWith(" iki", satirlar[1]);

        File.WriteAllLines(yol, Enumerable.Range(0, 4000).Select(i => i + new string('.', 600)));
        gunluk.Yaz("son");
        satirlar = File.ReadAllLines(yol);
        Assert.Equal(2001, satirlar.Length);
        Assert.StartsWith("2000.", satirlar[0]);
        Assert.EndsWith(" son", satirlar[^1]);
        Directory.Delete(Path.GetDirectoryName(yol)!, true);
    }
}
