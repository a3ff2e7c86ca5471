// Tek exe: yayin paketi (yonetim, servis, kapi) bu dosyanin icine gomulu
// gelir. Calistirilinca klasore acar, ayar dosyasini yazar, servisi kurar,
// oturum acilis gorevini kaydeder, baslat menusu kisayollarini olusturur ve
// kaldirma kaydini yapar.

namespace EvleBex.Kurulum;

/// <summary>
/// Defaults match the fallbacks used in Main, so an option left off the command line gets the same
/// value either way.
/// </summary>
internal sealed class Secenekler
{
    public string Hedef { get; set; } = Ortak.VarsayilanHedef;
    public string Veri { get; set; } = Ortak.VarsayilanVeri;
    public string LisansAnahtari { get; set; } = "";
    public string KurtarmaHesabi { get; set; } = "kurtarma";
    public bool Sessiz { get; set; }
    public bool VeriyiSil { get; set; }
}

internal static class Program
{
    /// <summary>
    /// Help is checked before the administrator test, so it works without elevation. Exit code 1
    /// means missing rights or an unexpected exception; otherwise the code is whatever the install
    /// or removal step returns.
    /// </summary>
    private static int Main(string[] args)
    {
        // Komut ciktilarinda Turkce karakterler bozulmasin.
        // BOM'suz: Mono UTF8 ile her akisin basina BOM yazar.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);

        if (args.Any(a => a == "/?" || a == "-?" || a == "/yardim" || a == "--help"))
        {
            Yardim();
            return 0;
        }

        // Flags match whole arguments without case, so /KALDIR works but /kaldir:1 does not.
        bool kaldir    = Bayrak(args, "/kaldir");
        bool sessiz    = Bayrak(args, "/sessiz");
        bool veriyiSil = Bayrak(args, "/veriyisil");

        // Each valued option takes the argument after it; an absent option falls back to the
        // default.
        var secenek = new Secenekler
        {
            Sessiz = sessiz,
            VeriyiSil = veriyiSil,
            LisansAnahtari = Deger(args, "/anahtar") ?? "",
            KurtarmaHesabi = Deger(args, "/kurtarma") ?? "kurtarma",
            Hedef = Deger(args, "/hedef") ?? Ortak.VarsayilanHedef,
            Veri = Deger(args, "/veri") ?? Ortak.VarsayilanVeri
        };
        // Set before the banner and any other output.
        Ortak.SessizKip(sessiz);

        Baslik(kaldir);

        // Checked after parsing and before any change to the system.
        if (!Ortak.YoneticiMi())
        {
            Ortak.Hata("Bu kurulum yonetici olarak calistirilmalidir.");
            Ortak.Hata("Dosyaya sag tiklayip 'Yonetici olarak calistir' secin.");
            Bekle(sessiz);
            return 1;
        }

        try
        {
            // Bekle runs on every exit path, so an interactive window stays open long enough to
            // show the result.
            int kod = kaldir ? Kaldirma.Calistir(secenek) : Kurulum.Calistir(secenek);
            Bekle(sessiz);
            return kod;
        }
        catch (UnauthorizedAccessException e)
        {
            Ortak.Hata("Yetki hatasi: " + e.Message);
            Bekle(sessiz);
            return 1;
        }
        catch (Exception e)
        {
            Ortak.Hata("Beklenmedik hata: " + e.GetType().Name + ": " + e.Message);
            Bekle(sessiz);
            return 1;
        }
    }

    private static void Baslik(bool kaldir)
    {
        Ortak.Yaz("");
        Ortak.Yaz("  EvleBex - Terminal Server ikinci adim dogrulama");
        Ortak.Yaz("  Ornek Yazilim   surum " + Ortak.Surum);
        Ortak.Yaz("  " + new string('-', 52));
        Ortak.Yaz(kaldir ? "  KALDIRMA" : "  KURULUM");
    }

    private static void Bekle(bool sessiz)
    {
        // Silent runs and redirected input skip the prompt, so unattended deployments never block
        // on ReadLine.
        if (sessiz || Console.IsInputRedirected) return;
        Ortak.Yaz("");
        Ortak.Yaz("Kapatmak icin Enter'a basin.");
        Console.ReadLine();
    }

    private static void Yardim()
    {
        Console.WriteLine("""
            EvleBex kurulumu

              EvleBex.Kurulum.exe [secenekler]

              /anahtar TSG-...   lisans anahtari (girilmezse 14 gunluk deneme baslar)
              /hedef YOL         program klasoru (varsayilan: Program Files\Ornek\EvleBex)
              /veri YOL          veri klasoru   (varsayilan: ProgramData\Ornek\EvleBex)
              /kurtarma AD       ikinci adimdan muaf hesap (varsayilan: kurtarma)
              /sessiz            soru sormaz, beklemez (dagitim icin)
              /kaldir            kaldirir
              /veriyisil         kaldirirken kullanici kayitlarini da siler
              /?                 bu yardim

            Ornekler:
              EvleBex.Kurulum.exe
              EvleBex.Kurulum.exe /anahtar TSG-ABCDE-FGHIJ-KLMNO-PQRST /sessiz
              EvleBex.Kurulum.exe /kaldir
            """);
    }

    private static bool Bayrak(string[] args, string ad) =>
        args.Any(a => a.Equals(ad, StringComparison.OrdinalIgnoreCase));

    private static string? Deger(string[] args, string ad)
    {
        // Only the first occurrence counts. A flag at the end with nothing after it gives null, as
        // with ["/hedef"], while ["/hedef", "D:\X"] gives "D:\X".
        int i = Array.FindIndex(args, a => a.Equals(ad, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
