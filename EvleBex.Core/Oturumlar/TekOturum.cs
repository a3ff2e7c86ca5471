using System;
using System.Linq;
using Microsoft.Win32;

namespace EvleBex.Core.Oturumlar;

/// <summary>
/// Windows sunucusunda kullanıcı başına bir oturum sınırı vardır
/// (<c>fSingleSessionPerUser</c>, varsayılan AÇIK). Hesabın halihazırda
/// açık bir terminal oturumu varken tarayıcı oturumu açılmaya çalışılırsa
/// geçit o oturumu yeniden BAĞLAR — hesabın kendi Windows oturumu girer
/// ve tarayıcı çıkar. Böyle bir girişimi, geçidi boşuna meşgul etmek
/// yerine baştan, anlaşılır bir nedenle reddediyoruz.
/// </summary>
public static class TekOturum
{
    /// <summary>
    /// True only when the value exists as a DWORD and is non-zero. A missing key, a missing value
    /// or another value type reads as off.
    /// </summary>
    public static bool Acik
    {
        get
        {
            try
            {
                using var anahtar = Registry.LocalMachine.OpenSubKey(Yol);
                return anahtar?.GetValue(Deger) is int d && d != 0;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                or System.UnauthorizedAccessException or System.IO.IOException)
            {
                return false; // okunamıyorsa engelleme
            }
        }
    }

    /// <summary>Hesabın şu an açık bir oturumu var mı?</summary>
    public static bool OturumuVar(string kullanici, IOturumOrtami? ortam = null)
    {
        var ad = Kisalt(kullanici);
        // An empty or null name never blocks.
        if (ad.Length == 0) return false;
        try
        {
            return (ortam ?? new GercekOturumOrtami()).Oturumlar()
                .Any(o => o.KullaniciOturumu &&
                          Kisalt(o.Kullanici).Equals(ad, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return false; // oturum listesi okunamadı — denemeyi kesme
        }
    }

    /// <summary>
    /// Tek oturum ayarı açıkken hesabın zaten bir oturumu varsa ret nedenini,
    /// yoksa <c>null</c> döner.
    /// </summary>
    public static string? Engel(string kullanici, IOturumOrtami? ortam = null)
    {
        // The registry is read first, so sessions are enumerated only when the setting is on.
        if (!Acik) return null;
        return OturumuVar(kullanici, ortam) ? ENGEL : null;
    }

    private const string Yol = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
    private const string Deger = "fSingleSessionPerUser";

    private const string ENGEL =
        "Bu hesabın sunucuda zaten açık bir oturumu var ve sunucu ayarı kullanıcı başına tek oturuma izin veriyor. " +
        "Uygulama tarayıcıda açılamaz: geçit yeni bir oturum kuramıyor.\r\n\r\n" +
        "Yapılacaklar: açık oturumunuzu kapatın, ya da yöneticiniz sunucuda " +
        "\"Kullanıcı başına tek oturum\" (fSingleSessionPerUser) ayarını kapatsın.";

    /// <summary>
    /// Same rule as OturumSiniri.Kisalt, and the two must strip names alike.
    /// </summary>
    private static string Kisalt(string kullanici)
    {
        var k = (kullanici ?? "").Trim();
        var onek = k.LastIndexOf('\\');
        return onek >= 0 ? k[(onek + 1)..] : k;
    }
}
