using System.Diagnostics;
using EvleBex.Core;
using EvleBex.Core.Oturumlar;
using EvleBex.Core.Servis;

namespace EvleBex.Kapi;

/// <summary>
/// Kapi, kullanicinin kendi oturumunda argumansiz calisir (servis ya da oturum acilis gorevi
/// baslatir). Servise oturumun durumunu sorar, gerekiyorsa kod ya da kurulum kartini gosterir;
/// gecilmeden kapanirsa oturumu kapatir. --denetim: her sey ayni, yalniz oturum kapatilmaz.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        bool denetim = args.Contains("--denetim");
        // Kullanici veri klasorune yazamaz; gunluk kullanicinin kendi klasorunde.
        var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvleBex");
        Directory.CreateDirectory(klasor);
        var gunluk = new Gunluk(Path.Combine(klasor, "kapi.log"));

        var istemci = new KapiIstemci();
        var durum = istemci.Durum();
        // Servis yoksa karar da yok; kapi zorunluysa servis kendisi uygular.
        if (!durum.Tamam)
        {
            gunluk.Yaz($"Servise ulasilamadi: {durum.Mesaj}");
            return;
        }

        switch (durum.Eylem)
        {
            case KapiEylem.Gec:
                return;
            case KapiEylem.Engelle:
                gunluk.Yaz($"Giris engellendi: {durum.Mesaj}");
                OturumuKapat(denetim, gunluk);
                return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var pencere = new KapiPenceresi(istemci, durum, gunluk);
        Application.Run(pencere);
        if (!pencere.Basarili) OturumuKapat(denetim, gunluk);
    }

    private static void OturumuKapat(bool denetim, Gunluk gunluk)
    {
        if (denetim)
        {
            gunluk.Yaz("Denetim kipi: oturum kapatilmadi.");
            return;
        }
        var oturum = (uint)Process.GetCurrentProcess().SessionId;
        if (!OturumServisi.Kapat(oturum)) gunluk.Yaz($"Oturum {oturum} kapatilamadi.");
    }
}
