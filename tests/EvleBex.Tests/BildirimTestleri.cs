using System.Net;
using EvleBex.Core.Ayar;
using EvleBex.Core.Bildirim;
using EvleBex.Core.Depo;
using EvleBex.Core.Lisans;
using Xunit;

namespace EvleBex.Tests;

public class BildirimTestleri
{
    static readonly SmsBilgisi Hesap = new() { Saglayici = "NetGSM", Kullanici = "8501234567", Parola = "p&ss", Baslik = "ORNEK" };
    static readonly Kullanici Ali = new() { Ad = "ali", Yontem = Yontem.Sms, Telefon = "+90 (532) 123-45-67" };

    static NetgsmGonderici Gonderici(Yanitlayici y, SmsBilgisi? hesap = null)
        => new(() => hesap ?? Hesap, new Ayarlar { Yayinci = "Ornek" }, new HttpClient(y));

    [Fact]
    public async Task NetgsmKoduGonderirNumarayiGizler()
    {
        var y = new Yanitlayici(_ => Yanitlayici.Metin("00 1234\n"));
        var sonuc = await Gonderici(y).GonderAsync(Ali, "042137");

        Assert.True(sonuc.Basarili);
        // Only the last four digits of the target are reported back.
        Assert.Equal("******4567", sonuc.Hedef);
        var adres = Uri.UnescapeDataString(y.Istekler[0].RequestUri!.AbsoluteUri);
        // Compared after unescaping. The number goes out as ten digits without the country code,
        // and the message names the publisher from the settings.
        Assert.StartsWith("https://api.netgsm.com.tr/sms/send/get/?usercode=8501234567&password=p&ss&gsmno=5321234567&message=Ornek giris kodunuz: 042137 (5 dakika gecerli)&msgheader=ORNEK", adres);
        // In the raw address the ampersand in the password must stay escaped, or it would split
        // into a separate query parameter.
        Assert.Contains("password=p%26ss", y.Istekler[0].RequestUri!.AbsoluteUri);
    }

    [Fact]
    public async Task NetgsmHatalariAnlatilir()
    {
        Assert.Equal(new GonderimSonuc(false, null, "Kullanici adi, parola ya da API erisim izni hatali."),
            await Gonderici(new Yanitlayici(_ => Yanitlayici.Metin("30"))).GonderAsync(Ali, "1"));
        // Only the first word of an unrecognised reply is quoted in the error.
        Assert.Equal("NetGSM yaniti anlasilamadi: <html>",
            (await Gonderici(new Yanitlayici(_ => Yanitlayici.Metin("<html> x"))).GonderAsync(Ali, "1")).Hata);
        Assert.Equal("SMS gonderilemedi: kopuk",
            (await Gonderici(new Yanitlayici(_ => throw new HttpRequestException("kopuk"))).GonderAsync(Ali, "1")).Hata);

        var bos = new Yanitlayici(_ => Yanitlayici.Metin("00"));
        // An account without a sender header counts as not configured.
        Assert.Equal("SMS hesabi yapilandirilmamis (ayarlar.json > sms).",
            (await Gonderici(bos, new SmsBilgisi { Saglayici = "netgsm", Kullanici = "u", Parola = "p" }).GonderAsync(Ali, "1")).Hata);
        Assert.Equal("Kullanicinin gecerli bir cep telefonu numarasi yok.",
            (await Gonderici(bos).GonderAsync(new Kullanici { Ad = "b", Telefon = "0212 123 45 67" }, "1")).Hata);
        // Both failures above stop before any request reaches the provider.
        Assert.Empty(bos.Istekler);
    }

    [Fact]
    public void NumaraDuzeltilir()
    {
        Assert.Equal("5321234567", NetgsmGonderici.NumaraDuzelt("0532 123 45 67"));
        Assert.Equal("5321234567", NetgsmGonderici.NumaraDuzelt("905321234567"));
        // After the 90 prefix only nine digits remain, so the number is rejected rather than
        // padded.
        Assert.Null(NetgsmGonderici.NumaraDuzelt("90532123456"));
        Assert.Null(NetgsmGonderici.NumaraDuzelt(null));
    }

    [Fact]
    public async Task GondericiYontemeGoreSecer()
    {
        var y = new Yanitlayici(_ => Yanitlayici.Metin("00 1"));
        var gonderici = new Gonderici([Gonderici(y)]);
        Assert.True(gonderici.Destekler(Yontem.Sms));
        Assert.False(gonderici.Destekler(Yontem.Eposta));
        Assert.True((await gonderici.GonderAsync(Ali, "1")).Basarili);
        Assert.Equal("'eposta' yontemi icin gonderici yapilandirilmamis.",
            (await gonderici.GonderAsync(new Kullanici { Ad = "c", Yontem = Yontem.Eposta }, "1")).Hata);
        // Default settings build no SMS sender, so the method is reported as unconfigured.
        Assert.Equal("'sms' yontemi icin gonderici yapilandirilmamis.",
            (await Core.Bildirim.Gonderici.Kur(new Ayarlar()).GonderAsync(Ali, "1")).Hata);
    }
}
