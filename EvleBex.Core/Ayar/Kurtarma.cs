using EvleBex.Core.Depo;
using Microsoft.Win32;

namespace EvleBex.Core.Ayar;

/// <summary>
/// Ikinci adimin sorulmadigi durumlar: muaf hesaplar (muaf_hesaplar) ve acil durum anahtari
/// (ayarlardaki devredisi ya da kurulumun yazdigi HKLM\SOFTWARE\Ornek Yazilim\EvleBex > Devredisi = 1).
/// </summary>
public static class Kurtarma
{
    /// <summary>Alan adi oneki ve buyuk/kucuk harf fark etmez.</summary>
    public static bool Muaf(string kullanici, Ayarlar ayar) =>
        ayar.MuafHesaplar.Any(m => KullaniciDeposu.Anahtarla(m) == KullaniciDeposu.Anahtarla(kullanici));

    public static bool Atlanmali(string kullanici, Ayarlar ayar, out string? sebep)
    {
        sebep = ayar.Devredisi || AnahtarAcik() ? "Acil durum anahtari acik; ikinci adim sorulmuyor."
            : Muaf(kullanici, ayar) ? "Muaf hesap: " + kullanici
            : null;
        return sebep != null;
    }

    private static bool AnahtarAcik()
    {
        try { return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Ornek Yazilim\EvleBex", "Devredisi", 0) is 1; }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException) { return false; }
    }
}
