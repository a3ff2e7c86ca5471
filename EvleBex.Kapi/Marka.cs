/*
 * Loads the embedded logo image on first use and caches it. A missing resource, or an I/O or
 * argument error while reading it, yields null instead of an exception.
 */
namespace EvleBex.Kapi;

public static class Marka
{
    /// <summary>
    /// Lazy's default thread-safe mode runs Yukle once, and every caller gets the cached result,
    /// including null.
    /// </summary>
    private static readonly Lazy<Image?> Yuklu = new(Yukle);

    /// null ise logo yok; çağıranlar bunu baştan kontrol edip sessizce atlamalı.
    public static Image? Logo => Yuklu.Value;

    private static Image? Yukle()
    {
        try
        {
            using Stream? akis = typeof(Marka).Assembly.GetManifestResourceStream("evlebex-logo.png");
            if (akis is null) return null;
            using Image resim = Image.FromStream(akis);
            // The image is copied into a new Bitmap because an Image from FromStream needs its
            // stream kept open; the copy lets both be disposed here.
            return new Bitmap(resim);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            return null;
        }
    }
}
