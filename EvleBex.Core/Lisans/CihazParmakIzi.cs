using System.Security.Cryptography;
using EvleBex.Core.Ayar;

namespace EvleBex.Core.Lisans;

/// <summary>
/// Kurulumun degismeyen kimligi: ilk istekte uretilip veri klasorundeki cihaz.kimlik dosyasina
/// yazilan 32 baytlik rastgele deger (hex).
/// </summary>
public static class CihazParmakIzi
{
    /// <summary>Varsayilan ayarlarin veri klasorundeki kimlik; servisinkiyle aynidir.</summary>
    public static string Uret() =>
        Uret(Path.Combine(Ayarlar.Oku(Ayarlar.VarsayilanYol).VeriKlasoru, "cihaz.kimlik"));

    public static string Uret(string yol)
    {
        try
        {
            var kayitli = File.ReadAllText(yol).Trim();
            if (kayitli.Length == 64 && kayitli.All(Uri.IsHexDigit))
                return kayitli;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        var yeni = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(yol))!);
            File.WriteAllText(yol, yeni);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return yeni;
    }
}
