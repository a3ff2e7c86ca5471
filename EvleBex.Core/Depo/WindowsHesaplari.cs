using System.IO;
using System.Management;

namespace EvleBex.Core.Depo;

/// <summary>
/// Bu bilgisayardaki, giris izni verilebilecek Windows hesaplari ve yerel gruplar.
/// Hesaplar WMI'daki etkin yerel hesaplardan ve profil klasorlerinden toplanir.
/// </summary>
public static class WindowsHesaplari
{
    /// <summary>Her Windows kurulumunda olan, insan hesabi olmayan adlar.</summary>
    private static readonly string[] Atlanacak =
    [
        "administrator",
        "defaultaccount",
        "guest",
        "wdagutilityaccount",
        "public",
        "default",
        "default user",
        "all users",
        "systemprofile",
        "networkservice",
        "localservice",
    ];

    /// <summary>
    /// Grup listesinde kalan yerlesik gruplarin SID'leri. Diger tum yerlesik
    /// gruplar (S-1-5-32-...) listeye alinmaz.
    /// </summary>
    private static readonly string[] KalacakYerlesikler =
    [
        "S-1-5-32-544", // Administrators
        "S-1-5-32-545", // Users
        "S-1-5-32-555", // Remote Desktop Users
    ];

    /// <summary>
    /// Returns account names from enabled local WMI accounts merged with profile folder names. The
    /// same person found by both sources appears once because the set ignores case. The result is
    /// sorted and may be empty when neither source yields anything.
    /// </summary>
    public static IReadOnlyList<string> Listele()
    {
        // Case-insensitive sorted set: "Ali" from WMI and "ali" from a profile folder collapse
        // into one entry, and whichever is added first keeps its casing.
        var adlar = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var ad in YerelHesaplar())
            Ekle(adlar, ad);
        // Profile folders are added after WMI accounts, so a WMI name's casing wins when both
        // exist.
        foreach (var ad in Profiller())
            Ekle(adlar, ad);

        return adlar.ToList();
    }

    /// <summary>
    /// Bu bilgisayardaki yerel gruplar. Adinda '$' olanlar ve
    /// <see cref="KalacakYerlesikler"/> disindaki yerlesik gruplar elenir.
    /// </summary>
    public static IReadOnlyList<string> Gruplar()
    {
        var adlar = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var arama = new ManagementObjectSearcher(
                "SELECT Name, SID FROM Win32_Group WHERE LocalAccount = True");
            foreach (ManagementBaseObject g in arama.Get())
            {
                using (g)
                {
                    var ad = (g["Name"]?.ToString() ?? "").Trim();
                    var sid = g["SID"]?.ToString() ?? "";
                    // Names containing '$' are dropped before the SID check, even for kept
                    // built-in groups.
                    if (ad.Length == 0 || ad.Contains('$'))
                        continue;
                    // Only the built-in domain prefix is filtered; groups with other SIDs pass
                    // regardless of name.
                    if (sid.StartsWith("S-1-5-32-", StringComparison.OrdinalIgnoreCase)
                        && !KalacakYerlesikler.Contains(sid, StringComparer.OrdinalIgnoreCase))
                        continue;
                    adlar.Add(ad);
                }
            }
        }
        catch (Exception)
        {
            // WMI sorgulanamazsa o ana kadar toplananlar doner
        }
        return adlar.ToList();
    }

    private static void Ekle(SortedSet<string> adlar, string ad)
    {
        // Null and surrounding whitespace are normalised before the filters, so blank entries
        // never reach the set.
        ad = (ad ?? "").Trim();
        if (ad.Length == 0 || !Kisi(ad))
            return;
        // Atlanacak holds lower-case names, so the candidate is lowered with the invariant culture
        // before lookup.
        if (!Atlanacak.Contains(ad.ToLowerInvariant()))
            adlar.Add(ad);
    }

    /// <summary>Nokta ile baslayan, '$' iceren ya da uygulama havuzu hesaplarini eler.</summary>
    private static bool Kisi(string ad) =>
        !ad.StartsWith('.') && !ad.Contains('$')
        && !ad.Contains("apppool", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Etkin yerel hesaplar — Win32_UserAccount, LocalAccount = True.
    /// <c>Disabled = true</c> olanlar listeye alinmaz.
    /// </summary>
    private static IEnumerable<string> YerelHesaplar()
    {
        var sonuc = new List<string>();
        try
        {
            using var arama = new ManagementObjectSearcher(
                "SELECT Name, Disabled FROM Win32_UserAccount WHERE LocalAccount = True");
            foreach (ManagementBaseObject satir in arama.Get())
            {
                using (satir)
                {
                    // A missing or non-bool Disabled value counts as enabled, so such an account
                    // is kept.
                    if (satir["Disabled"] is bool k && k) continue;
                    {
                        if (satir["Name"]?.ToString() is { } ad)
                            sonuc.Add(ad);
                    }
                }
            }
        }
        catch (Exception)
        {
            // WMI sorgulanamazsa o ana kadar toplananlar doner
        }
        return sonuc;
    }

    /// <summary>
    /// Kullanici profillerinin bulundugu klasordeki, sistem ozniteligi
    /// tasimayan alt klasorlerin adlari.
    /// </summary>
    private static IEnumerable<string> Profiller()
    {
        try
        {
            // The parent of the current user's profile folder is taken as the root holding all
            // profiles.
            var kok = Path.GetDirectoryName(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            if (kok is null || !Directory.Exists(kok))
                return [];
            return new DirectoryInfo(kok)
                .EnumerateDirectories()
                .Where(d => (d.Attributes & FileAttributes.System) == 0)
                .Select(d => d.Name)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are swallowed here, unlike the WMI readers, which swallow
            // every exception.
            return [];
        }
    }
}
