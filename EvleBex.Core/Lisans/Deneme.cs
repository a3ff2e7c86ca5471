using EvleBex.Core.Ayar;

namespace EvleBex.Core.Lisans;

/// <summary>
/// Yerel 14 gunluk deneme. Baslangic veri klasorundeki deneme.kayit dosyasina makineye kilitli
/// olarak bir kez yazilir; gorulen en gec an da orada tutulur, saat geri alininca gun geri gelmez.
/// </summary>
public sealed class Deneme
{
    public const int Gun = 14;

    private readonly string? _yol;
    private readonly DateTimeOffset _baslangic;
    private DateTimeOffset _son;

    private Deneme(string? yol, DateTimeOffset baslangic, DateTimeOffset son)
    {
        _yol = yol;
        _baslangic = baslangic;
        _son = son;
    }

    public static Deneme Kur(Ayarlar ayar)
    {
        var yol = ayar.Yol("deneme.kayit");
        var simdi = DateTimeOffset.Now;
        try
        {
            if (!File.Exists(yol))
            {
                Directory.CreateDirectory(ayar.VeriKlasoru);
                // CreateNew: var olan kayit asla ezilmez.
                using var dosya = new FileStream(yol, FileMode.CreateNew);
                var ham = Kilit(simdi, simdi);
                dosya.Write(ham, 0, ham.Length);
            }
            if (Depo.Koruma.Ac(File.ReadAllBytes(yol))?.Split(';') is [var b, var s]
                && long.TryParse(b, out var bas) && long.TryParse(s, out var son))
                return new Deneme(yol, DateTimeOffset.FromUnixTimeMilliseconds(bas).ToLocalTime(),
                    DateTimeOffset.FromUnixTimeMilliseconds(son).ToLocalTime());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Okunamayan ya da elle degistirilmis kayit denemeyi bitmis sayar; dosyaya dokunulmaz.
        return new Deneme(null, simdi.AddDays(-Gun), simdi);
    }

    public DenemeDurumu Durum(DateTimeOffset an)
    {
        if (an > _son)
        {
            _son = an;
            if (_yol != null) Yaz(_yol);
        }
        var bitis = _baslangic.AddDays(Gun);
        var kalan = (int)Math.Ceiling((bitis - _son).TotalDays);
        return kalan > 0
            ? new DenemeDurumu(true, kalan, Dil.Al("Deneme sürümü - {0} gün kaldı.", kalan))
            : new DenemeDurumu(false, 0, Dil.Al("Deneme süresi {0} tarihinde doldu.", bitis.ToString("dd.MM.yyyy")));
    }

    private void Yaz(string yol)
    {
        try
        {
            File.WriteAllBytes(yol + ".yeni", Kilit(_baslangic, _son));
            File.Move(yol + ".yeni", yol, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static byte[] Kilit(DateTimeOffset baslangic, DateTimeOffset son) =>
        Depo.Koruma.Kilitle($"{baslangic.ToUnixTimeMilliseconds()};{son.ToUnixTimeMilliseconds()}");
}

/// <summary>Denemenin o anki durumu; Mesaj kullaniciya gosterilir.</summary>
public sealed record DenemeDurumu(bool Gecerli, int KalanGun, string Mesaj);
