using EvleBex.Core.Koruma;
using Xunit;

namespace EvleBex.Tests;

public class KorumaTestleri
{
    [Fact]
    public void MuafListesiAdresVeAraliklariTanir()
    {
        var liste = new MuafListesi([" 203.0.113.7 ", "192.168.1.77/16", "", "kotu", "10.0.0.0/33", "10.0.0.0/x", "2001:db8::/32"], false);
        Assert.Equal(["203.0.113.7", "192.168.1.77/16"], liste.Girdiler);
        foreach (var ip in new[] { "203.0.113.7", "192.168.0.1", "192.168.255.254", "127.0.0.5", "2001:db8::5", "kotu" })
            Assert.True(liste.Muaf(ip), ip);
        foreach (var ip in new[] { "192.169.0.1", "203.0.113.8", "10.0.0.1", "8.8.8.8" })
            Assert.False(liste.Muaf(ip), ip);

        liste.Ekle("198.51.100.9/32");
        Assert.True(liste.Muaf("198.51.100.9"));
        Assert.False(liste.Muaf("198.51.100.8"));
        liste.Ekle("0.0.0.0/0");
        Assert.True(liste.Muaf("8.8.8.8"));
    }

    [Fact]
    public void YerelAglarMuafTutulur()
    {
        var aglar = MuafListesi.YerelAglar();
        Assert.All(aglar, a => Assert.Matches(@"^\d+\.\d+\.\d+\.\d+/\d+$", a));
        var liste = new MuafListesi([], true);
        Assert.Equal(aglar, liste.Girdiler);
        Assert.All(aglar, a => Assert.True(liste.Muaf(a.Split('/')[0])));
    }

    [Fact]
    public void UlkeTablosuAdresiUlkeyeCevirir()
    {
        Assert.Equal(334305, UlkeBulucu.BlokSayisi);
        Assert.Equal("US - ABD", UlkeBulucu.Metin("8.8.8.8"));
        Assert.Equal("TR - Türkiye", UlkeBulucu.Metin("193.140.100.1"));
        Assert.Equal("AU - Avustralya", UlkeBulucu.Metin("1.1.1.1"));
        foreach (var ip in new[] { "127.0.0.1", "10.0.0.1", "::1", "2001:4860::8888", "yok" })
            Assert.Equal("-", UlkeBulucu.Metin(ip));
    }

    [Fact]
    public void EngelSatiriDurumu()
    {
        var simdi = DateTimeOffset.Now;
        var izlenen = new EngelSatiri("1.2.3.4", simdi, simdi, 2, null, null, "ali");
        Assert.False(izlenen.Engelli);
        Assert.Equal(("izleniyor", ""), (izlenen.Durum, izlenen.KalanSure));
        var kalici = izlenen with { Engellendi = simdi };
        Assert.True(kalici.Kalici);
        Assert.Equal(("kalıcı engel", "-"), (kalici.Durum, kalici.KalanSure));
        var sureli = kalici with { Bitis = simdi.AddSeconds(150) };
        Assert.False(sureli.Kalici);
        Assert.Equal(("engelli", "2 dk"), (sureli.Durum, sureli.KalanSure));
        Assert.Equal("bitti", (sureli with { Bitis = simdi.AddSeconds(-1) }).KalanSure);
    }
}
