/*
 * Installs the product from a zip payload embedded as a manifest resource in the running
 * executable. Calistir runs a fixed sequence: it stops the existing service and closes running
 * windows so files are not locked, then extracts the payload, copies the installer into the target
 * folder and locks down the data folder. It then merges the settings file, writes registry values,
 * registers and starts the service, and registers the logon task. Last come the Start menu
 * shortcuts and the Uninstall entry. A failing critical step returns its own nonzero code (2
 * missing payload, 3 service, 4 task, 5 extraction), and none of the later steps run.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using static EvleBex.Kurulum.Ortak;

using Izin = System.Security.AccessControl.FileSystemRights;
using Miras = System.Security.AccessControl.InheritanceFlags;

namespace EvleBex.Kurulum;

internal static class Kurulum
{
    /// <summary>
    /// Paths, license key and recovery account come from Secenekler; 0 means success. Order
    /// matters: the service is registered only after the settings file it points at exists. The
    /// Uninstall entry is written last, so EstimatedSize counts the extracted files plus the copied
    /// installer.
    /// </summary>
    public static int Calistir(Secenekler s)
    {
        Adim("Yuk aciliyor");
        // The whole payload is held in memory, so each extraction attempt below can open a fresh
        // stream over the same bytes.
        byte[]? yuk = YukuAl();
        if (yuk is null)
        {
            Hata("Kurulum dosyasi eksik: icinde yayin paketi yok.");
            Hata("Bu exe, yayin/ klasoru doluyken derlenmelidir (dotnet build EvleBex.slnx).");
            return 2;
        }

        if (ServisVar())
        {
            Yaz("Calisan servis durduruluyor...");
            Sc("stop EvleBex");
            // sc stop, servis gercekten durmadan doner; dosyalar kilitli
            // kalmasin diye durmasi beklenir.
            if (!ServisDurmasiniBekle(TimeSpan.FromSeconds(45)))
            {
                Uyari("Servis 45 saniyede durmadi; dosyalar kilitli olabilir.");
            }
        }

        // Calisan yonetim ve kapi pencereleri dosyalari kilitler; once kapatilir.
        int kapanan = SurecleriBitir(new[] { "EvleBex.Yonetim", "EvleBex.Kapi" });
        if (kapanan > 0) Yaz($"{kapanan} calisan EvleBex penceresi kapatildi.");

        Directory.CreateDirectory(s.Hedef);
        Exception? son = null;
        // Up to three attempts; only IOException is retried. A 3-second pause follows every
        // failure, including the third, so a fully locked folder costs about 9 seconds before
        // returning 5. Any other exception escapes to Main.
        for (int i = 1; i <= 3; i++)
        {
            try
            {
                using var ms = new MemoryStream(yuk);
                using var arsiv = new ZipArchive(ms, ZipArchiveMode.Read);
                arsiv.ExtractToDirectory(s.Hedef, overwriteFiles: true);
                // Clearing son marks success, so the check after the loop does not report an
                // earlier attempt's error.
                son = null;
                break;
            }
            catch (IOException e)
            {
                son = e;
                Yaz($"Dosyalar acilamadi ({i}/3): {e.Message}");
                Thread.Sleep(3000);
            }
        }
        if (son is not null)
        {
            Hata("Dosyalar acilamadi: " + son.Message);
            Hata("Calisan bir EvleBex penceresi ya da servis dosyalari tutuyor olabilir.");
            return 5;
        }
        // Integer division truncates: a 5,500,000-byte payload shows as 5 MB, and anything under 1
        // MB shows as 0.
        Yaz($"Dosyalar: {s.Hedef}  ({yuk.Length / 1024 / 1024} MB paket)");

        // Kendimizi de kurulum klasorune kopyala: kaldirma buradan yapilacak.
        // Mono'da ProcessPath mono'nun kendisidir; kurulum exe'si giris derlemesidir.
        string? ben = Assembly.GetEntryAssembly()?.Location;
        string kendim = Path.Combine(s.Hedef, "EvleBex.Kurulum.exe");
        // Skipped when already running from the target copy, because copying a file onto itself
        // fails; the comparison ignores case as Windows paths do.
        if (ben is not null && !string.Equals(ben, kendim, StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(ben, kendim, overwrite: true);
        }

        // Veri klasoru. Yalnizca SYSTEM vede Administrators okuyabilsin:
        // kullanicilar depoyu okuyunca baskasinin QR gizli anahtarina erisip
        // kendi telefonlarina ekleyebilir - iki adimin anlami kalmaz.
        Adim("Veri klasoru ve izinler");
        Directory.CreateDirectory(s.Veri);
        // Runs on every install, so permissions on an already existing data folder are reset as
        // well.
        IzinleriKapat(s.Veri);
        Yaz("Izinler: SYSTEM + Administrators (kalitim kapali)");
        Yaz("Kullanicilar depoyu okuyamaz; baskasinin TOTP anahtarina erisemesinler diye.");

        Adim("Ayarlar");
        string ayarYolu = Path.Combine(s.Veri, "ayarlar.json");
        // Written before the service is registered, because the service command line points at
        // this file.
        AyarlariYaz(ayarYolu, s);

        // Acil durum anahtari: ikinci adim buradan kapatilabilir.
        Adim("Acil durum anahtari");
        // Writing Devredisi as 0 on each install turns the second step back on, even if it had
        // been switched off through this value.
        using (var anahtar = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Ornek Yazilim\\EvleBex", true)!)
        {
            anahtar.SetValue("Devredisi", 0, RegistryValueKind.DWord); // 1 = ikinci adim geciliyor
            anahtar.SetValue("Kurulum", s.Hedef, RegistryValueKind.String);
            anahtar.SetValue("Veri", s.Veri, RegistryValueKind.String);
            anahtar.SetValue("Surum", Surum, RegistryValueKind.String);
        }
        Yaz($"Kilitlenirseniz ikinci adimi kapatan komut:");
        Yaz("  reg add \"HKLM\\SOFTWARE\\Ornek Yazilim\\EvleBex\" /v Devredisi /t REG_DWORD /d 1 /f");

        // Servis
        Adim("Servis");
        string servisExe = Path.Combine(s.Hedef, "EvleBex.Servis.exe");
        // Backslash-escaped quotes survive sc's argument parsing, so the stored command keeps
        // quotes around both paths. For example, a service at C:\App X\EvleBex.Servis.exe is
        // stored as "C:\App X\EvleBex.Servis.exe" --ayar "...\ayarlar.json", and paths with spaces
        // stay intact.
        string binPath = $"\\\"{servisExe}\\\" --ayar \\\"{ayarYolu}\\\"";
        (int kod, string cikti) = ServisVar()
            ? Sc($"config EvleBex binPath= \"{binPath}\" start= auto")
            : Sc($"create EvleBex binPath= \"{binPath}\" start= auto " +
                 "DisplayName= \"EvleBex dogrulama servisi\"");
        // An existing service is reconfigured rather than recreated; with either command, a
        // nonzero sc code stops with 3 and leaves the extracted files and settings in place.
        if (kod != 0) { Hata("Servis kaydedilemedi: " + cikti); return 3; }

        // The results of the description and failure commands are not checked; a failure there
        // does not stop installation.
        Sc("description EvleBex \"Terminal Server ikinci adim dogrulama - Ornek Yazilim\"");
        // Servis cokerse Windows onu yeniden baslatsin.
        Sc("failure EvleBex reset= 86400 actions= restart/5000/restart/10000/restart/60000");
        (kod, cikti) = Sc("start EvleBex");
        // "calisiyor" hatasi (1056) zaten kalkmis demektir; onu hata sayma.
        if (kod != 0 && !cikti.Contains("1056")) { Hata("Servis baslatilamadi: " + cikti); return 3; }
        Yaz("Servis calisiyor: EvleBex");

        // Lisans anahtari verilmediyse deneme kaydi alinir. Verildiyse kurulum
        // icinden ag cagrisi yapilmaz.
        if (string.IsNullOrWhiteSpace(s.LisansAnahtari))
        {
            Adim("Deneme kaydi");
            DenemeBildir(servisExe, ayarYolu, "kurulum");
        }

        Adim("Oturum acilis gorevi");
        string kapi = Path.Combine(s.Hedef, "EvleBex.Kapi.exe");
        // Unlike the Winlogon step below, a task registration failure is fatal and returns 4, even
        // though the service is already running by then.
        if (!GoreviKur(kapi, out string gorevHata))
        {
            Hata("Gorev kaydedilemedi: " + gorevHata);
            return 4;
        }
        Yaz("Gorev kayitli: EvleBex Kapi");

        // Oturum acilis programi (Terminal Server Winlogon! HKCU Run'a DEGIL).
        Adim("Oturum acilis programi");
        // A failure here only warns, and installation continues.
        if (AppSetup(servisExe, "ekle"))
            Yaz("Kapi, terminal oturumlarinda kabuktan once calisacak.");
        else
            Uyari("Oturum acilisina yazilamadi; kapi servisle acilacak.");

        // Baslat menusu
        Adim("Baslat menusu");
        Directory.CreateDirectory(BaslatKlasoru);
        string yonetim = Path.Combine(s.Hedef, "EvleBex.Yonetim.exe");
        // The single & evaluates both calls, so the uninstall shortcut is still attempted when the
        // first one fails; kis is true only if both succeed.
        bool kis = Kisayol(
            Path.Combine(BaslatKlasoru, "EvleBex Yonetim.lnk"), yonetim, null, "Kullanici kaydi, QR, yedek kodlar, lisans")
            & Kisayol(
            Path.Combine(BaslatKlasoru, "EvleBex Kaldir.lnk"), kendim, "/kaldir", "EvleBex'yu sunucudan kaldirir");
        Yaz(kis ? "Baslat menusu > EvleBex > EvleBex Yonetim" : "Kisayollar olusturulamadi; yonetim konsolu: " + yonetim);

        // Denetimler ve kaldirma icin kayit
        using (var k = Registry.LocalMachine.CreateSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvleBex", true)!)
        {
            k.SetValue("DisplayName", "EvleBex - ikinci adim dogrulama");
            k.SetValue("DisplayVersion", Surum);
            k.SetValue("Publisher", "Ornek Yazilim");
            k.SetValue("InstallLocation", s.Hedef);
            // Points at the installer copied into the target folder, so removal still works after
            // the original download is gone.
            k.SetValue("UninstallString", $"\"{kendim}\" /kaldir");
            k.SetValue("QuietUninstallString", $"\"{kendim}\" /kaldir /sessiz");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes, the unit Windows uses for the installed programs
            // list.
            k.SetValue("EstimatedSize", KlasorBoyutuKb(s.Hedef), RegistryValueKind.DWord);
        }

        Adim("Kurulum tamam");
        // The next-steps summary is skipped in silent mode; the exit code is 0 either way.
        if (!s.Sessiz) SonAdimlar(s, ayarYolu);
        return 0;
    }

    /// <summary>Yayin paketi bu exe'nin icine gomulur.</summary>
    private static byte[]? YukuAl()
    {
        using Stream? akis = Assembly.GetExecutingAssembly().GetManifestResourceStream("yayin.zip");
        // Null means the resource was not embedded at build time; Calistir turns that into exit
        // code 2.
        if (akis is null) return null;
        using var bellek = new MemoryStream();
        akis.CopyTo(bellek);
        return bellek.ToArray();
    }

    /// <summary>
    /// Replaces the folder's access list with exactly two entries: full control for LocalSystem and
    /// for the built-in Administrators group, inherited by all subfolders and files.
    /// </summary>
    private static void IzinleriKapat(string klasor)
    {
        var info = new DirectoryInfo(klasor);
        DirectorySecurity guvenlik = info.GetAccessControl();

        // Miras kapali: Users grubu ProgramData altindan miras aliyordu.
        guvenlik.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // Protection with preserveInheritance false drops the inherited entries; this loop removes
        // the explicit ones that remain, so only the rules added below survive.
        foreach (FileSystemAccessRule kural in guvenlik.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            guvenlik.RemoveAccessRule(kural);

        WellKnownSidType[] sahipler =
        {
            WellKnownSidType.LocalSystemSid,
            WellKnownSidType.BuiltinAdministratorsSid
        };
        foreach (WellKnownSidType tur in sahipler)
        {
            // ContainerInherit plus ObjectInherit with PropagationFlags.None makes each rule apply
            // to the folder itself, its subfolders and its files.
            guvenlik.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(tur, null),
                Izin.FullControl,
                Miras.ContainerInherit | Miras.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        // Nothing changes on disk until this call; the steps above only edit the in-memory
        // descriptor.
        info.SetAccessControl(guvenlik);
    }

    /// <summary>
    /// Merges the settings file. Existing values are kept, apart from the stale keys removed below.
    /// The update address, acik_anahtar and veri_klasoru are always overwritten with the
    /// installer's values.
    /// </summary>
    internal static void AyarlariYaz(string yol, Secenekler s)
    {
        // Mevcut dosyadaki lisans anahtari yeniden kurulumda korunsun diye
        // once okunur; yoksa sablon yazilir.
        JsonObject kok;
        if (File.Exists(yol))
        {
            try
            {
                // Valid JSON that is not an object, such as an array, also restarts from an empty
                // object, dropping its content.
                kok = JsonNode.Parse(File.ReadAllText(yol)) as JsonObject ?? new JsonObject();
                Yaz("Mevcut ayarlar korundu: " + yol);
            }
            catch (JsonException)
            {
                kok = new JsonObject();
                Uyari("Mevcut ayar dosyasi okunamadi; yenisi yazildi.");
            }
        }
        else
        {
            // These defaults apply only to a first install; a reinstall never re-adds them if they
            // were deleted from an existing file.
            kok = new JsonObject
            {
                ["sunucu_adi"] = Environment.MachineName,
                ["yayinci"] = "Ornek Yazilim",
                ["bildirim_dakika"] = 60,
                ["bekleme_saniye"] = 120,
                ["azami_deneme"] = 5,
                ["lisanssiz_gecir"] = true,
                ["devredisi"] = false
            };
            Yaz("Olusturuldu: " + yol);
        }

        // Eski surumden kalan degerler temizlenir.
        foreach (string eski in new[] { "lisans_adres", "deneme_adres", "guncelleme_adresi",
                                        "satin_alma_adresi", "acik_anahtar", "deneme_gun" })
        {
            // The list includes guncelleme_adresi and acik_anahtar, which are written back just
            // below, so on a reinstall these two are logged as cleaned every time.
            if (kok.Remove(eski)) Yaz($"Eski deger temizlendi: {eski}");
        }

        kok["guncelleme_adresi"] = "https://guncelleme.example/guncelleme/surum.json";
        kok["acik_anahtar"] = "0VRql9w406YDg0ZdrH0EheehixgSwpEsjKCYs2f3OPw=";
        kok["veri_klasoru"] = s.Veri;

        // Kullanici anahtar verdiyse (/anahtar) hemen yaz.
        if (!string.IsNullOrWhiteSpace(s.LisansAnahtari))
        {
            // Normalized before storing: " tsg-abcde-fghij " becomes "TSG-ABCDE-FGHIJ".
            kok["lisans_anahtar"] = s.LisansAnahtari.Trim().ToUpperInvariant();
            Yaz("Lisans anahtari yazildi.");
        }
        else if (kok["lisans_anahtar"] is null)
        {
            // A key already in the file is left alone, so a reinstall without /anahtar keeps the
            // existing license.
            kok["lisans_anahtar"] = "";
        }

        // A missing or non-array muaf_hesaplar is replaced by a new array. The recovery account is
        // added only once, compared without case, so an existing "Kurtarma" matches "kurtarma".
        JsonArray? muaf = kok["muaf_hesaplar"] as JsonArray;
        if (muaf is null)
        {
            muaf = new JsonArray();
            kok["muaf_hesaplar"] = muaf;
        }
        bool var = muaf.Any(d => string.Equals(d?.GetValue<string>(), s.KurtarmaHesabi,
                                               StringComparison.OrdinalIgnoreCase));
        if (!var) muaf.Add(s.KurtarmaHesabi);

        // File.Create truncates the old file; the writer is disposed before the stream, which
        // flushes the JSON before the file closes.
        using var akis = File.Create(yol);
        using var yazici = new Utf8JsonWriter(akis, new JsonWriterOptions { Indented = true });
        kok.WriteTo(yazici);
    }

    /// <summary>
    /// Registers a task that runs the gate executable at each logon for members of the built-in
    /// Users group (S-1-5-32-545), without elevation. It ignores a new start while one is running
    /// and stops after ten minutes (PT10M). Returns false, with the schtasks output or the
    /// exception message in hata.
    /// </summary>
    private static bool GoreviKur(string kapiExe, out string hata)
    {
        string xml = $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.4" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo>
                <Description>EvleBex ikinci adim dogrulama ekrani</Description>
                <Author>Ornek Yazilim</Author>
              </RegistrationInfo>
              <Triggers>
                <LogonTrigger>
                  <Enabled>true</Enabled>
                </LogonTrigger>
              </Triggers>
              <Principals>
                <Principal id="Author">
                  <GroupId>S-1-5-32-545</GroupId>
                  <RunLevel>LeastPrivilege</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <AllowHardTerminate>true</AllowHardTerminate>
                <StartWhenAvailable>true</StartWhenAvailable>
                <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
                <IdleSettings>
                  <StopOnIdleEnd>false</StopOnIdleEnd>
                  <RestartOnIdle>false</RestartOnIdle>
                </IdleSettings>
                <AllowStartOnDemand>true</AllowStartOnDemand>
                <Enabled>true</Enabled>
                <Hidden>false</Hidden>
                <RunOnlyIfIdle>false</RunOnlyIfIdle>
                <DisallowStartOnRemoteAppSession>false</DisallowStartOnRemoteAppSession>
                <UseUnifiedSchedulingEngine>true</UseUnifiedSchedulingEngine>
                <WakeToRun>false</WakeToRun>
                <ExecutionTimeLimit>PT10M</ExecutionTimeLimit>
                <Priority>5</Priority>
              </Settings>
              <Actions Context="Author">
                <Exec>
                  <Command>"{kapiExe}"</Command>
                </Exec>
              </Actions>
            </Task>
            """;

        string gecici = Path.Combine(Path.GetTempPath(), "evlebex-gorev.xml");
        try
        {
            // schtasks XML'i UTF-16 ister.
            File.WriteAllText(gecici, xml, System.Text.Encoding.Unicode);
            if (GorevVar()) Schtasks("/Delete /TN \"EvleBex Kapi\" /F");
            var (kod, cikti) = Schtasks($"/Create /TN \"EvleBex Kapi\" /XML \"{gecici}\" /F");
            // Set on both outcomes so the out parameter is always assigned; the caller reads it
            // only when registration fails.
            hata = cikti;
            return kod == 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            hata = e.Message;
            return false;
        }
        finally
        {
            // Runs on both success and failure, so the temporary XML is not left behind.
            try { File.Delete(gecici); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Sums file sizes recursively; for example, 52,428,800 bytes gives 51200. Totals above
    /// int.MaxValue kilobytes are clamped, and an unreadable folder yields 0 instead of failing the
    /// install.
    /// </summary>
    private static int KlasorBoyutuKb(string klasor)
    {
        try
        {
            long bayt = new DirectoryInfo(klasor).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            return (int)Math.Min(int.MaxValue, bayt / 1024);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Prints the post-install instructions using the chosen recovery account and target paths;
    /// called only outside silent mode.
    /// </summary>
    private static void SonAdimlar(Secenekler s, string ayarYolu)
    {
        string yonetim = Path.Combine(s.Hedef, "EvleBex.Yonetim.exe");
        Yaz("");
        Uyari("SIRADAKI ADIMLAR");
        Yaz("");
        Yaz("Hepsi icin: Baslat > EvleBex > EvleBex Yonetim  (menu acilir)");
        Yaz("Komut satirini tercih ederseniz asagidakiler ayni isi yapar.");
        Yaz("");
        Yaz($"1. Kurtarma hesabini acin (kilitlenirseniz tek giris yolunuz):");
        Yaz($"     net user {s.KurtarmaHesabi} <parola> /add");
        Yaz($"     net localgroup Administrators {s.KurtarmaHesabi} /add");
        Yaz($"   Bu hesap ikinci adimdan muaf (ayarlar.json > muaf_hesaplar).");
        Yaz("");
        Yaz($"2. Urun 14 gunluk deneme ile calisiyor; lisans aldiginizda:");
        Yaz($"     \"{yonetim}\" lisans TSG-XXXXX-XXXXX-XXXXX-XXXXX");
        Yaz("");
        Yaz($"3. Kullanici kaydi acin (QR ekranda cikar):");
        Yaz($"     \"{yonetim}\" ekle ahmet.yilmaz");
        Yaz("");
        Yaz($"4. Oturum kapatmadan deneyin:");
        Yaz($"     \"{Path.Combine(s.Hedef, "EvleBex.Kapi.exe")}\" --denetim");
        Yaz("");
        Yaz($"Ayar dosyasi : {ayarYolu}");
        Yaz($"Kaldirmak icin: \"{Path.Combine(s.Hedef, "EvleBex.Kurulum.exe")}\" /kaldir");
    }
}
