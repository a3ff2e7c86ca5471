using System.Net.Http.Json;
using System.Text.Json;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;

namespace EvleBex.Core.Lisans;

/// <summary>
/// Lisansi barindiran program tarafi. Lisans sunucuyla <see cref="DogrulaAsync"/> ile dogrulanir;
/// giris karari <see cref="Karar"/> ile verilir.
///
/// Lisans onaylanmamis ve lokal deneme suresi gecmisse varsayilan eylem <b>Engelle</b>'dir.
/// Buna izin, yalnizca "Lisanssiz Gecir" ayaridir; o zaman sebep <see cref="GirisKarari.Sebep"/> ile iletilir.
/// </summary>
public sealed class LisansYonetici : IDisposable
{
    private Ayarlar _ayar;
    private readonly KullaniciDeposu _depo;
    private readonly LisansIstemci _istemci;
    private readonly bool _istemciBenim;
    private readonly Deneme _deneme;
    private string? _cihaz;

    /// <param name="istemciSahipligi">true ise istemci bu nesneyle birlikte kapatilir.</param>
    /// <param name="deneme">Verilmezse <c>Deneme.Kur</c> ile kurulur.</param>
    public LisansYonetici(Ayarlar ayar, KullaniciDeposu depo, LisansIstemci istemci,
        bool istemciSahipligi = false, Deneme? deneme = null)
    {
        _ayar = ayar;
        _depo = depo;
        _istemci = istemci;
        _istemciBenim = istemciSahipligi;
        _deneme = deneme ?? EvleBex.Core.Lisans.Deneme.Kur(ayar);
    }

    public static LisansYonetici Kur(Ayarlar ayar, KullaniciDeposu depo)
        => new(ayar, depo, LisansIstemci.Kur(ayar), istemciSahipligi: true);

    /// <summary>Degisen ayarlar; son sonuc ve deneme kaydi korunur.</summary>
    public void AyarYenile(Ayarlar ayar) => _ayar = ayar;

    /// <summary>
    /// Son alinan dogrulama sonucu. Henuz dogrulama yapilmadiysa <c>null</c>.
    /// </summary>
    public LisansSonuc? Son { get; private set; }

    /// <summary>Bu kurulum icin kalici parmak izi.</summary>
    public string Cihaz => _cihaz ??= CihazParmakIzi.Uret(Path.Combine(_ayar.VeriKlasoru, "cihaz.kimlik"));

    /// <summary>
    /// Lisansi sunucuyla dogrular; istenirse durum ozetini de iletir. Sonuc <see cref="Son"/>'a yazilir.
    /// </summary>
    public async Task<LisansSonuc> DogrulaAsync(bool durumBildir = true, CancellationToken iptal = default)
    {
        var simdi = DateTimeOffset.Now;
        var istek = new LisansIstek
        {
            Anahtar = _ayar.LisansAnahtar,
            Cihaz = Cihaz,
            Surum = Ayarlar.Surum,
        };

        // Event sending is allowed only by the previous server answer, so the very first check
        // after start never sends events, even with the status summary on.
        var olayIzni = Son?.OlayGonderilebilir ?? false;
        // Stays empty when no status is sent, so a server answer then marks nothing as reported.
        IReadOnlyList<KullaniciDeposu.OlayKaydi> gonderilen = [];
        if (durumBildir)
        {
            (istek.Durum, gonderilen) = DurumHazirla(simdi, olayIzni);
        }

        var sonuc = await _istemci.DogrulaAsync(istek, iptal).ConfigureAwait(false);
        // Son is overwritten whatever the source, so a non-server result also replaces the last
        // server answer that Karar and the user limit rely on.
        Son = sonuc;

        // Iletilen olaylar yalnizca sunucu cevap verdiyse isaretlenir; aksi halde sonraki dogrulama yeniden dener.
        if (sonuc.Kaynak == LisansKaynak.Sunucu && gonderilen.Count > 0)
        {
            _depo.OlaylariIsaretle(gonderilen.Select(o => o.Id));
        }

        return sonuc;
    }

    /// <summary>
    /// Sunucuya gidecek durum ozetini hazirlar; olay izni varsa en fazla 100 bildirilmemis olay eklenir.
    /// </summary>
    private (DurumOzeti Durum, IReadOnlyList<KullaniciDeposu.OlayKaydi> Gonderilen) DurumHazirla(
        DateTimeOffset simdi, bool olayIzni)
    {
        var sayim = _depo.Say(simdi);
        var durum = Ozetle(sayim);
        durum.Uyari = Uyari(sayim);
        durum.KullanimOzeti = KullanimHazirla(simdi);

        if (!olayIzni)
        {
            return (durum, []);
        }
        // At most 100 unreported events go per check; the rest wait for later checks because only
        // the sent records get marked.
        var olaylar = _depo.BildirilmemisOlaylar(100);
        if (olaylar.Count == 0)
        {
            return (durum, []);
        }
        // The returned list must be the same records that were put in the summary, since their Ids
        // are what DogrulaAsync marks as reported.
        durum.Olaylar = olaylar.Select(o => new Olay
        {
            Kullanici = o.Kullanici,
            Yontem = o.Yontem,
            Sonuc = o.Sonuc,
            Ayrinti = o.Ayrinti,
            Zaman = o.Zaman.ToString("o"),
        }).ToList();
        return (durum, olaylar);
    }

    /// <summary>
    /// Gunluk kullanim ozeti — yalnizca <c>OzetGonder</c> ve <c>OturumKaydi</c> acikken ve ozet
    /// doluyken (<see cref="KullaniciDeposu.KullanimOzeti.Dolu"/>) eklenir.
    /// </summary>
    private Kullanim? KullanimHazirla(DateTimeOffset simdi)
    {
        // Usage is sent only when both sending and session logging are on; with logging off there
        // is no data to summarise.
        if (!_ayar.OzetGonder || !_ayar.OturumKaydi)
        {
            return null;
        }
        var ozet = _depo.Kullanim(simdi);
        if (!ozet.Dolu)
        {
            return null;
        }
        return new Kullanim
        {
            Gun = ozet.Gun,
            Oturum = ozet.Oturum,
            Kisi = ozet.Kisi,
            BagliDakika = ozet.BagliDakika,
            CalismaDakika = ozet.CalismaDakika,
            BostaDakika = ozet.BostaDakika,
            KopukDakika = ozet.KopukDakika,
        };
    }

    /// <summary>Durum ozetindeki uyari metni.</summary>
    private string? Uyari(KullaniciDeposu.Sayim sayim)
    {
        // A limit of zero or no server answer means no limit, so no over-limit warning is given.
        var sinir = Son?.Cevap?.AzamiKullanici ?? 0;
        if (sinir > 0 && sayim.KullaniciSayisi > sinir)
        {
            return $"Kullanici sayisi lisans sinirini asti: {sayim.KullaniciSayisi}/{sinir}.";
        }
        // Example: 10 users with 7 set up gives "3 kullanici ikinci adimi henuz kurmadi."; with
        // none missing the warning is null.
        var ikinciYok = sayim.KullaniciSayisi - sayim.Kurulu2fa;
        return ikinciYok > 0 ? $"{ikinciYok} kullanici ikinci adimi henuz kurmadi." : null;
    }

    /// <summary>Sayimdan durum ozetinin ortak alanlari (lisans ve deneme bildirimi).</summary>
    internal static DurumOzeti Ozetle(KullaniciDeposu.Sayim sayim) => new()
    {
        Surum = Ayarlar.Surum,
        Isletim = Environment.OSVersion.VersionString,
        ServisDurumu = "calisiyor",
        KullaniciSayisi = sayim.KullaniciSayisi,
        Kurulu2fa = sayim.Kurulu2fa,
        Basarili24s = sayim.Basarili24s,
        Basarisiz24s = sayim.Basarisiz24s,
        SonGiris = sayim.SonGiris?.ToString("o"),
    };

    /// <summary>Lokal deneme sayacinin durumu — <see cref="Son"/>'dan bagimsizdir.</summary>
    public DenemeDurumu Deneme(DateTimeOffset? an = null) => _deneme.Durum(an ?? DateTimeOffset.Now);

    /// <summary>
    /// Giris karari. Lisans calisabilir ya da lokal deneme gecerliyse giris sorulur; degilse
    /// "Lisanssiz Gecir" ayarina gore atlanir ya da engellenir.
    /// </summary>
    public GirisKarari Karar()
    {
        // A usable licence always wins over the trial and needs no reason text.
        if (Son is { Calisabilir: true })
        {
            return new GirisKarari(GirisEylem.Sor, null);
        }
        var deneme = Deneme();
        if (deneme.Gecerli)
        {
            // The trial message goes with the prompt so the user sees the remaining trial state.
            return new GirisKarari(GirisEylem.Sor, deneme.Mesaj);
        }
        // Reason order: the result note, then the server's user message, then the trial message.
        var sebep = Son?.Not ?? Son?.Cevap?.KullaniciMesaji() ?? deneme.Mesaj;
        return _ayar.LisanssizGecir ? new GirisKarari(GirisEylem.Atla, sebep) : new GirisKarari(GirisEylem.Engelle, sebep);
    }

    /// <summary>Kullanici ekleme oncesi tavan denetimi. Sinir yoksa hep izin verir.</summary>
    public bool YeniKullaniciEklenebilir(out string? sebep)
    {
        // Same rule as the warning: no answer or a limit of zero or less allows any number of
        // users.
        var sinir = Son?.Cevap?.AzamiKullanici ?? 0;
        if (sinir <= 0)
        {
            sebep = null;
            return true;
        }
        var simdi = DateTimeOffset.Now;
        var mevcut = _depo.Say(simdi).KullaniciSayisi;
        // Strictly less, so with a limit of 5 and 5 records the sixth is refused.
        if (mevcut < sinir)
        {
            sebep = null;
            return true;
        }
        sebep = $"Lisans {sinir} kullaniciya kadar; su an {mevcut} kayit var. " +
            "Tekbiz Yazilim ile gorusun.";
        return false;
    }

    public void Dispose()
    {
        if (_istemciBenim)
        {
            // The client is closed only when this object built or was given ownership of it, as
            // Kur does.
            _istemci.Dispose();
        }
    }
}

public enum GirisEylem
{
    Atla,
    Sor,
    Engelle,
}

public sealed record GirisKarari(GirisEylem Eylem, string? Sebep);
