using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Lisans;

namespace EvleBex.Core.Bildirim;

/// <summary>Kullanicinin yontemini destekleyen ilk gondericiyi kullanan gonderici.</summary>
public sealed class Gonderici : IKodGonderici
{
    private readonly IReadOnlyList<IKodGonderici> _gondericiler;

    public Gonderici(IReadOnlyList<IKodGonderici> gondericiler)
    {
        _gondericiler = gondericiler;
    }

    /// <summary>
    /// Verilen SMTP / NetGSM bilgi kaynaklarina gore gondericileri kurar; bilgiler
    /// her gonderimde yeniden okunur. Hicbiri verilmezse yapilandirilmamis
    /// gonderici kullanilir.
    /// </summary>
    public static Gonderici Kur(Ayarlar ayar, Func<SmsBilgisi>? smsBilgisi = null,
        Func<EpostaBilgisi>? epostaBilgisi = null)
    {
        // Order matters: e-mail is added before SMS, and GonderAsync picks the first sender that
        // supports the method.
        var liste = new List<IKodGonderici>();
        if (epostaBilgisi is not null)
            liste.Add(new SmtpGonderici(epostaBilgisi, ayar));
        if (smsBilgisi is not null)
            liste.Add(new NetgsmGonderici(smsBilgisi, ayar));
        // The fallback sender keeps the list non-empty so callers get an explanatory error rather
        // than no sender.
        if (liste.Count == 0)
            liste.Add(new YapilandirilmamisGonderici());
        return new Gonderici(liste);
    }

    public bool Destekler(Yontem yontem) =>
        _gondericiler.Any(g => g.Destekler(yontem));

    public async Task<GonderimSonuc> GonderAsync(Kullanici kullanici, string kod,
        CancellationToken iptal = default)
    {
        // Destekler re-reads credentials on each call, so availability reflects the current
        // settings at send time.
        var g = _gondericiler.FirstOrDefault(x => x.Destekler(kullanici.Yontem));
        // Also reached when the only sender is YapilandirilmamisGonderici, since it supports no
        // method.
        if (g is null)
            return GonderimSonuc.Olmadi(
                $"'{Kullanici.YontemAdi(kullanici.Yontem)}' yontemi icin gonderici yapilandirilmamis.");
        return await g.GonderAsync(kullanici, kod, iptal).ConfigureAwait(false);
    }
}

/// <summary>Gonderim sonucu — basariliysa gizlenmis hedef, degilse hata metni.</summary>
public sealed record GonderimSonuc(bool Basarili, string? Hedef, string? Hata)
{
    public static GonderimSonuc Oldu(string hedef) => new(true, hedef, null);

    public static GonderimSonuc Olmadi(string hata) => new(false, null, hata);
}

/// <summary>
/// Hicbir gonderici yapilandirilmadiginda kullanilir; hicbir yontemi desteklemez
/// ve her gonderimde hata doner.
/// </summary>
public sealed class YapilandirilmamisGonderici : IKodGonderici
{
    public bool Destekler(Yontem yontem) => false;

    public Task<GonderimSonuc> GonderAsync(Kullanici kullanici, string kod,
        CancellationToken iptal = default) =>
        Task.FromResult(GonderimSonuc.Olmadi(
            "Kod gonderici yapilandirilmamis (ayarlar.json > eposta / sms)."));
}
