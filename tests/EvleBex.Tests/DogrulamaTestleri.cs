using System.Text;
using System.Text.RegularExpressions;
using EvleBex.Core.Dogrulama;
using Xunit;

namespace EvleBex.Tests;

public class DogrulamaTestleri
{
    // RFC 6238 Ek B, SHA-1 anahtari; 8 haneli vektorlerin son 6 hanesi
    static readonly string Gizli = Totp.Base32Kodla(Encoding.ASCII.GetBytes("12345678901234567890"));

    [Fact]
    public void TotpRfc6238VektorleriniVerir()
    {
        Assert.Equal("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", Gizli);
        // Base32Coz must accept lowercase input and read back what GizliGoster displays, so shown
        // secrets can be typed back in either case.
        Assert.Equal(Encoding.ASCII.GetBytes("12345678901234567890"), Totp.Base32Coz(Totp.GizliGoster(Gizli).ToLowerInvariant()));
        var vektorler = new (long Zaman, string Kod)[]
        {
            (59, "287082"), (1111111109, "081804"), (1111111111, "050471"),
            (1234567890, "005924"), (2000000000, "279037"), (20000000000, "353130"),
        };
        // Kod takes a step counter, not seconds. For example, with the 30-second period that Adres
        // advertises, 59 s is step 1 and 1111111109 s is step 37037036.
        foreach (var (zaman, kod) in vektorler)
            Assert.Equal(kod, Totp.Kod(Gizli, zaman / Totp.Aralik));
    }

    [Fact]
    public void TotpYalnizBirAdimKaymayiKabulEder()
    {
        var an = DateTimeOffset.FromUnixTimeSeconds(1111111109);
        long adim = 1111111109 / Totp.Aralik;
        // Whitespace inside the typed code is ignored. Codes one step either side of the current
        // step are accepted, and two steps away are not.
        Assert.True(Totp.Dogrula(Gizli, "081 804", an));
        Assert.True(Totp.Dogrula(Gizli, Totp.Kod(Gizli, adim - 1), an));
        Assert.True(Totp.Dogrula(Gizli, Totp.Kod(Gizli, adim + 1), an));
        Assert.False(Totp.Dogrula(Gizli, Totp.Kod(Gizli, adim - 2), an));
        Assert.False(Totp.Dogrula(Gizli, Totp.Kod(Gizli, adim + 2), an));
        // Exactly six digits are required, so a code that lost its leading zero is rejected rather
        // than padded.
        Assert.False(Totp.Dogrula(Gizli, "81804", an));
        Assert.False(Totp.Dogrula(Gizli, " ", an));
    }

    [Fact]
    public void TotpGizliVeAdresUretir()
    {
        var gizli = Totp.GizliUret();
        Assert.Matches("^[A-Z2-7]{32}$", gizli);
        // 32 Base32 characters at 5 bits each give 160 bits, which is 20 bytes.
        Assert.Equal(20, Totp.Base32Coz(gizli).Length);
        // Issuer and account are percent-encoded: the space becomes %20 and @ becomes %40. The
        // issuer appears both in the label and as a parameter.
        Assert.Equal("otpauth://totp/Ornek%20Yazilim:ali%40ornek.com?secret=" + gizli
            + "&issuer=Ornek%20Yazilim&algorithm=SHA1&digits=6&period=30", Totp.Adres("Ornek Yazilim", "ali@ornek.com", gizli));
    }

    [Fact]
    public void YedekKodlarBicimliVeSadelesir()
    {
        var kodlar = YedekKodlar.Uret();
        Assert.Equal(YedekKodlar.VarsayilanAdet, kodlar.Count);
        // The alphabet leaves out I, O, 0 and 1, and each code is two groups of four joined by a
        // dash.
        Assert.All(kodlar, k => Assert.Matches("^[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}$", k));
        Assert.Equal(kodlar.Count, kodlar.Distinct().Count());
        Assert.Throws<ArgumentOutOfRangeException>(() => YedekKodlar.Uret(0));
        Assert.Equal("ABCD2345", YedekKodlar.Sadelestir(" abcd - 2345\t"));
        // Null input gives an empty string instead of throwing.
        Assert.Equal("", YedekKodlar.Sadelestir(null!));
    }

    [Fact]
    public void GeciciKodAltiHaneVeNumaraGizlenir()
    {
        Assert.Matches(new Regex(@"^\d{6}$"), GeciciKod.Uret());
        Assert.Equal("********4567", GeciciKod.TelefonGizle("+90 (532) 123-45-67"));
        Assert.Equal("***", GeciciKod.TelefonGizle("12-3"));
    }

    [Fact]
    public void OzetTuzluUretilirVeDogrulanir()
    {
        var kayit = Ozet.Uret("ABCD2345");
        Assert.StartsWith("pbkdf2$100000$", kayit);
        Assert.NotEqual(kayit, Ozet.Uret("ABCD2345"));
        Assert.True(Ozet.Dogrula(" ABCD2345 ", kayit));
        Assert.False(Ozet.Dogrula("ABCD2346", kayit));
    }

    [Fact]
    public void OzetBozukKaydiReddeder()
    {
        Assert.False(Ozet.Dogrula("a", ""));
        Assert.False(Ozet.Dogrula("a", "sha1$1$AAAA$AAAA"));
        Assert.False(Ozet.Dogrula("a", "pbkdf2$x$AAAA$AAAA"));
        Assert.False(Ozet.Dogrula("a", "pbkdf2$1$!!!$AAAA"));
        Assert.False(Ozet.Dogrula("a", "pbkdf2$1$AAAA"));
    }
}
