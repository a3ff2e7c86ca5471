using EvleBex.Core.Ayar;
using EvleBex.Core.Oturumlar;

namespace EvleBex.Core.Servis;

/// <summary>
/// Oturum acan ya da yeniden baglanan kullanicinin oturumunda kapiyi baslatir (servis uc
/// saniyede bir <see cref="Denetle"/> cagirir). "Kapi zorunlu" acikken gecilmeden kapanan kapi
/// bir kez yeniden acilir, yine kapanirsa oturum kapatilir.
/// </summary>
public sealed class KapiTetikleyici
{
    /// <summary>Baslatilan kapinin gorunmesi icin beklenen sure; gorunmezse kapanmis sayilir.</summary>
    public static readonly TimeSpan AcilisSuresi = TimeSpan.FromSeconds(30);

    private Ayarlar _ayar;
    private readonly string _kapiYolu;
    private readonly Action<string> _gunluk;
    private readonly KapiDefteri _defter;
    private readonly Func<string, bool> _kapiGerekli;
    private readonly Action<string, string?> _engellendi;
    private readonly IOturumOrtami _ortam;

    /// <summary>Bilinen kullanici oturumlari ve son durumlari.</summary>
    private readonly Dictionary<uint, OturumBilgisi> _bilinen = new();
    /// <summary>Kapisi acilip henuz gecilmemis oturumlar.</summary>
    private readonly Dictionary<uint, Izlem> _izlenen = new();

    private sealed class Izlem
    {
        public required string Kullanici;
        public DateTimeOffset Acilis;
        public int Kez;
        public bool Goruldu;
    }

    public KapiTetikleyici(Ayarlar ayar, string kapiYolu, Action<string> gunluk, KapiDefteri defter,
        Func<string, bool> kapiGerekli, Action<string, string?> engellendi, IOturumOrtami? ortam = null)
    {
        _ayar = ayar;
        _kapiYolu = kapiYolu;
        _gunluk = gunluk;
        _defter = defter;
        _kapiGerekli = kapiGerekli;
        _engellendi = engellendi;
        _ortam = ortam ?? new GercekOturumOrtami();
    }

    public void AyarYenile(Ayarlar ayar) => _ayar = ayar;

    /// <summary>Su an acik oturumlari bilinen sayar; onlarda kapi acilmaz.</summary>
    public void MevcutlariAtla()
    {
        foreach (var o in _ortam.Oturumlar().Where(o => o.KullaniciOturumu)) _bilinen[o.Kimlik] = o;
    }

    public void Denetle(DateTimeOffset? an = null)
    {
        var simdi = an ?? DateTimeOffset.Now;
        var oturumlar = _ortam.Oturumlar().Where(o => o.KullaniciOturumu).ToDictionary(o => o.Kimlik);

        // Biten oturumlar unutulur; ayni numara yeniden kullanilirsa gecmis sayilmasin.
        foreach (var kimlik in _bilinen.Keys.Where(k => !oturumlar.ContainsKey(k)).ToList())
        {
            _bilinen.Remove(kimlik);
            _izlenen.Remove(kimlik);
            _defter.Unut(kimlik);
        }

        foreach (var o in oturumlar.Values)
        {
            bool yeni = !_bilinen.TryGetValue(o.Kimlik, out var eski) || eski.Kullanici != o.Kullanici;
            bool geriGeldi = !yeni && eski!.Durum == OturumDurumu.Kopuk && o.Durum == OturumDurumu.Aktif;
            _bilinen[o.Kimlik] = o;
            // Kopuk gelen yeni oturumun kapisi baglandiginda (geriGeldi) acilir.
            if ((yeni || geriGeldi) && o.Durum == OturumDurumu.Aktif) Ac(o, simdi);
        }

        foreach (var (kimlik, izlem) in _izlenen.ToList()) Izle(kimlik, izlem, simdi);
    }

    private void Ac(OturumBilgisi o, DateTimeOffset simdi)
    {
        _defter.Unut(o.Kimlik);
        _izlenen.Remove(o.Kimlik);
        if (!_kapiGerekli(o.Kullanici)) return;
        var izlem = new Izlem { Kullanici = o.Kullanici };
        _izlenen[o.Kimlik] = izlem;
        Baslat(o.Kimlik, izlem, simdi);
    }

    private void Baslat(uint kimlik, Izlem izlem, DateTimeOffset simdi)
    {
        izlem.Acilis = simdi;
        izlem.Kez++;
        izlem.Goruldu = false;
        // Oturum acilisinda (AppSetup) zaten acilmis kapi ikinci kez baslatilmaz.
        if (_ortam.KapiCalisiyor(kimlik)) { izlem.Goruldu = true; return; }
        bool tamam = _ortam.DosyaVar(_kapiYolu) && _ortam.Baslat(kimlik, _kapiYolu);
        _gunluk(tamam
            ? $"Kapi baslatildi: {izlem.Kullanici} (oturum {kimlik})."
            : $"Kapi baslatilamadi: {izlem.Kullanici} (oturum {kimlik}).");
    }

    /// <summary>Gecilmemis kapinin kapanip kapanmadigina bakar; kapi zorunluysa geregini yapar.</summary>
    private void Izle(uint kimlik, Izlem izlem, DateTimeOffset simdi)
    {
        if (_defter.GectiMi(kimlik)) { _izlenen.Remove(kimlik); return; }
        if (_ortam.KapiCalisiyor(kimlik)) { izlem.Goruldu = true; return; }
        if (!izlem.Goruldu && simdi - izlem.Acilis < AcilisSuresi) return;

        // Kapi gecilmeden kapandi.
        if (!_ayar.KapiZorunlu) { _izlenen.Remove(kimlik); return; }
        if (izlem.Kez < 2)
        {
            _gunluk($"Kapi gecilmeden kapandi; yeniden aciliyor: {izlem.Kullanici} (oturum {kimlik}).");
            Baslat(kimlik, izlem, simdi);
            return;
        }
        _izlenen.Remove(kimlik);
        const string not = "Kapi gecilmeden kapatildi; oturum kapatildi.";
        _gunluk($"{not} {izlem.Kullanici} (oturum {kimlik})");
        _ortam.Kapat(kimlik);
        _engellendi(izlem.Kullanici, not);
    }
}
