using EvleBex.Core;
using EvleBex.Core.Ayar;

namespace EvleBex.Yonetim;

internal static class Program
{
    /// <summary>
    /// Parola sorulur, sonra yonetim penceresi acilir. Kurulumun yazdigi iki komut satiri
    /// ("lisans ANAHTAR", "ekle kullanici") pencere acilinca ayni adli dugmenin isini yapar.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        var yol = Ayarlar.VarsayilanYol;
        var ayar = Ayarlar.Oku(yol);
        Dil.Ayarla(ayar.DilKodu);
        using (var parola = new ParolaPenceresi(ayar, yol, belirleme: !ParolaPenceresi.Belirlenmis(ayar)))
        {
            if (parola.ShowDialog() != DialogResult.OK) return;
        }
        var pencere = new YonetimPenceresi(yol);
        if (args is ["lisans", var anahtar]) pencere.Shown += (_, _) => pencere.AnahtarGir(anahtar);
        else if (args is ["ekle", var ad]) pencere.Shown += (_, _) => pencere.KullaniciEkle(ad);
        Application.Run(pencere);
    }
}
