using System;
using System.Collections.Generic;
using System.Linq;
using EvleBex.Core.Depo;

namespace EvleBex.Core.Oturumlar;

/// <summary>
/// Oturum başına bir kayıt tutar: kim, ne zaman açtı, ne zaman kapattı.
/// Açık kayıt her denetimde o anki türle (çalışma / boşta / kopuk) işlenir;
/// WTS listesinden düşen oturumların kaydı kapatılır.
/// </summary>
public sealed class OturumKayitci
{
    // oturum kimliği -> açık kaydın id'si ve kullanıcısı
    private readonly Dictionary<uint, (long Id, string Kullanici)> _acik = new();
    private readonly KullaniciDeposu _depo;
    private readonly Action<string> _gunluk;

    public OturumKayitci(KullaniciDeposu depo, Action<string>? gunluk = null)
    {
        _depo = depo;
        _gunluk = gunluk ?? (_ => { });
    }

    /// <summary>
    /// Önceki çalışmadan açık kalmış oturum kayıtlarını verilen anda kapatır.
    /// </summary>
    public void Baslarken(DateTimeOffset an)
    {
        // Call this before the first Denetle. _acik starts empty, so records left open in the
        // store would otherwise never be closed.
        var kapanan = _depo.AcikOturumlariKapat(an);
        if (kapanan > 0) _gunluk($"Onceki calismadan kalan {kapanan} oturum kaydi kapatildi.");
    }

    /// <summary>
    /// Keyed by WTS session id. An id absent from _acik opens a new record; an id that another
    /// user now holds closes the previous user's record and opens a new one.
    /// </summary>
    public void Denetle(IReadOnlyList<OturumBilgisi> oturumlar, DateTimeOffset an)
    {
        var suanki = new HashSet<uint>();
        foreach (var o in oturumlar)
        {
            // Only user sessions are tracked, so a non-user session never opens a record.
            if (!o.KullaniciOturumu) continue;
            suanki.Add(o.Kimlik);

            bool bilinen = _acik.TryGetValue(o.Kimlik, out var kayit);
            if (!bilinen || kayit.Kullanici != o.Kullanici)
            {
                // İki denetim arasında çıkıp giren başka kullanıcı aynı numarayı alabilir.
                if (bilinen) _depo.OturumKapat(kayit.Id, an);
                kayit = (_depo.OturumAc(o.Kullanici, o.Kimlik, an), o.Kullanici);
                _acik[o.Kimlik] = kayit;
            }
            _depo.OturumIsle(kayit.Id, Tur(o), an);
        }

        // WTS'te artık olmayanlar kapanmıştır.
        foreach (var kimlik in _acik.Keys.Where(k => !suanki.Contains(k)).ToList())
        {
            // The keys were copied with ToList because removing from a dictionary while
            // enumerating its keys throws.
            _depo.OturumKapat(_acik[kimlik].Id, an);
            _acik.Remove(kimlik);
        }
    }

    /// <summary>Bekçinin etkinlik kaydıyla aynı tür etiketini verir.</summary>
    private static string Tur(OturumBilgisi oturum) =>
        oturum.Durum == OturumDurumu.Kopuk ? "kopuk"
        : oturum.Bosta.TotalMinutes < OturumBekcisi.CalismaEsigiDakika ? "calisma"
        : "bosta";
}
