using System.Net.Sockets;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;

namespace EvleBex.Core.Koruma;

/// <summary>
/// Saldırı kalkanı (brute-force korumasi): (1) <c>OlayKaynagi</c>ndan yeni basarisiz oturum
/// açma denemelerini okur; (2) bir adresin sayim penceresindeki basarisiz denemeleri esige
/// ulasirsa adresi engeller (<c>EngelDakika</c> sonra kalkar; <c>EngelDakika</c>=0 ise
/// engel kalicidir ve yalniz elle kaldirilir);
/// (3) engelli adresleri <c>GuvenlikDuvari</c> ile esitler; suresi dolanlari acar.
/// Muaf adresler asla engellenmez.
/// </summary>
public sealed class SaldiriKalkani
{
    private readonly Ayarlar _ayar;
    private readonly KullaniciDeposu _depo;
    private readonly GuvenlikDuvari _duvar;
    private readonly OlayKaynagi _kaynak;
    private readonly Action<string> _gunluk;
    private readonly MuafListesi _muaf;
    private readonly Func<bool> _etkin;

    /// <param name="kaynak">Olay kaynagi; verilmezse varsayilan <c>OlayKaynagi</c> kullanılır.</param>
    public SaldiriKalkani(Ayarlar ayar, KullaniciDeposu depo, Action<string> gunluk,
                          GuvenlikDuvari? duvar = null, OlayKaynagi? kaynak = null,
                          Func<bool>? etkin = null)
    {
        _ayar = ayar;
        _depo = depo;
        _gunluk = gunluk;
        // Without a delegate the shield is always enabled; a false result stops Baslarken and
        // Denetle but never the manual unblock or block.
        _etkin = etkin ?? (() => true);
        _duvar = duvar ?? new GuvenlikDuvari(gunluk);
        _kaynak = kaynak ?? new OlayKaynagi(gunluk);
        // The exempt list is built once from settings, so later changes to MuafAdresler need a new
        // instance.
        _muaf = new MuafListesi(ayar.MuafAdresler, ayar.YerelAgiMuafTut);
    }

    /// <summary>Muaf tutulan adres girdileri.</summary>
    public IReadOnlyList<string> MuafAdresler => _muaf.Girdiler;

    public void Baslarken(DateTimeOffset an)
    {
        if (!Calisir(out var sebep))
        {
            // When protection cannot run, the firewall rules are removed so no stale block
            // outlives a disabled shield.
            _duvar.Sil();
            _gunluk(sebep);
            return;
        }
        // Expired blocks are released before syncing, so the firewall starts with only blocks that
        // are still open.
        _depo.SuresiDolanlariAc(an);
        DuvariEsitle(an);
        _gunluk($"Saldiri korumasi acik: {_ayar.SayimDakika} dakikada {_ayar.BasarisizEsik} "
            + "basarisiz deneme -> " + (_ayar.EngelDakika > 0
                ? $"{_ayar.EngelDakika} dakika engel."
                : "kalici engel.")
            + " Muaf: " + string.Join(", ", _muaf.Girdiler));
    }

    public void Denetle(DateTimeOffset an)
    {
        if (!Calisir(out _)) return;
        // Expiry alone can change the open set, so it marks a resync even when no new attempt
        // arrives.
        var degisti = _depo.SuresiDolanlariAc(an) > 0;   // süresi geçenler çözülür
        foreach (var deneme in _kaynak.Yenileri())
        {
            if (Isle(deneme, an)) degisti = true;
        }
        // The firewall is synced once per pass, not once per attempt, and only when something
        // changed.
        if (degisti) DuvariEsitle(an);
    }

    /// <summary>Bir yeni deneme: sayaç (kayar pencere) kontrol ve tam esik varsa engelle.</summary>
    private bool Isle(BasarisizGiris deneme, DateTimeOffset an)
    {
        // Exempt addresses are dropped before any recording, so they never count towards the
        // threshold.
        if (_muaf.Muaf(deneme.Adres)) return false;
        if (_ayar.DenemeKaydi)
            _depo.DenemeKaydet(deneme.Adres, deneme.Kullanici, deneme.Tur, deneme.Sebep,
                               deneme.Istasyon, deneme.Zaman);
        var satir = _depo.DenemeIsle(deneme.Adres, deneme.Kullanici, deneme.Zaman,
                                     Math.Max(1, _ayar.SayimDakika));
        // An already blocked address is not blocked again; threshold and window are clamped to at
        // least 1, so zero blocks on the first failure.
        if (satir.Engelli || satir.Deneme < Math.Max(1, _ayar.BasarisizEsik)) return false;

        // EngelDakika=0 ise süre yok: kalıcı engel (yalnız elle açılır).
        DateTimeOffset? acilis = _ayar.EngelDakika > 0
            ? an.AddMinutes(_ayar.EngelDakika) : null;
        // With a threshold of 5 and EngelDakika 30, the fifth failure at 10:00 blocks until 10:30.
        _depo.Engelle(deneme.Adres, an, acilis);
        _gunluk($"Engellendi: {deneme.Adres} - {satir.Deneme} basarisiz deneme"
            + (string.IsNullOrWhiteSpace(satir.Kullanicilar) ? "" : " (" + satir.Kullanicilar + ")")
            + (acilis is null ? ", kalici." : $", {_ayar.EngelDakika} dakika."));
        return true;
    }

    public void EngeliKaldir(string adres, DateTimeOffset an)
    {
        _depo.EngeliKaldir(adres);
        DuvariEsitle(an);
        _gunluk("Engel kaldirildi: " + adres);
    }

    /// <summary>Bir adresi elle (süresiz ya da belirli süreli) engeller.</summary>
    public void ElleEngelle(string adres, DateTimeOffset an, bool kalici)
    {
        if (_muaf.Muaf(adres))
        {
            _gunluk("Engellenmedi: " + adres + " muaf listesinde.");
            return;
        }
        // Processing an attempt first presumably ensures the address has a row before Engelle.
        _depo.DenemeIsle(adres, null, an, Math.Max(1, _ayar.SayimDakika));
        // A timed manual block lasts at least one minute, even when EngelDakika is 0 (where
        // automatic blocks are permanent).
        _depo.Engelle(adres, an, kalici ? null : an.AddMinutes(Math.Max(1, _ayar.EngelDakika)));
        DuvariEsitle(an);
        _gunluk("Elle engellendi: " + adres);
    }

    /// <summary>Süresi dolmamış (açık) engellerin adresleri.</summary>
    public IReadOnlyList<string> AcikAdresler(DateTimeOffset an)
        => [.. _depo.AcikEngeller(an, Math.Max(1, _ayar.AzamiEngel)).Select(e => e.Adres)];

    public void Esitle(DateTimeOffset an) => DuvariEsitle(an);

    private void DuvariEsitle(DateTimeOffset an)
    {
        // The firewall list is capped at AzamiEngel, at least 1, so only that many open blocks are
        // pushed.
        var acik = _depo.AcikEngeller(an, Math.Max(1, _ayar.AzamiEngel));
        _duvar.Esitle([.. acik.Select(e => e.Adres)]);
    }

    /// <summary>Korumanın çalışıp çalışmayacağı (ayar açık + dönem geçerli) ve neden.</summary>
    public bool Calisir(out string sebep)
    {
        if (!_ayar.SaldiriKorumasi)
        {
            sebep = "Saldiri korumasi ayardan kapali.";
            return false;
        }
        if (!_etkin())
        {
            sebep = "Deneme suresi doldu; saldiri korumasi durdu.";
            return false;
        }
        sebep = "";
        return true;
    }

    public void Bakim(DateTimeOffset an)
    {
        // Block records are pruned after a fixed 30 days, whatever the settings say.
        _depo.EngelBudama(an.AddDays(-30));
        // At least one day and at least 1000 attempt records are kept, whatever the settings say.
        _depo.DenemeBudama(an.AddDays(-Math.Max(1, _ayar.DenemeKaydiGun)),
                           Math.Max(1000, _ayar.AzamiDenemeKaydi));
    }
}
