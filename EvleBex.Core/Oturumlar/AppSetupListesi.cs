using Microsoft.Win32;

namespace EvleBex.Core.Oturumlar;

/// <summary>
/// HKLM ...\Winlogon\AppSetup değeri — virgülle ayrılmış bir uygulama listesi.
/// Listedeki başka girdiler korunur; kapı onların yanına yazılır.
/// </summary>
public static class AppSetupListesi
{
    /// <summary>
    /// Entries are recognised by containing this text in any case, so any path with this name
    /// inside is treated as ours.
    /// </summary>
    public const string KapiAdi = "EvleBex.Kapi";

    public const string WinlogonYolu = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

    public const string DegerAdi = "AppSetup";

    /// <summary>
    /// Listeden eski kapı girdilerini çıkarır, kapı yolu verilmişse tırnaklı olarak sona ekler.
    /// Kayıt defterine dokunmaz, test edilebilir.
    /// </summary>
    public static string Duzenle(string? simdiki, string kapiExe)
    {
        // Trimming and dropping empty entries drops stray commas and spaces, so the rewritten
        // value can differ from the old one even when no entry is removed.
        var girdiler = (simdiki ?? "")
            .Split(',').Select(p => p.Trim()).Where(p => p.Length > 0)
            .Where(girdi => !Bizimki(girdi))
            .ToList();
        // An empty path removes the gate from the list without adding a new one.
        if (!string.IsNullOrWhiteSpace(kapiExe))
            girdiler.Add("\"" + kapiExe + "\"");
        return string.Join(",", girdiler);
    }

    public static bool Bizimki(string girdi) =>
        girdi.Contains(KapiAdi, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Kayıt defterindeki listeyi <see cref="Duzenle"/> ile günceller; liste boşalırsa değeri siler.
    /// Erişim ve G/Ç hatalarında false döner, ileti <paramref name="hata"/>'ya yazılır.
    /// </summary>
    public static bool Uygula(string kapiExe, out string hata)
    {
        hata = "";
        try
        {
            // CreateSubKey opens the key if it exists and creates it otherwise. Writing under HKLM
            // needs administrator rights; without them the exception is caught below.
            using var anahtar = Registry.LocalMachine.CreateSubKey(WinlogonYolu, writable: true);
            if (anahtar is null)
            {
                hata = "Winlogon anahtari acilamadi.";
                return false;
            }
            var simdiki = anahtar.GetValue(DegerAdi, null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            var duzenlenmis = Duzenle(simdiki, kapiExe);
            // An empty list deletes the value instead of leaving an empty string.
            if (duzenlenmis.Length == 0)
                anahtar.DeleteValue(DegerAdi, throwOnMissingValue: false);
            else
                anahtar.SetValue(DegerAdi, duzenlenmis, RegistryValueKind.String);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            hata = ex.Message;
            return false;
        }
    }
}
