using System;
using System.Collections.Generic;
using System.Linq;
using EvleBex.Core.Oturumlar;

namespace EvleBex.Core.Web;

/// <summary>
/// Portal sekmelerine verilen jetonları, o sekmeden açılan kullanıcı
/// oturumuyla eşleştiren iz.
/// </summary>
public sealed class PortalOturumIzi
{
    /// <summary>Bu süreden eski iz kayıtları silinir.</summary>
    public static readonly TimeSpan Omur = TimeSpan.FromHours(12);

    /// <summary>
    /// Bir jeton, açılış anında kullanıcının var olan oturumlarıyla birlikte
    /// kaydedilir; sonradan çıkan oturum bu jetonunki sayılır.
    /// </summary>
    public string Ac(string kullanici, IReadOnlyList<OturumBilgisi> mevcut, DateTimeOffset an,
        string? jeton = null)
    {
        // A blank or whitespace jeton gets a fresh 32-hex-digit Guid; a caller's jeton that is
        // already tracked is overwritten, dropping any session it had learned.
        jeton = string.IsNullOrWhiteSpace(jeton) ? Guid.NewGuid().ToString("N") : jeton;
        // Onceki holds every session the user had when the tab opened, so only sessions appearing
        // after this moment count as new.
        var onceki = Kendi(mevcut, kullanici).Select(o => o.Kimlik).ToHashSet();
        // Sessions disconnected at opening are kept apart because reconnecting to one produces no
        // new Kimlik; it is the fallback when nothing new appears.
        var oncekiKopuk = Kendi(mevcut, kullanici).Where(o => o.Durum is OturumDurumu.Kopuk)
            .Select(o => o.Kimlik).ToHashSet();
        var iz = new Iz
        {
            Kullanici = kullanici,
            Onceki = onceki,
            OncekiKopuk = oncekiKopuk,
            An = an,
        };
        lock (_kilit)
        {
            // Expired entries are purged only when a tab opens, so a server with no new tabs keeps
            // stale entries until KopukKalanlar or Birak removes them.
            Unut(an);
            _izler[jeton] = iz;
        }
        return jeton;
    }

    /// <summary>Jetonun oturumunu öğrenmeyi dener.</summary>
    public bool Ogren(string jeton, IReadOnlyList<OturumBilgisi> mevcut, out uint kimlik)
    {
        return Ogren(jeton, mevcut, out kimlik, out _);
    }

    /// <summary>Aynı; ayrıca kararın gerekçesini verir (<paramref name="durum"/>).</summary>
    public bool Ogren(string jeton, IReadOnlyList<OturumBilgisi> mevcut, out uint kimlik, out string durum)
    {
        kimlik = 0;
        durum = "jeton yok";
        if (string.IsNullOrWhiteSpace(jeton))
        {
            return false;
        }
        lock (_kilit)
        {
            if (!_izler.TryGetValue(jeton, out var iz))
            {
                return false;
            }
            // An already matched jeton returns its Kimlik but false, so true means the match was
            // made on this call only.
            if (iz.Kimlik is { } zaten)
            {
                kimlik = zaten;
                durum = "biliniyor";
                return false;
            }
            // Başka bir sekmeye atanmış oturum bu jetona verilmez.
            var sahipli = _izler.Values.Where(i => i.Kimlik is not null)
                .Select(i => i.Kimlik!.Value).ToHashSet();
            var adaylar = Kendi(mevcut, iz.Kullanici).ToList();
            var aday = adaylar.Select(o => o.Kimlik)
                .Where(k => !iz.Onceki.Contains(k) && !sahipli.Contains(k)).ToList();
            var geri = false;
            if (aday.Count == 0)
            {
                // Yeni oturum yoksa açılışta kopuk olup yeniden bağlanılan oturuma bakılır.
                geri = true;
                aday = adaylar.Where(o => o.Durum == OturumDurumu.Aktif
                        && iz.OncekiKopuk.Contains(o.Kimlik) && !sahipli.Contains(o.Kimlik))
                    .Select(o => o.Kimlik).ToList();
            }
            // Two or more candidates are left undecided rather than guessed; a later call can
            // still match once the set narrows to one.
            if (aday.Count != 1)
            {
                var kendiOturumlari = Kendi(mevcut, iz.Kullanici).Select(o => o.Kimlik).ToList();
                // Example: no candidates, sessions 3 and 7, Onceki {3}, nothing disconnected, 7
                // owned elsewhere gives "aday yok (kullanicinin oturumlari: 3,7; acilistan onceki:
                // 3; acilista kopuk olanlar: yok; baska sekmelerin: 7)".
                durum = (aday.Count == 0 ? "aday yok" : aday.Count + " aday")
                    + $" (kullanicinin oturumlari: {(kendiOturumlari.Count == 0 ? "yok" : string.Join(",", kendiOturumlari))}"
                    + $"; acilistan onceki: {(iz.Onceki.Count == 0 ? "yok" : string.Join(",", iz.Onceki))}"
                    + $"; acilista kopuk olanlar: {(iz.OncekiKopuk.Count == 0 ? "yok" : string.Join(",", iz.OncekiKopuk))}"
                    + $"; baska sekmelerin: {(sahipli.Count == 0 ? "yok" : string.Join(",", sahipli))})";
                return false;
            }
            durum = geri ? "geri baglanildi" : "ogrenildi";
            iz.Kimlik = aday[0];
            kimlik = aday[0];
            return true;
        }
    }

    /// <summary>Portal sekmesi kapandı; önce oturumu öğrenmeyi dener.</summary>
    public uint? Birak(string jeton, IReadOnlyList<OturumBilgisi> mevcut)
    {
        // The result is ignored; the call only records a Kimlik on the entry so the removal below
        // can return it.
        Ogren(jeton, mevcut, out var kimlik);
        return Birak(jeton);
    }

    /// <summary>
    /// Jetonun izini siler ve bağlı olduğu oturumu verir.
    /// </summary>
    public uint? Birak(string jeton)
    {
        if (string.IsNullOrWhiteSpace(jeton))
        {
            return null;
        }
        lock (_kilit)
        {
            if (!_izler.TryGetValue(jeton, out var iz))
            {
                return null;
            }
            _izler.Remove(jeton);
            return iz.Kimlik;
        }
    }

    /// <summary>
    /// Portal sekmesinden sonlandırma onaylanmadan önce aynı kullanıcının canlı oturumu mu doğrular.
    /// </summary>
    public static bool Kapatilabilir(IReadOnlyList<OturumBilgisi> mevcut, uint kimlik, string kullanici)
    {
        var oturum = mevcut.FirstOrDefault(o => o.Kimlik == kimlik);
        // A session missing from the list, a non-user session, or another user's session cannot be
        // closed; names compare without the domain part.
        return oturum is not null && oturum.KullaniciOturumu && Ayni(oturum.Kullanici, kullanici);
    }

    /// <summary>
    /// Sınırdan uzun süredir kopuk olan izlenmiş oturumları verir ve izlerini siler;
    /// artık olmayan ya da başka kullanıcıya geçen oturumların izleri de silinir.
    /// </summary>
    public IReadOnlyList<uint> KopukKalanlar(IReadOnlyList<OturumBilgisi> mevcut, TimeSpan sinir)
    {
        var kopuk = new List<uint>();
        lock (_kilit)
        {
            // Iterates a copy because entries are removed inside the loop.
            foreach (var (jeton, iz) in _izler.ToList())
            {
                // Entries not yet matched are left for Omur-based expiry.
                if (iz.Kimlik is not { } kimlik)
                {
                    continue;
                }
                var oturum = mevcut.FirstOrDefault(o => o.Kimlik == kimlik);
                if (oturum is null || !Ayni(oturum.Kullanici, iz.Kullanici))
                {
                    _izler.Remove(jeton);
                }
                else if (oturum.Durum == OturumDurumu.Kopuk && oturum.Kopuk >= sinir)
                {
                    kopuk.Add(kimlik);
                    _izler.Remove(jeton);
                }
            }
        }
        return kopuk;
    }

    public int Sayi { get { lock (_kilit) { return _izler.Count; } } }

    private sealed class Iz
    {
        public required string Kullanici { get; init; }
        public required HashSet<uint> Onceki { get; init; }
        public required HashSet<uint> OncekiKopuk { get; init; }
        public uint? Kimlik { get; set; }
        public required DateTimeOffset An { get; init; }
    }

    private readonly Dictionary<string, Iz> _izler = [];
    private readonly object _kilit = new();

    private static IEnumerable<OturumBilgisi> Kendi(IReadOnlyList<OturumBilgisi> mevcut, string kullanici)
        => mevcut.Where(o => o.KullaniciOturumu && Ayni(o.Kullanici, kullanici));

    /// <summary>
    /// Without the domain, ALAN\ali and DIGER\ali compare equal.
    /// </summary>
    private static bool Ayni(string a, string b) => Kisalt(a).Equals(Kisalt(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Kullanıcı adı bazen alan adıyla (ALAN\kullanici), bazen yalın gelir;
    /// karşılaştırmada yalnız ad kullanılır.
    /// </summary>
    private static string Kisalt(string? ad)
    {
        var temiz = (ad ?? "").Trim();
        var son = temiz.LastIndexOf('\\');
        // Example: "ALAN\ali" gives "ali"; "ali" stays as is; a trailing backslash gives an empty
        // name.
        return son < 0 ? temiz : temiz[(son + 1)..];
    }

    private void Unut(DateTimeOffset an)
    {
        foreach (var jeton in _izler.Where(p => an - p.Value.An > Omur).Select(p => p.Key).ToList())
        {
            _izler.Remove(jeton);
        }
    }
}
