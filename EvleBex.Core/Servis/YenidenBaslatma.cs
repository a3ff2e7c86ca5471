using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using EvleBex.Core.Ayar;
using EvleBex.Core.Oturumlar;

namespace EvleBex.Core.Servis;

/// <summary>
/// Planli yeniden baslatma: "SS:DD" saatinde (gun listesi bossa her gun) sunucuyu
/// <c>shutdown</c> ile yeniden baslatir; uyari suresi kadar once oturumlara ileti gider.
/// Servis dakikada bir <see cref="Denetle"/> cagirir.
/// </summary>
public sealed class YenidenBaslatma
{
    /// <summary>DayOfWeek sirasiyla gun adlari (Turkce, kisaltma, Ingilizce).</summary>
    private static readonly string[][] GunAdlari =
    [
        ["pazar", "paz", "sunday", "sun"],
        ["pazartesi", "pzt", "monday", "mon"],
        ["sali", "sal", "tuesday", "tue"],
        ["carsamba", "car", "wednesday", "wed"],
        ["persembe", "per", "thursday", "thu"],
        ["cuma", "cum", "friday", "fri"],
        ["cumartesi", "cmt", "saturday", "sat"],
    ];

    private Ayarlar _ayar;
    private readonly Action<string> _gunluk;
    private readonly Func<string, bool> _kapat;
    private DateTime _onceki;
    private DateTime _uyarilan;

    /// <param name="kapat">Verilmezse <c>shutdown</c> komutu calisir (testler icin).</param>
    public YenidenBaslatma(Ayarlar ayar, Action<string> gunluk, Func<string, bool>? kapat = null)
    {
        _ayar = ayar;
        _gunluk = gunluk;
        _kapat = kapat ?? Shutdown;
        _onceki = DateTime.Now;
    }

    public void AyarYenile(Ayarlar ayar) => _ayar = ayar;

    /// <summary>
    /// Onceki denetimden bu yana gecilen planli an varsa yeniden baslatir; servis gec acildiysa ya
    /// da saat sonradan geriye alindiysa o an atlanir.
    /// </summary>
    public void Denetle(DateTime? an = null, IReadOnlyList<OturumBilgisi>? oturumlar = null)
    {
        var simdi = an ?? DateTime.Now;
        var onceki = _onceki;
        _onceki = simdi;
        if (!Saat(_ayar.YenidenBaslatSaat, out var saat)) return;
        var uyari = TimeSpan.FromMinutes(Math.Max(0, _ayar.YenidenBaslatUyariDakika));
        for (int g = -1; g <= 1; g++)
        {
            var hedef = simdi.Date.AddDays(g) + saat;
            if (!GunUyar(hedef.DayOfWeek, _ayar.YenidenBaslatGunler)) continue;
            if (onceki < hedef && hedef <= simdi)
            {
                Baslat(oturumlar ?? OturumServisi.Listele());
                return;
            }
            if (uyari > TimeSpan.Zero && hedef - uyari <= simdi && simdi < hedef && _uyarilan != hedef)
            {
                _uyarilan = hedef;
                Uyar(oturumlar ?? OturumServisi.Listele(), (int)Math.Ceiling((hedef - simdi).TotalMinutes));
            }
        }
    }

    /// <summary>"SS:DD" (ornek 03:30, 3:5); bos ya da bozuksa false.</summary>
    public static bool Saat(string? metin, out TimeSpan saat)
    {
        saat = default;
        var p = (metin ?? "").Split(':');
        if (p.Length != 2 || !int.TryParse(p[0], out var s) || !int.TryParse(p[1], out var d)
            || s is < 0 or > 23 || d is < 0 or > 59) return false;
        saat = new TimeSpan(s, d, 0);
        return true;
    }

    /// <summary>Gun listesi bossa her gun; degilse gunun adi (buyuk/kucuk harf, Turkce harf farki onemsiz) listede olmali.</summary>
    public static bool GunUyar(DayOfWeek gun, IReadOnlyCollection<string> gunler) =>
        gunler.Count == 0 || gunler.Any(g => GunAdlari[(int)gun].Contains(Sadele(g)));

    private static string Sadele(string metin)
    {
        var sonuc = metin.Trim().ToLower(new CultureInfo("tr-TR"));
        foreach (var (a, b) in new[] { ('ı', 'i'), ('ş', 's'), ('ç', 'c'), ('ğ', 'g'), ('ü', 'u'), ('ö', 'o') })
            sonuc = sonuc.Replace(a, b);
        return sonuc;
    }

    private void Uyar(IReadOnlyList<OturumBilgisi> oturumlar, int dakika)
    {
        foreach (var o in oturumlar.Where(o => o.KullaniciOturumu && o.Durum == OturumDurumu.Aktif))
            OturumServisi.Uyar(o.Kimlik, _ayar.Yayinci,
                $"Sunucu {dakika} dakika içinde planlı olarak yeniden başlatılacak.\r\n\r\nAçık işlerinizi kaydedin.");
        _gunluk($"Planli yeniden baslatma uyarisi gonderildi ({dakika} dk kaldi).");
    }

    private void Baslat(IReadOnlyList<OturumBilgisi> oturumlar)
    {
        int acik = oturumlar.Count(o => o.KullaniciOturumu);
        if (acik > 0 && !_ayar.OturumVarsaBaslat)
        {
            _gunluk($"Planli yeniden baslatma atlandi: {acik} acik oturum var.");
            return;
        }
        _gunluk("Planli yeniden baslatma: sunucu yeniden baslatiliyor.");
        if (!_kapat("/r /f /t 0 /d p:0:0 /c \"EvleBex planli yeniden baslatma\""))
            _gunluk("Yeniden baslatma komutu calistirilamadi.");
    }

    private bool Shutdown(string arguman)
    {
        try
        {
            using var surec = Process.Start(new ProcessStartInfo
            {
                FileName = "shutdown", Arguments = arguman, UseShellExecute = false, CreateNoWindow = true
            });
            return surec is not null && surec.WaitForExit(15000) && surec.ExitCode == 0;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            _gunluk("shutdown calistirilamadi: " + e.Message);
            return false;
        }
    }
}
