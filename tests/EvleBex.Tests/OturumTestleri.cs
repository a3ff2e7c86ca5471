using EvleBex.Core;
using EvleBex.Core.Oturumlar;
using Xunit;
using System.IO.Compression;
using EvleBex.Core.Depo;
using EvleBex.Core.Rapor;

namespace EvleBex.Tests;

public class OturumTestleri
{
    [Fact]
    public void AppSetupListesiKapiyiSonaYazar()
    {
        // This input has padding spaces, a quoted old path, an empty item, and an unquoted path in
        // other letter case that carries an argument.
        const string simdiki = " userinit.exe ,\"C:\\Eski\\EvleBex.Kapi.exe\",, c:\\x\\evlebex.kapi.exe /a ,diger.exe";
        // Every existing gate entry is removed whatever its folder, case or arguments. The new
        // path is quoted and appended last, items are trimmed, and empties are dropped.
        Assert.Equal("userinit.exe,diger.exe,\"C:\\Yeni\\EvleBex.Kapi.exe\"", AppSetupListesi.Duzenle(simdiki, "C:\\Yeni\\EvleBex.Kapi.exe"));
        // A blank path only removes gate entries.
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

        // 4000 lines of about 604 bytes each push the file over its limit. The next write keeps
        // the last 2000 lines plus the new one, which makes 2001.
        File.WriteAllLines(yol, Enumerable.Range(0, 4000).Select(i => i + new string('.', 600)));
        gunluk.Yaz("son");
        satirlar = File.ReadAllLines(yol);
        Assert.Equal(2001, satirlar.Length);
        Assert.StartsWith("2000.", satirlar[0]);
        Assert.EndsWith(" son", satirlar[^1]);
        Directory.Delete(Path.GetDirectoryName(yol)!, true);
    }

    [Fact]
    public void OturumVeEtkinlikKayitlariRaporlanir()
    {
        var ayar = Gecici.Ayar();
        ayar.GunlukHedefDakika = 60;
        using var depo = KullaniciDeposu.Ac(ayar);
        var t = new DateTimeOffset(DateTime.Today.AddHours(9));
        depo.OturumAc("eski", 9, t.AddHours(-1));
        var kayitci = new OturumKayitci(depo);
        // A session left open from before startup is closed at t, so "eski" ends up with 60
        // minutes.
        kayitci.Baslarken(t);

        // Ahmet 30 dk calisir, 10 dk bosta kalir, 10 dk kopuk durur, sonra oturum duser; 0. oturum sayilmaz.
        for (int dk = 0; dk <= 50; dk++)
        {
            var tur = dk < 30 ? "calisma" : dk < 40 ? "bosta" : "kopuk";
            // Session 0 is ignored. The empty list at minute 50 ends Ahmet's session.
            OturumBilgisi[] liste = dk == 50 ? [] :
            [
                new(2, "FIRMA\\Ahmet", tur == "kopuk" ? OturumDurumu.Kopuk : OturumDurumu.Aktif,
                    TimeSpan.FromMinutes(tur == "bosta" ? 10 : 0), TimeSpan.Zero),
                new(0, "", OturumDurumu.Aktif, TimeSpan.Zero, TimeSpan.Zero),
            ];
            kayitci.Denetle(liste, t.AddMinutes(dk));
            if (dk < 50) depo.EtkinlikEkle("FIRMA\\Ahmet", tur, t.AddMinutes(dk));
        }

        var oturumlar = depo.Oturumlar(t.AddHours(-2), t.AddHours(1));
        // The domain part is stripped and the name lowercased, so "FIRMA\Ahmet" is stored as
        // "ahmet".
        Assert.Equal(["eski", "ahmet"], oturumlar.Select(o => o.Kullanici));
        // Session counters come from polls, while the activity report below uses the EtkinlikEkle
        // rows. That is why work is 29 here and 30 there.
        Assert.Equal((60, 50, 29, 10, 10), (oturumlar[0].BagliDakika, oturumlar[1].BagliDakika,
            oturumlar[1].Calisma, oturumlar[1].Bosta, oturumlar[1].Kopuk));
        var ozet = depo.Kullanim(t.AddHours(1));
        // Connected time adds up across sessions: 60 + 50 = 110 minutes.
        Assert.Equal((true, 2, 2, 110), (ozet.Dolu, ozet.Oturum, ozet.Kisi, ozet.BagliDakika));

        var satir = depo.EtkinlikRaporu(t, t.AddHours(1)).Single();
        Assert.Equal((30, 10, 10, 1, 75), (satir.Calisma, satir.Bosta, satir.Kopuk, satir.Gun, satir.Yuzde));
        // Fark(60) is 30 worked minutes minus the 60-minute daily target, which is -30.
        Assert.Equal(("0 sa 30 dk", "-0 sa 30 dk"), (satir.CalismaMetni, KullaniciDeposu.EtkinlikSatiri.SureMetni(satir.Fark(60))));

        var yol = ayar.Yol("rapor.xlsx");
        Assert.Equal(2, new KullanimRaporu(ayar, depo).ExcelYaz(yol, t.AddHours(-2), t.AddHours(1)));
        using var zip = new ZipArchive(File.OpenRead(yol));
        Assert.Equal(3, zip.Entries.Count(e => e.FullName.StartsWith("xl/worksheets/")));
        using var gunluk = new StreamReader(zip.GetEntry("xl/worksheets/sheet2.xml")!.Open());
        Assert.Contains(">eksik<", gunluk.ReadToEnd());
    }

    [Fact]
    public void AyniNumarayiAlanYeniKullaniciYeniKayitAcar()
    {
        using var depo = KullaniciDeposu.Ac(Gecici.Ayar());
        var t = new DateTimeOffset(DateTime.Today.AddHours(9));
        var kayitci = new OturumKayitci(depo);
        // Ahmet iki denetim arasinda cikar, Mehmet ayni 2. oturum numarasiyla girer.
        for (int dk = 0; dk <= 20; dk++)
            kayitci.Denetle([new(2, dk < 10 ? "ahmet" : "mehmet", OturumDurumu.Aktif, TimeSpan.Zero, TimeSpan.Zero)], t.AddMinutes(dk));

        // Reusing a session number under a new user closes the old record at the poll that first
        // sees the new user. Mehmet's record stays open.
        var oturumlar = depo.Oturumlar(t, t.AddHours(1));
        Assert.Equal([("ahmet", t.AddMinutes(10), 9), ("mehmet", (DateTimeOffset?)null, 10)],
            oturumlar.Select(o => (o.Kullanici, o.Bitis, o.Calisma)));
    }
}
