using System.Diagnostics;
using EvleBex.Core.Koruma;
using EvleBex.Core.Web;
using Microsoft.Win32;
using static EvleBex.Kurulum.Ortak;

namespace EvleBex.Kurulum;

/// <summary>
/// Kurulumun tersi: servis, oturum acilis gorevi, oturum acilis programi, guvenlik duvari
/// kurallari, kisayollar, kayit defteri, program klasoru. Veri klasoru yalniz /veriyisil ile
/// silinir. Bitince 0 doner.
/// </summary>
internal static class Kaldirma
{
    private const string UrunAnahtari = @"SOFTWARE\Ornek Yazilim\EvleBex";

    public static int Calistir(Secenekler s)
    {
        // Kaldirma kaydi /hedef vermez; klasorler kurulumun kaydettigi yerden okunur.
        using (var k = Registry.LocalMachine.OpenSubKey(UrunAnahtari))
        {
            // The values already in Secenekler are kept when the key or a value is missing.
            s.Hedef = k?.GetValue("Kurulum") as string ?? s.Hedef;
            s.Veri = k?.GetValue("Veri") as string ?? s.Veri;
        }
        string servisExe = Path.Combine(s.Hedef, "EvleBex.Servis.exe");

        Adim("Servis");
        if (ServisVar())
        {
            // Stopped first, because deleting a running service only marks it for deletion and
            // leaves its files locked.
            Sc("stop EvleBex");
            if (!ServisDurmasiniBekle(TimeSpan.FromSeconds(45)))
                Uyari("Servis 45 saniyede durmadi; dosyalar kilitli olabilir.");
            var (kod, cikti) = Sc("delete EvleBex");
            if (kod == 0) Yaz("Servis silindi: EvleBex");
            else Uyari("Servis silinemedi: " + cikti);
        }
        else Yaz("Servis kurulu degil.");

        // Open windows are ended so their exe files can be removed with the program folder.
        int kapanan = SurecleriBitir(new[] { "EvleBex.Yonetim", "EvleBex.Kapi" });
        if (kapanan > 0) Yaz($"{kapanan} calisan EvleBex penceresi kapatildi.");

        Adim("Oturum acilis gorevi");
        if (GorevVar())
        {
            var (kod, cikti) = Schtasks("/Delete /TN \"EvleBex Kapi\" /F");
            if (kod == 0) Yaz("Gorev silindi: EvleBex Kapi");
            else Uyari("Gorev silinemedi: " + cikti);
        }
        else Yaz("Gorev kayitli degil.");

        // Servis dosyasi klasorle silinmeden once calistirilir.
        Adim("Oturum acilis programi");
        // Because of the short-circuit, a missing service exe reports the warning without trying
        // the edit.
        if (File.Exists(servisExe) && AppSetup(servisExe, "cikar"))
            Yaz("Kapi oturum acilisi listesinden cikarildi.");
        else
            Uyari("Oturum acilisi listesi duzenlenemedi (Winlogon > AppSetup).");

        Adim("Guvenlik duvari");
        new GuvenlikDuvari(Yaz).Sil();
        PortalDuvari.Kapat(Yaz);
        PortalDuvari.GecitKapat(Yaz);
        Yaz($"Kurallar silindi: {GuvenlikDuvari.KuralAdi}, {PortalDuvari.KuralAdi}, {PortalDuvari.GecitKuralAdi}");

        Adim("Baslat menusu");
        if (Directory.Exists(BaslatKlasoru))
        {
            // File.Delete does not throw when the shortcut is already gone.
            File.Delete(Path.Combine(BaslatKlasoru, "EvleBex Yonetim.lnk"));
            File.Delete(Path.Combine(BaslatKlasoru, "EvleBex Kaldir.lnk"));
            // Klasor yalniz bos kaldiysa silinir.
            if (!Directory.EnumerateFileSystemEntries(BaslatKlasoru).Any()) Directory.Delete(BaslatKlasoru);
        }
        Yaz("Kisayollar silindi.");

        Adim("Kayit defteri");
        // With false, a missing key is ignored instead of throwing.
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvleBex", false);
        Registry.LocalMachine.DeleteSubKeyTree(UrunAnahtari, false);
        Yaz("Silindi: kaldirma kaydi ve HKLM\\" + UrunAnahtari);

        Adim("Veri klasoru");
        if (s.VeriyiSil && Directory.Exists(s.Veri))
        {
            Directory.Delete(s.Veri, recursive: true);
            Yaz("Silindi: " + s.Veri);
        }
        else Yaz($"Korundu: {s.Veri}");

        Adim("Program klasoru");
        // Done last, since the running uninstaller may live in this folder.
        if (Directory.Exists(s.Hedef)) KlasoruSil(s.Hedef);

        Adim("Kaldirma tamam");
        return 0;
    }

    /// <summary>
    /// Kaldirma kurulan kopyadan calisiyorsa Windows calisan exe'yi sildirmez; klasoru bu surec
    /// kapaninca PowerShell siler.
    /// </summary>
    private static void KlasoruSil(string klasor)
    {
        try
        {
            Directory.Delete(klasor, recursive: true);
            Yaz("Silindi: " + klasor);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Single quotes are doubled so the path stays one PowerShell single-quoted literal.
            string yol = klasor.Replace("'", "''");
            // Wait-Process blocks until this process exits, so the running exe is no longer locked
            // when Remove-Item runs.
            Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -Command \"Wait-Process -Id {Process.GetCurrentProcess().Id} -ErrorAction SilentlyContinue; " +
                $"Remove-Item -LiteralPath '{yol}' -Recurse -Force\"")
            { UseShellExecute = false, CreateNoWindow = true });
            Yaz("Kalan dosyalar kaldirma kapaninca silinecek.");
        }
    }
}
