using System.Net;
using EvleBex.Core.Depo;
using EvleBex.Core.Lisans;
using Xunit;

namespace EvleBex.Tests;

public class LisansTestleri
{
    /// <summary>Her istegi geri ceviren lisans sunucusu.</summary>
    private sealed class Reddeden : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage istek, CancellationToken iptal) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("red") });
    }

    [Fact]
    public async Task DenemeBitinceKararLisanssizGecireGore()
    {
        var ayar = Gecici.Ayar();
        using var depo = KullaniciDeposu.Ac(ayar);
        using var yonetici = new LisansYonetici(ayar, depo, new LisansIstemci(new HttpClient(new Reddeden()),
            "https://lisans.example/", ayar.AcikAnahtar, new LisansOnbellek(ayar.Yol("lisans.imzali")), true), true);
        var sonuc = await yonetici.DogrulaAsync();
        Assert.False(sonuc.Calisabilir);
        Assert.True(yonetici.YeniKullaniciEklenebilir(out var sebep) && sebep is null);

        Assert.Equal(new GirisKarari(GirisEylem.Sor, "Deneme sürümü - 14 gün kaldı."), yonetici.Karar());
        // Deneme bitmis gorunur: gorulen en gec an geri gelmez.
        var bitti = yonetici.Deneme(DateTimeOffset.Now.AddDays(15));
        Assert.False(bitti.Gecerli);
        Assert.Equal(GirisEylem.Atla, yonetici.Karar().Eylem);
        ayar.LisanssizGecir = false;
        Assert.Equal(GirisEylem.Engelle, yonetici.Karar().Eylem);

        // Yeniden kurulan deneme de bitmistir; kurcalanan kayit sureyi uzatmaz.
        Assert.False(Deneme.Kur(ayar).Durum(DateTimeOffset.Now).Gecerli);
        File.WriteAllText(ayar.Yol("deneme.kayit"), "0;0");
        var durum = Deneme.Kur(ayar).Durum(DateTimeOffset.Now);
        Assert.Equal((false, 0), (durum.Gecerli, durum.KalanGun));
        Assert.Equal($"Deneme süresi {DateTime.Today:dd.MM.yyyy} tarihinde doldu.", durum.Mesaj);
    }
}
