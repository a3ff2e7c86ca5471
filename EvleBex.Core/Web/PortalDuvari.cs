/*
 * Opens and removes inbound TCP firewall rules through netsh, one for the portal port and one for
 * the gateway port, each under its own fixed rule name. Opening first tries to update a rule with
 * that name and adds a new one only when the update fails, so repeated calls still leave a single
 * rule per name. Duzelt turns the scope text into the remoteip value that both commands use.
 */
using System;
using System.Linq;
using EvleBex.Core.Koruma;

namespace EvleBex.Core.Web;

/// <summary>
/// Portalın dinlediği portun güvenlik duvarındaki kuralı.
/// </summary>
public static class PortalDuvari
{
    /// <summary>Yerel alt ağ.</summary>
    public const string VarsayilanKapsam = "LocalSubnet";

    public static string KuralAdi => Urun.Ad + " - web portali";
    public static string GecitKuralAdi => Urun.Ad + " - web gecidi";

    /// <returns>Kural hazır oldu mu.</returns>
    public static bool Ac(int port, Action<string> gunluk, string? kapsam = null)
        => Ac(KuralAdi, "Web portali", port, gunluk, kapsam);

    /// <summary>Web geçidinin portu için aynı kural.</summary>
    public static bool GecitAc(int port, Action<string> gunluk, string? kapsam = null)
        => Ac(GecitKuralAdi, "Web gecidi", port, gunluk, kapsam);

    public static void Kapat(Action<string> gunluk) => Kapat(KuralAdi, gunluk);
    public static void GecitKapat(Action<string> gunluk) => Kapat(GecitKuralAdi, gunluk);

    private static bool Ac(string kuralAdi, string anlat, int port, Action<string> gunluk, string? kapsam)
    {
        // Out-of-range ports return false without running netsh or writing a log line.
        if (port is < 1 or > 65535)
        {
            return false;
        }
        var k = Duzelt(kapsam);
        // Önce güncelle; kural yoksa yeniden kur. netsh bunu iki ayrı komutla bekler.
        if (Netsh.Calistir(
                $"advfirewall firewall set rule name=\"{kuralAdi}\" new localport={port} " +
                $"protocol=TCP dir=in action=allow remoteip={k} enable=yes", gunluk))
        {
            return true;
        }
        // This step is reached only when the update failed, for example on the first run when no
        // rule exists yet.
        var ekledi = Netsh.Calistir(
            $"advfirewall firewall add rule name=\"{kuralAdi}\" dir=in action=allow " +
            $"protocol=TCP localport={port} remoteip={k} " +
            $"description=\"{Urun.Ad} {anlat} - urun kaldirilinca silinir\"", gunluk);
        gunluk(ekledi
            ? $"Web: guvenlik duvarinda {port} portu acildi ({anlat}, kapsam: {k})."
            : $"Web: guvenlik duvarinda {port} portu ACILAMADI ({anlat}); baska " +
              "makinelerden erisilemeyebilir.");
        return ekledi;
    }

    /// <summary>
    /// The result of the delete is ignored, so closing a rule that does not exist has no further
    /// effect.
    /// </summary>
    private static void Kapat(string kuralAdi, Action<string> gunluk)
        => Netsh.Calistir($"advfirewall firewall delete rule name=\"{kuralAdi}\"", gunluk);

    /// <summary>
    /// Kapsam yazısını netsh'in anlayacağı remoteip biçimine çevirir.
    /// </summary>
    public static string Duzelt(string? kapsam)
    {
        var ham = (kapsam ?? "").Trim();
        // An empty scope, "yerel" or "localsubnet" in any case all map to LocalSubnet.
        if (ham.Length == 0 || ham.Equals("yerel", StringComparison.OrdinalIgnoreCase)
            || ham.Equals("localsubnet", StringComparison.OrdinalIgnoreCase))
        {
            return VarsayilanKapsam;
        }
        if (ham.Equals("any", StringComparison.OrdinalIgnoreCase)
            || ham.Equals("her yerden", StringComparison.OrdinalIgnoreCase)
            || ham.Equals("hepsi", StringComparison.OrdinalIgnoreCase))
        {
            return "any";
        }
        var parcalar = ham.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        return parcalar.Length == 0 ? VarsayilanKapsam : string.Join(",", parcalar);
    }
}
