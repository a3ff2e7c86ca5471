using System.Runtime.InteropServices;

namespace EvleBex.Kapi;

/// <summary>Kapi penceresinin oturumdaki yeri: one getirme.</summary>
public static class Oturum
{
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr pencere, int komut);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(IntPtr pencere);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr pencere);

    /// <summary>Pencereyi kucultulmusse geri acar, en uste ve odaga getirir.</summary>
    public static void OneGetir(IntPtr pencere)
    {
        ShowWindow(pencere, SW_RESTORE);
        BringWindowToTop(pencere);
        SetForegroundWindow(pencere);
    }
}
