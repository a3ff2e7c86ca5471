/*
 * Supplies window branding: the embedded logo is loaded once on first access to Logo, and the
 * window icon is taken from the running executable. Either returns null when unavailable or on IO
 * or argument errors.
 */
namespace EvleBex.Yonetim;

internal static class Marka
{
    private static readonly Lazy<Image?> Yuklu = new(Yukle);

    public static Image? Logo => Yuklu.Value;

    public static Icon? PencereSimgesi()
    {
        try
        {
            return Environment.ProcessPath is { } yol ? Icon.ExtractAssociatedIcon(yol) : null;
        }
        catch (Exception ex) when (ex is IOException || ex is ArgumentException)
        {
            return null;
        }
    }

    private static Image? Yukle()
    {
        try
        {
            using var akis = typeof(Marka).Assembly.GetManifestResourceStream("evlebex-logo.png");
            if (akis is null) return null;
            using var ham = Image.FromStream(akis);
            // Copied into a standalone Bitmap so the resource stream can be disposed safely.
            return new Bitmap(ham);
        }
        catch (Exception ex) when (ex is IOException || ex is ArgumentException)
        {
            return null;
        }
    }
}
