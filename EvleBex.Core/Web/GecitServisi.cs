/*
 * Reports and controls the Windows services that make up the gateway through ServiceController.
 * Bak turns each service name into a Durum, and any lookup failure counts as not installed. Baslat
 * walks Servisler in order and starts what is not running, while Durdur touches only
 * KendiServisleri. Both hand the real work to Isle, which waits for the target status and reports
 * through the optional log callback. Results are combined with &=, so one failure makes the return
 * false while later services are still tried.
 */
using System.ServiceProcess;

namespace EvleBex.Core.Web;

/// <summary>
/// Gecidi olusturan Windows hizmetleri.
/// </summary>
public static class GecitServisi
{
    /// <summary>Baslatma ve durdurma sirasi.</summary>
    public static readonly string[] Servisler = { Web, Baglanti, Yonetim };

    /// <summary>Birlikte kurulan kendi hizmetlerimiz.</summary>
    public static readonly string[] KendiServisleri = { Baglanti, Yonetim };

    public const string Web = "W3SVC";
    public const string Baglanti = "Myrtille.Services";
    public const string Yonetim = "Myrtille.Admin.Services";

    public sealed record Durum(string Ad, bool Kurulu, bool Calisiyor);

    /// <summary>
    /// The list keeps Servisler order: web server, connection service, admin service.
    /// </summary>
    public static IReadOnlyList<Durum> Bak()
    {
        var liste = new List<Durum>(Servisler.Length);
        foreach (var ad in Servisler)
            liste.Add(Bak(ad));
        return liste;
    }

    public static Durum Bak(string ad)
    {
        // Yoksa yaratilmaz; InvalidOperationException firlatir.
        try
        {
            using var s = new ServiceController(ad);
            // Status is read inside the try because that read is where a missing service surfaces,
            // so Kurulu is true only after it succeeds.
            return new Durum(ad, true, s.Status == ServiceControllerStatus.Running);
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or ArgumentException)
        {
            return new Durum(ad, false, false);
        }
    }

    /// <summary>
    /// Only our own two services are checked here, so a missing W3SVC does not make Kurulu false,
    /// whereas Calisiyor also requires W3SVC to be installed and running.
    /// </summary>
    public static bool Kurulu => KendiServisleri.All(ad => Bak(ad).Kurulu);

    public static bool Calisiyor => Bak().All(d => d.Kurulu && d.Calisiyor);

    /// <summary>Servisler sirayla baslatilir; kurulu olmayan varsa false doner.</summary>
    public static bool Baslat(Action<string> gunluk = null)
    {
        var ok = true;
        foreach (var ad in Servisler)
        {
            var durum = Bak(ad);
            if (!durum.Kurulu)
            {
                gunluk?.Invoke("Gecit: " + ad + " servisi kurulu degil.");
                // A missing service makes the result false, but the loop goes on so the remaining
                // services are still started.
                ok = false;
                continue;
            }

            // A service that is already running is skipped and keeps ok true.
            if (!durum.Calisiyor)
                ok &= Isle(ad, true, gunluk);
        }
        return ok;
    }

    /// <summary>Yalnizca kendi servislerimiz durdurulur; web sunucusuna dokunulmaz.</summary>
    public static bool Durdur(Action<string> gunluk = null)
    {
        var ok = true;
        foreach (var ad in KendiServisleri)
        {
            var durum = Bak(ad);
            if (durum.Kurulu && durum.Calisiyor)
                ok &= Isle(ad, false, gunluk);
        }
        return ok;
    }

    private static bool Isle(string ad, bool baslat, Action<string> gunluk)
    {
        try
        {
            using var s = new ServiceController(ad);
            if (baslat)
            {
                s.Start();
                // If the service is not running after 30 seconds, a TimeoutException is thrown and
                // caught below. The method then returns false even if the start finishes later.
                s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
            else
            {
                // A service that refuses stop requests is reported and fails without throwing.
                if (!s.CanStop)
                {
                    gunluk?.Invoke("Gecit: " + ad + " servisi durdurulamiyor.");
                    return false;
                }
                s.Stop();
                s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }

            gunluk?.Invoke($"Gecit: {ad} servisi {(baslat ? "baslatildi" : "durduruldu")}.");
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or System.ServiceProcess.TimeoutException or ArgumentException)
        {
            gunluk?.Invoke($"Gecit: {ad} servisi {(baslat ? "baslatilamadi" : "durdurulamadi")} - {e.Message}");
            return false;
        }
    }
}
