using System.Management;

namespace EvleBex.Core.Oturumlar;

/// <summary>Yerel Administrators grubunun (S-1-5-32-544) uyeleri.</summary>
public static class YerelYonetici
{
    /// <summary>"ALAN\ad" ya da "ad"; grup okunamazsa yonetici sayilmaz.</summary>
    public static bool Mi(string kullanici)
    {
        // Only the part after the last backslash is compared, so a domain account and a local
        // account with the same name both match.
        var ad = kullanici[(kullanici.LastIndexOf('\\') + 1)..];
        try
        {
            using var arama = new ManagementObjectSearcher(
                "SELECT * FROM Win32_Group WHERE LocalAccount = True AND SID = 'S-1-5-32-544'");
            foreach (ManagementObject grup in arama.Get())
                foreach (ManagementObject uye in grup.GetRelated("Win32_Account", "Win32_GroupUser", null, null, null, null, false, null))
                    if (string.Equals(uye["Name"] as string, ad, StringComparison.OrdinalIgnoreCase))
                        return true;
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException
                                       or NotImplementedException or PlatformNotSupportedException)
        {
        }
        // Also reached when the query throws one of the caught exceptions, so a failed query
        // counts as not an administrator.
        return false;
    }
}
