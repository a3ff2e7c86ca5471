using EvleBex.Core.Koruma;
using Xunit;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;

namespace EvleBex.Tests;

public class KorumaTestleri
{
    [Fact]
    public void MuafListesiAdresVeAraliklariTanir()
    {
        // Blank entries, non-addresses, prefixes over 32, non-numeric prefixes and the IPv6 range
        // are dropped from Girdiler. Kept entries are trimmed and stored as written, host bits
        // included.
        var liste = new MuafListesi([" 203.0.113.7 ", "192.168.1.77/16", "", "kotu", "10.0.0.0/33", "10.0.0.0/x", "2001:db8::/32"], false);
        Assert.Equal(["203.0.113.7", "192.168.1.77/16"], liste.Girdiler);
        // Loopback, IPv6 and unparseable inputs count as exempt, so only public IPv4 addresses can
        // ever be blocked.
        foreach (var ip in new[] { "203.0.113.7", "192.168.0.1", "192.168.255.254", "127.0.0.5", "2001:db8::5", "kotu" })
            Assert.True(liste.Muaf(ip), ip);
        foreach (var ip in new[] { "192.169.0.1", "203.0.113.8", "10.0.0.1", "8.8.8.8" })
            Assert.False(liste.Muaf(ip), ip);

        liste.Ekle("198.51.100.9/32");
        Assert.True(liste.Muaf("198.51.100.9"));
        Assert.False(liste.Muaf("198.51.100.8"));
        // A /0 range covers every IPv4 address.
        liste.Ekle("0.0.0.0/0");
        Assert.True(liste.Muaf("8.8.8.8"));
    }

    [Fact]
    public void YerelAglarMuafTutulur()
    {
        var aglar = MuafListesi.YerelAglar();
        Assert.All(aglar, a => Assert.Matches(@"^\d+\.\d+\.\d+\.\d+/\d+$", a));
        // Passing true adds YerelAglar, so with no other entries Girdiler is exactly that list.
        var liste = new MuafListesi([], true);
        Assert.Equal(aglar, liste.Girdiler);
        // The network address of each range must itself match.
        Assert.All(aglar, a => Assert.True(liste.Muaf(a.Split('/')[0])));
    }

    [Fact]
    public void UlkeTablosuAdresiUlkeyeCevirir()
    {
        // This count is pinned and must change whenever the country block table changes.
        Assert.Equal(334305, UlkeBulucu.BlokSayisi);
        Assert.Equal("US - ABD", UlkeBulucu.Metin("8.8.8.8"));
        Assert.Equal("TR - Türkiye", UlkeBulucu.Metin("193.140.100.1"));
        Assert.Equal("AU - Avustralya", UlkeBulucu.Metin("1.1.1.1"));
        // Private, loopback, IPv6 and unparseable addresses all map to "-".
        foreach (var ip in new[] { "127.0.0.1", "10.0.0.1", "::1", "2001:4860::8888", "yok" })
            Assert.Equal("-", UlkeBulucu.Metin(ip));
    }

    [Fact]
    public void EngelSatiriDurumu()
    {
        var simdi = DateTimeOffset.Now;
        // With no Engellendi time, the row is only being watched and has no remaining time.
        var izlenen = new EngelSatiri("1.2.3.4", simdi, simdi, 2, null, null, "ali");
        Assert.False(izlenen.Engelli);
        Assert.Equal(("izleniyor", ""), (izlenen.Durum, izlenen.KalanSure));
        var kalici = izlenen with { Engellendi = simdi };
        Assert.True(kalici.Kalici);
        Assert.Equal(("kalıcı engel", "-"), (kalici.Durum, kalici.KalanSure));
        // 150 s shows as "2 dk", so a partial minute is not rounded up.
        var sureli = kalici with { Bitis = simdi.AddSeconds(150) };
        Assert.False(sureli.Kalici);
        Assert.Equal(("engelli", "2 dk"), (sureli.Durum, sureli.KalanSure));
        Assert.Equal("bitti", (sureli with { Bitis = simdi.AddSeconds(-1) }).KalanSure);
    }

    /// <summary>
    /// Queued attempts are handed out once and then cleared, like a source that returns only new
    /// events.
    /// </summary>
    private sealed class Kaynak() : OlayKaynagi(_ => { })
    {
        public readonly List<BasarisizGiris> Sira = [];
        public override IReadOnlyList<BasarisizGiris> Yenileri() { var l = Sira.ToList(); Sira.Clear(); return l; }
    }

    /// <summary>
    /// Son stays null until the firewall is first synced. Sil sets it to empty, so Assert.Null and
    /// Assert.Empty tell "never synced" from "cleared".
    /// </summary>
    private sealed class Duvar() : GuvenlikDuvari(_ => { })
    {
        public IReadOnlyList<string>? Son;
        public override bool Esitle(IReadOnlyList<string> adresler) { Son = adresler; return true; }
        public override void Sil() => Son = [];
    }

    private readonly Ayarlar _ayar = Gecici.Ayar();
    private readonly Kaynak _kaynak = new();
    private readonly Duvar _duvar = new();
    private readonly DateTimeOffset _t = DateTimeOffset.Now;

    public KorumaTestleri()
    {
        _ayar.BasarisizEsik = 3;
        _ayar.SayimDakika = 10;
        _ayar.EngelDakika = 30;
        // The local-network exemption is off, so 10.x addresses are exempt only through
        // MuafAdresler.
        _ayar.YerelAgiMuafTut = false;
        _ayar.MuafAdresler = ["10.0.0.0/8"];
    }

    private void Dene(string adres, string kullanici, int dakika) =>
        _kaynak.Sira.Add(new BasarisizGiris(adres, kullanici, _t.AddMinutes(dakika), 10, "parola yanlış"));

    [Fact]
    public void PencereIcindeEsikEngellerSuresiDoluncaAcar()
    {
        using var depo = KullaniciDeposu.Ac(_ayar);
        var kalkan = new SaldiriKalkani(_ayar, depo, _ => { }, _duvar, _kaynak);
        Dene("203.0.113.9", "ali", 0);
        Dene("203.0.113.9", "ali", 1);
        for (int i = 0; i < 5; i++) Dene("10.1.2.3", "ali", 1);
        kalkan.Denetle(_t.AddMinutes(1));
        // Two attempts are below the threshold of 3, so the firewall is not touched at all.
        Assert.Null(_duvar.Son);

        // 12. dakikada pencere yeniden baslar; 3 deneme esige ulasir.
        foreach (var dk in new[] { 12, 13, 14 }) Dene("203.0.113.9", dk == 14 ? "veli" : "ali", dk);
        kalkan.Denetle(_t.AddMinutes(14));
        Assert.Equal(["203.0.113.9"], _duvar.Son);
        var engel = depo.Engeller(10).Single();
        // Users are joined in first-seen order. All 5 attempts stay stored, but only the 3 inside
        // the window count.
        Assert.Equal((3, "ali,veli", false), (engel.Deneme, engel.Kullanicilar, engel.Kalici));
        Assert.Equal((5, 0), (depo.DenemeKaydiSayisi("203.0.113.9"), depo.DenemeKaydiSayisi("10.1.2.3")));

        // The block set at minute 14 lasts 30 minutes, so by minute 45 it has ended and the
        // firewall list is emptied.
        kalkan.Denetle(_t.AddMinutes(45));
        Assert.Empty(_duvar.Son);
        Assert.False(depo.Engeller(10).Single().Engelli);
    }

    [Fact]
    public void ElleVeKaliciEngelBakimVeTemizlik()
    {
        _ayar.EngelDakika = 0;
        using var depo = KullaniciDeposu.Ac(_ayar);
        var kalkan = new SaldiriKalkani(_ayar, depo, _ => { }, _duvar, _kaynak);
        kalkan.ElleEngelle("198.51.100.7", _t, kalici: true);
        kalkan.ElleEngelle("198.51.100.8", _t, kalici: false);
        // An exempt address is never pushed to the firewall, even when blocked by hand as
        // permanent.
        kalkan.ElleEngelle("10.0.0.5", _t, kalici: true);
        Assert.Equal(["198.51.100.8", "198.51.100.7"], _duvar.Son!.OrderByDescending(a => a));

        for (int i = 0; i < 3; i++) Dene("192.0.2.1", "x", 0);
        kalkan.Denetle(_t.AddMinutes(2));
        // The non-permanent manual block is gone two minutes later, while the permanent one and
        // the new automatic one remain.
        Assert.Equal(["198.51.100.7", "192.0.2.1"], _duvar.Son!.OrderByDescending(a => a));
        Assert.All(depo.AcikEngeller(_t.AddYears(1), 10), e => Assert.True(e.Kalici));

        kalkan.EngeliKaldir("198.51.100.7", _t);
        Assert.Equal(["192.0.2.1"], _duvar.Son);

        // This record is 40 days old. Bakim removes it, leaving the 3 recent ones.
        depo.DenemeKaydet("192.0.2.1", "x", 3, "eski", null, _t.AddDays(-40));
        kalkan.Bakim(_t);
        Assert.Equal(3, depo.DenemeKaydiSayisi(null));
        Assert.Equal((3, 2), depo.KorumaTemizle(_t.AddMinutes(2), engelleriKaldir: false));
        Assert.Equal(["192.0.2.1"], depo.Engeller(10).Select(e => e.Adres));

        // When protection is disabled, starting up clears the firewall rules through Sil.
        new SaldiriKalkani(_ayar, depo, _ => { }, _duvar, _kaynak, etkin: () => false).Baslarken(_t);
        Assert.Empty(_duvar.Son);
    }
}
