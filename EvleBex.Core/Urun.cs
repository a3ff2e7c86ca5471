namespace EvleBex.Core;

/// <summary>
/// Servis kimligi ve servis yonetim yolu kontrolorden gelir. Yukleyici marka icin normal
/// derlenen ikinci bir kopya degil, ayni DLL'e verilen kurulum anindaki anahtardir.
/// </summary>
public static class Urun
{
    public const string EvleBex = "evlebex";
    public const string EvleBexWeb = "rdtwoweb";
    public const string EvleBexRemote = "rdtworemote";

    public static string Kod { get; private set; } = EvleBex;
    public static string Ad { get; private set; } = "EvleBex";
    public static string ServisAdi { get; private set; } = "EvleBex";

    /// <summary>
    /// Blank or null arguments leave the current value in place, so a partial call never clears
    /// Kod, Ad or ServisAdi.
    /// </summary>
    public static void Bildir(string kod, string ad, string servisAdi = null)
    {
        // Kod is stored trimmed and lower-cased, so " EvleBex " becomes "evlebex" and matches the
        // constants above.
        var temiz = (kod ?? "").Trim().ToLowerInvariant();
        if (temiz.Length > 0)
            Kod = temiz;
        if (!string.IsNullOrWhiteSpace(ad))
            Ad = ad.Trim();
        if (!string.IsNullOrWhiteSpace(servisAdi))
            ServisAdi = servisAdi.Trim();
    }
}
