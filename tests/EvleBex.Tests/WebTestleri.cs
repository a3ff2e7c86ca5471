using EvleBex.Core;
using EvleBex.Core.Oturumlar;
using EvleBex.Core.Web;
using Xunit;

namespace EvleBex.Tests;

public class WebTestleri
{
    /// <summary>
    /// A fixed start time keeps token lifetimes deterministic.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2024, 5, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The default user has a domain prefix, while tokens are opened for plain "ali".
    /// </summary>
    static OturumBilgisi O(uint kimlik, string kullanici = "ALAN\\ali", OturumDurumu durum = OturumDurumu.Aktif, int kopukDk = 0)
        => new(kimlik, kullanici, durum, TimeSpan.Zero, TimeSpan.FromMinutes(kopukDk));

    [Fact]
    public void PortalIziYeniOturumuSekmeyeBaglar()
    {
        var iz = new PortalOturumIzi();
        var jeton = iz.Ac("ali", [O(3), O(9, "veli")], T0);
        Assert.Matches("^[0-9a-f]{32}$", jeton);

        // 3 existed at opening, and 7 and 8 are both new, so it cannot decide.
        Assert.False(iz.Ogren(jeton, [O(3), O(7), O(8)], out _, out var durum));
        Assert.Equal("2 aday (kullanicinin oturumlari: 3,7,8; acilistan onceki: 3; acilista kopuk olanlar: yok; baska sekmelerin: yok)", durum);
        // 8 is gone and 9 belongs to another user, so 7 is the only candidate.
        Assert.True(iz.Ogren(jeton, [O(3), O(7), O(9, "veli")], out var kimlik, out durum));
        Assert.Equal((7u, "ogrenildi"), (kimlik, durum));
        // Asking again returns false but still gives the known session.
        Assert.False(iz.Ogren(jeton, [O(7)], out kimlik, out durum));
        Assert.Equal((7u, "biliniyor"), (kimlik, durum));

        // Ikinci sekme 7'yi alamaz; 8 onundur.
        var ikinci = iz.Ac("ali", [O(3)], T0);
        // 7 is taken by the first tab, which leaves 8.
        Assert.True(iz.Ogren(ikinci, [O(3), O(7), O(8)], out kimlik));
        Assert.Equal(8u, kimlik);

        // Releasing returns the bound session and forgets the token, so a second release gives
        // null.
        Assert.Equal(7u, iz.Birak(jeton));
        Assert.Null(iz.Birak(jeton));
        Assert.False(iz.Ogren("yok", [O(7)], out _, out durum));
        Assert.Equal("jeton yok", durum);
    }

    [Fact]
    public void PortalIziKopukOturumaGeriBaglanirVeEskiyiUnutur()
    {
        var iz = new PortalOturumIzi();
        // A token passed in is used as is.
        var jeton = iz.Ac("ali", [O(5, durum: OturumDurumu.Kopuk)], T0, "sabit");
        Assert.Equal("sabit", jeton);
        // A disconnected session is not bound until it reconnects.
        Assert.False(iz.Ogren(jeton, [O(5, durum: OturumDurumu.Kopuk)], out _));
        Assert.True(iz.Ogren(jeton, [O(5)], out var kimlik, out var durum));
        Assert.Equal((5u, "geri baglanildi"), (kimlik, durum));

        // 4 minutes is under the 5-minute limit; 6 minutes is over it.
        Assert.Empty(iz.KopukKalanlar([O(5, durum: OturumDurumu.Kopuk, kopukDk: 4)], TimeSpan.FromMinutes(5)));
        Assert.Equal([5u], iz.KopukKalanlar([O(5, durum: OturumDurumu.Kopuk, kopukDk: 6)], TimeSpan.FromMinutes(5)));
        // Reporting a session as left disconnected also drops the tab bound to it.
        Assert.Equal(0, iz.Sayi);

        iz.Ac("ali", [], T0);
        // Opening after Omur has passed removes the expired entry.
        iz.Ac("ali", [], T0 + PortalOturumIzi.Omur + TimeSpan.FromMinutes(1));
        Assert.Equal(1, iz.Sayi);

        // Closing ignores the domain prefix and letter case. Session 0 is never closable.
        Assert.True(PortalOturumIzi.Kapatilabilir([O(5, "DIGER\\Ali")], 5, "ali"));
        Assert.False(PortalOturumIzi.Kapatilabilir([O(5, "veli")], 5, "ali"));
        Assert.False(PortalOturumIzi.Kapatilabilir([O(0, "ali")], 0, "ali"));
    }

    [Fact]
    public void GirisKisitlayiciEsiktenSonraEngeller()
    {
        var k = new GirisKisitlayici();
        // Limit 3 within 10 minutes, then a 15-minute block. Failures at 11, 12 and 13 block until
        // minute 28, leaving 14 minutes at minute 14.
        k.Basarisiz("1.2.3.4", 3, 10, 15, T0);
        k.Basarisiz("1.2.3.4", 3, 10, 15, T0.AddMinutes(11));   // ilki pencereden cikti
        k.Basarisiz("1.2.3.4", 3, 10, 15, T0.AddMinutes(12));
        Assert.False(k.Engelli("1.2.3.4", T0.AddMinutes(12), out _));
        k.Basarisiz("1.2.3.4", 3, 10, 15, T0.AddMinutes(13));
        Assert.True(k.Engelli("1.2.3.4", T0.AddMinutes(14), out var kalan));
        Assert.Equal(TimeSpan.FromMinutes(14), kalan);
        Assert.False(k.Engelli("1.2.3.4", T0.AddMinutes(28), out _));
        Assert.False(k.Engelli("5.6.7.8", T0, out _));

        // With a zero window and zero block, one failure still blocks for one minute.
        k.Basarisiz("5.6.7.8", 1, 0, 0, T0);
        Assert.True(k.Engelli("5.6.7.8", T0, out kalan));
        Assert.Equal(TimeSpan.FromMinutes(1), kalan);
        k.Basarili("5.6.7.8");
        Assert.False(k.Engelli("5.6.7.8", T0, out _));
        // A limit of 0 turns blocking off.
        k.Basarisiz("9.9.9.9", 0, 10, 15, T0);
        Assert.False(k.Engelli("9.9.9.9", T0, out _));
    }

    [Fact]
    public void YerelAdreslerTaninir()
    {
        // Loopback, private and link-local ranges, IPv4-mapped forms included. 172.32.x lies
        // outside the private 172.16/12 range.
        foreach (var ip in new[] { "127.0.0.1", "::1", "10.1.2.3", "172.31.255.1", "192.168.1.5", "169.254.0.9", "::ffff:192.168.1.5", "fe80::1" })
            Assert.True(GirisKisitlayici.YerelMi(ip), ip);
        foreach (var ip in new[] { "8.8.8.8", "172.32.0.1", "2001:db8::1", "::ffff:8.8.8.8", "", "x" })
            Assert.False(GirisKisitlayici.YerelMi(ip), ip);
    }

    [Fact]
    public void RdpDosyasiUygulamayiAcar()
    {
        // CR and LF in the name each become a space, so no extra RDP line can be injected. The
        // trailing newline is removed from the user name.
        var uyg = new Uygulama("Muhasebe\r\nfull address:s:kotu", "muh");
        var rdp = RdpDosyasi.Uret("ts.ornek.com", uyg, "ALAN\\ali\n", 3390, "gw.ornek.com");
        Assert.StartsWith("full address:s:ts.ornek.com\r\nserver port:i:3390\r\nremoteapplicationmode:i:1\r\n"
            + "remoteapplicationname:s:Muhasebe  full address:s:kotu\r\nremoteapplicationprogram:s:||muh\r\nalternate shell:s:||muh\r\n", rdp);
        Assert.Contains("\r\nusername:s:ALAN\\ali\r\nprompt for credentials:i:1\r\n", rdp);
        // Gateway lines are written only when a gateway is given.
        Assert.EndsWith("gatewayhostname:s:gw.ornek.com\r\ngatewayusagemethod:i:1\r\ngatewaycredentialssource:i:4\r\ngatewayprofileusagemethod:i:1\r\n", rdp);

        var yalin = RdpDosyasi.Uret("ts", new Uygulama("A", "a"));
        Assert.Contains("server port:i:3389\r\n", yalin);
        Assert.DoesNotContain("username", yalin);
        Assert.DoesNotContain("gateway", yalin);

        // Slash and colon become hyphens and the name is trimmed. A blank name falls back to the
        // second value.
        Assert.Equal("Ana-Defter-2024 v2.rdp", RdpDosyasi.DosyaAdi(new Uygulama(" Ana/Defter:2024 v2", "x")));
        Assert.Equal("takma.rdp", RdpDosyasi.DosyaAdi(new Uygulama("  ", "takma")));
    }

    [Fact]
    public async Task DisAdresCozulur()
    {
        // Accepts plain text or JSON with an "ip" string, trimmed and normalized (2001:0db8 gives
        // 2001:db8). Anything else, or overlong input, gives null.
        Assert.Equal("203.0.113.5", DisAdres.Coz(" 203.0.113.5\r\n"));
        Assert.Equal("2001:db8::1", DisAdres.Coz("""{"ip":" 2001:0db8::1 ","ulke":"TR"}"""));
        foreach (var kotu in new[] { null, "", "merhaba", """{"ip":5}""", """{"adres":"1.2.3.4"}""", "{bozuk", "1.2.3.4" + new string(' ', 4100) + "x" })
            Assert.Null(DisAdres.Coz(kotu!));

        var y = new Yanitlayici(_ => Yanitlayici.Metin("""{"ip":"198.51.100.7"}"""));
        // The address is trimmed before the request. A transport exception gives null, not an
        // error.
        Assert.Equal("198.51.100.7", await DisAdres.BulAsync(" https://ip.test/ ", new HttpClient(y)));
        Assert.Equal("https://ip.test/", y.Istekler[0].RequestUri!.ToString());
        Assert.Null(await DisAdres.BulAsync("https://ip.test/", new HttpClient(new Yanitlayici(_ => throw new HttpRequestException()))));
    }

    [Fact]
    public void DosyaKapisiYeniDosyalariBirKezVerir()
    {
        var klasor = Gecici.Klasor();
        // File times are set relative to this moment. The gate is opened at the same moment.
        var an = DateTimeOffset.UtcNow.AddHours(-1);
        string Yaz(string ad, double dakika, string icerik = "x")
        {
            var yol = Path.Combine(klasor, ad);
            Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
            File.WriteAllText(yol, icerik);
            File.SetLastWriteTimeUtc(yol, an.UtcDateTime.AddMinutes(dakika));
            return yol;
        }
        var rapor = Yaz("rapor.xlsx", 10);
        Yaz("alt/derin.pdf", 20);
        // Written before opening, so it is never offered.
        Yaz("eski.txt", -1);
        // Lock files, hidden files, partial downloads and empty files are all skipped.
        Yaz("~$kilit.docx", 5);
        Yaz(".gizli", 5);
        Yaz("indirme.crdownload", 5);
        Yaz("bos.txt", 5, "");
        // At simdi this file is one second old, too fresh. Two seconds later it is delivered.
        Yaz("taze.txt", 30 - 1 / 60.0);

        var kapi = new DosyaKapisi();
        // A blank token is refused. A missing folder in the list is tolerated.
        Assert.False(kapi.Ac(" ", "ayse", [klasor], an));
        Assert.True(kapi.Ac("j", "ALAN\\ayse", [klasor, Path.Combine(klasor, "yok")], an));
        // True only on the first ask.
        Assert.True(kapi.IlkSoru("j"));
        Assert.False(kapi.IlkSoru("j"));
        var simdi = an.AddMinutes(30);
        Assert.Null(kapi.Siradaki("j", "veli", simdi));

        var ilk = kapi.Siradaki("j", "ayse", simdi)!.Value;
        Assert.Equal("rapor.xlsx", ilk.Ad);
        // A path is given only to the owner, and only once.
        Assert.Null(kapi.Yol("j", "veli", ilk.Kimlik));
        Assert.Equal(Path.GetFullPath(rapor), kapi.Yol("j", "ayse", ilk.Kimlik));
        Assert.Null(kapi.Yol("j", "ayse", ilk.Kimlik));
        Assert.Equal("derin.pdf", kapi.Siradaki("j", "ayse", simdi)?.Ad);
        Assert.Null(kapi.Siradaki("j", "ayse", simdi));

        // Degisen dosya yeniden gonderilir; taze olan durulunca gelir.
        Yaz("rapor.xlsx", 25);
        Assert.Equal("rapor.xlsx", kapi.Siradaki("j", "ayse", simdi)?.Ad);
        Assert.Equal("taze.txt", kapi.Siradaki("j", "ayse", simdi.AddSeconds(2))?.Ad);
        kapi.Kapat("j");
        Assert.Equal(0, kapi.Sayi);
        Directory.Delete(klasor, true);
    }

    [Fact]
    public void MarkaLogosuVeriAdresiOlarakOnbellekten()
    {
        var klasor = Gecici.Klasor();
        var logo = Path.Combine(klasor, "logo.PNG");
        File.WriteAllBytes(logo, [1, 2, 3]);
        var zaman = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(logo, zaman);
        // The cache is static and shared across tests.
        Marka.OnbellegiBosalt();

        // The path is trimmed and the extension is matched ignoring case. Bytes 1,2,3 encode to
        // "AQID".
        var veri = Marka.Logo(" " + logo + " ");
        Assert.Equal("data:image/png;base64,AQID", veri);
        File.WriteAllBytes(logo, [4, 5, 6]);
        File.SetLastWriteTimeUtc(logo, zaman);
        // Same write time means a cache hit, even though the content changed.
        Assert.Same(veri, Marka.Logo(logo));
        File.SetLastWriteTimeUtc(logo, zaman.AddMinutes(1));
        Assert.Equal("data:image/png;base64,BAUG", Marka.Logo(logo));

        var svg = Path.Combine(klasor, "a.svg");
        File.WriteAllText(svg, "<svg/>");
        Assert.StartsWith("data:image/svg+xml;base64,", Marka.Logo(new EvleBex.Core.Ayar.Ayarlar { WebLogo = svg }));

        var bmp = Path.Combine(klasor, "a.bmp");
        File.WriteAllBytes(bmp, [1]);
        var bos = Path.Combine(klasor, "bos.gif");
        File.WriteAllBytes(bos, []);
        var buyuk = Path.Combine(klasor, "buyuk.jpg");
        File.WriteAllBytes(buyuk, new byte[Marka.AzamiBayt + 1]);
        var sinir = Path.Combine(klasor, "sinir.jpg");
        // Exactly AzamiBayt is accepted; one byte more is refused.
        File.WriteAllBytes(sinir, new byte[Marka.AzamiBayt]);
        Assert.Null(Marka.Sorun(sinir));
        foreach (var (yol, sorun) in new[]
        {
            (Path.Combine(klasor, "yok.png"), "Dosya bulunamadı."),
            (bmp, "Bu dosya türü kullanılamıyor; PNG, JPG, GIF, WEBP ya da SVG seçin."),
            (bos, "Dosya boş."),
            (buyuk, "Dosya çok büyük; en çok 512 KB olabilir."),
        })
        {
            Assert.Equal(sorun, Marka.Sorun(yol));
            Assert.Null(Marka.Logo(yol));
        }
        Assert.Null(Marka.Logo((string?)null));
        // A blank path reports no problem.
        Assert.Null(Marka.Sorun(" "));
        Directory.Delete(klasor, true);
    }

    [Fact]
    public void DilTarayicidanSecilir()
    {
        // The highest q wins: tr 0.8 beats en 0.7, and de is not offered.
        Assert.Equal("tr", Dil.Tarayicidan("de-DE,de;q=0.9,en;q=0.7,tr-TR;q=0.8", "en"));
        // On equal q, the entry listed first wins over the default.
        Assert.Equal("en", Dil.Tarayicidan("en;q=0.5, tr;q=0.5", "tr"));
        Assert.Equal("en", Dil.Tarayicidan("*, ;q=1, en-GB;q=abc, tr;q=0.9", "tr"));
        // No supported language gives the default, trimmed and lowercased.
        Assert.Equal("en", Dil.Tarayicidan("fr, de", " EN "));
        Assert.Equal("tr", Dil.Tarayicidan(null, "tr"));
        // An overlong header is ignored.
        Assert.Equal("tr", Dil.Tarayicidan(new string(' ', 512) + "en", "tr"));
        Assert.Equal("External address: 1.2.3.4", Dil.Cevir(" EN", "Dış adres: {0}", "1.2.3.4"));
        Assert.Equal("Dış adres: 1.2.3.4", Dil.Cevir("tr", "Dış adres: {0}", "1.2.3.4"));
        // Text with no translation is returned unchanged.
        Assert.Equal("Sözlükte yok", Dil.Cevir("en", "Sözlükte yok"));
    }
}
