// net48 uyumu: kodun cagirdigi .NET 8 WinForms API'lerinden .NET Framework 4.8'de olmayanlar.
namespace System.Windows.Forms
{
    /// <summary>.NET Framework'te DPI kipi app.config ile secilir; burada yalniz ad olarak var.</summary>
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

// Kuresel ad alaninda: ApplicationConfiguration da orada.
internal static class Uyum
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(Control.ControlCollection denetimler)
    {
        public void AddRange(params Control[] controls) => denetimler.AddRange(controls);
    }

    extension(TextBox kutu)
    {
        /// <summary>.NET Framework kutusunda ipucu yazisi yok; atama bir sey yapmaz.</summary>
        public string PlaceholderText
        {
            get => "";
            set { }
        }
    }
}
