using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Lisans;
using EvleBex.Core.Oturumlar;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace EvleBex.Servis;

/// <summary>EvleBex sistem servisi giris noktasi.</summary>
/// <remarks>
/// Calisma modlari:
/// <list type="bullet">
///   <item><description><c>--konsol</c>: Windows servisi olarak degil, konsolda calisir (gelistirme/test icin).</description></item>
///   <item><description><c>--ayar &lt;yol&gt;</c>: ayar dosyasi varsayilan yerin disinda olabilir.</description></item>
///   <item><description><c>--deneme-bildir &lt;olay&gt;</c>: deneme olayini sunucuya bir kez bildirir.</description></item>
///   <item><description><c>--appsetup &lt;ekle|cikar&gt;</c>: kapiyi oturum acilisi listesine yazar/siler.</description></item>
///   <item><description>Bayraksiz: Windows servisi.</description></item>
/// </list>
/// </remarks>
internal static class Program
{
    /// <summary>Windows servis adi.</summary>
    public const string ServisAdi = "EvleBex";

    private static int Main(string[] args)
    {
        string? ayarYolu = Deger(args, "--ayar");
        bool konsol = args.Any(a => a.Equals("--konsol", StringComparison.OrdinalIgnoreCase));

        Ayarlar ayar = Ayarlar.Oku(ayarYolu, out string? ayarHatasi);
        // The log is created before any mode is chosen, so a settings read failure can still be
        // recorded as a warning instead of stopping startup.
        var gunluk = new Gunluk(GunlukYolu(ayar), konsol);
        if (ayarHatasi is not null) gunluk.Yaz("UYARI: " + ayarHatasi);

        // --deneme-bildir: deneme olayini bir kez bildirir ve cikar.
        string? denemeOlay = Deger(args, "--deneme-bildir");
        // One-shot modes are checked before the host is built and return at once; --deneme-bildir
        // takes precedence when both one-shot flags are given.
        if (denemeOlay is not null)
            return DenemeBildir(ayar, gunluk, denemeOlay);

        // --appsetup: kapi.exe'yi oturum acilisi listesine yazar/siler ve cikar.
        string? appsetup = Deger(args, "--appsetup");
        if (appsetup is not null)
            return AppSetup(gunluk, appsetup);

        HostApplicationBuilder builder = Host.CreateApplicationBuilder();
        builder.Services.AddSingleton(ayar);
        builder.Services.AddSingleton(gunluk);
        // The service receives the same settings path used above, or the default when none was
        // given.
        builder.Services.AddHostedService(s => new DogrulamaServisi(ayar, gunluk, ayarYolu ?? Ayarlar.VarsayilanYol,
            s.GetRequiredService<IHostApplicationLifetime>()));

        // Windows service lifetime is registered only without --konsol, so console runs stop with
        // Ctrl+C.
        if (!konsol)
            builder.Services.AddWindowsService(secenek => secenek.ServiceName = ServisAdi);

        try
        {
            // Tum islemler DogrulamaServisi icinde calisir.
            builder.Build().Run();
            return 0;
        }
        catch (Exception ex)
        {
            gunluk.Yaz($"Servis durdu: {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Deneme olayini sunucuya bir kez bildirir. Kurulum olayi disinda kullanici deposu da verilir.
    /// </summary>
    private static int DenemeBildir(Ayarlar ayar, Gunluk gunluk, string olay)
    {
        olay = DenemeOlay.Duzelt(olay);

        try
        {
            using var istemci = DenemeBildirici.Kur(ayar);
            using KullaniciDeposu? depo = olay == "kurulum" ? null : DepoAc(ayar);
            bool tamam = istemci.BildirAsync(ayar, depo, DateTimeOffset.Now, olay)
                .GetAwaiter().GetResult();
            gunluk.Yaz($"Deneme bildirimi ({olay}): {(tamam ? "gonderildi." : "gonderilemedi.")}");
            // Exit code 0 means sent, 2 means the server call completed but was not accepted, 1
            // means an exception was thrown.
            return tamam ? 0 : 2;
        }
        catch (Exception ex)
        {
            gunluk.Yaz($"Deneme bildirimi ({olay}) hatasi: {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Kullanici deposunu acar; acilamazsa null.
    /// </summary>
    private static KullaniciDeposu? DepoAc(Ayarlar ayar)
    {
        try { return KullaniciDeposu.Ac(ayar); }
        catch (Exception) { return null; }
    }

    /// <summary>kapi.exe'yi oturum acilisina yaz/sil.</summary>
    /// <remarks>
    /// Eklemede kapi uygulama klasorunde bulunmalidir; cikarmada hedef yol verilmez.
    /// </remarks>
    private static int AppSetup(Gunluk gunluk, string islem)
    {
        bool ekle = islem.Equals("ekle", StringComparison.OrdinalIgnoreCase);
        bool cikar = islem.Equals("cikar", StringComparison.OrdinalIgnoreCase);
        if (!ekle && !cikar)
        {
            gunluk.Yaz($"AppSetup: bilinmeyen islem '{islem}' (ekle | cikar).");
            return 2;
        }

        // Removal passes a null target; AppSetupListesi.Uygula is given only the path to add,
        // never the one to remove.
        string? hedef = ekle ? Path.Combine(AppContext.BaseDirectory, "EvleBex.Kapi.exe") : null;
        // Nothing is written when the gate executable is missing next to the service, and the exit
        // code is 3, distinct from 2 for an unknown operation and 1 for a write failure.
        if (ekle && !File.Exists(hedef))
        {
            gunluk.Yaz($"AppSetup: kapi bulunamadi, yazilmadi: {hedef}");
            return 3;
        }
        if (!AppSetupListesi.Uygula(hedef, out string? hata))
        {
            gunluk.Yaz("AppSetup yazilamadi: " + hata);
            return 1;
        }
        gunluk.Yaz(ekle ? "AppSetup: kapi oturum acilisina yazildi." : "AppSetup: kapi girdisi listeden cikarildi.");
        return 0;
    }

    /// <summary>Verilmisse argumentinden sonraki degeri dondurur (<c>--ayar &lt;yol&gt;</c>).</summary>
    private static string? Deger(string[] args, string anahtar)
    {
        int i = Array.FindIndex(args, a => a.Equals(anahtar, StringComparison.OrdinalIgnoreCase));
        // Returns null both when the flag is absent and when it is the last argument, so a
        // trailing "--ayar" with no value falls back to the default path.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>Gunluk dosyasi yolu; yol alinamazsa null.</summary>
    private static string GunlukYolu(Ayarlar ayar)
    {
        try { return ayar.Yol("servis.log"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null!; }
    }
}
