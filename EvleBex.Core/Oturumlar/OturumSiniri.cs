/*
 * Enforces a maximum number of sessions per user. Sessions are grouped by account name without its
 * domain prefix, case-insensitively, and in any group larger than azami the surplus is logged off.
 * Exempt names and local administrators are skipped, and the session source is an IOturumKapatici
 * so it can be replaced. Returns how many logoffs succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvleBex.Core.Oturumlar;

/// <summary>
/// Aynı kullanıcının açık oturum sayısını sınırlar: sınırı aşan fazla
/// oturumlar kapatılır. Muaf kullanıcılar ve yerel yöneticiler sayılmaz.
/// </summary>
public static class OturumSiniri
{
    public static int Uygula(
        int azami,
        IEnumerable<string>? muaf = null,
        IOturumKapatici? oturumlar = null,
        Action<string>? gunluk = null)
    {
        // Zero or negative azami turns the limit off.
        if (azami <= 0) return 0;

        var kapici = oturumlar ?? new GercekOturumKapatici();
        var gunlukYaz = gunluk ?? (_ => { });
        var muafKumesi = (muaf ?? Array.Empty<string>())
            .Select(Kisalt)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var kapatilan = 0;
        var gruplar = kapici.Listele()
            .Where(o => o.KullaniciOturumu)
            .GroupBy(o => Kisalt(o.Kullanici), StringComparer.OrdinalIgnoreCase);

        foreach (var grup in gruplar)
        {
            if (muafKumesi.Contains(grup.Key)) continue;
            if (YerelYonetici.Mi(grup.Key)) continue; // yönetici oturumları

            // Example: azami 2 with four sessions, one disconnected and three active at 1, 5 and
            // 40 idle minutes. That means 4 - 2 = 2 are closed: the disconnected one first, then
            // the one idle 40 minutes.
            var oturumlarim = grup.ToList();
            if (oturumlarim.Count <= azami) continue;

            // Önce kopmuşlar, sonra en uzun süredir hareketsiz olanlar.
            foreach (var eski in oturumlarim
                         .OrderByDescending(o => o.Durum == OturumDurumu.Kopuk)
                         .ThenByDescending(o => o.Kopuk)
                         .ThenByDescending(o => o.Bosta)
                         .Take(oturumlarim.Count - azami)
                         .ToList())
            {
                // A failed logoff is neither counted nor logged, and no other session is closed in
                // its place.
                if (kapici.Kapat(eski.Kimlik))
                {
                    kapatilan++;
                    gunlukYaz($"Oturum siniri: {grup.Key} icin fazla oturum kapatildi " +
                        $"(#{eski.Kimlik}, {eski.Durum}); sinir {azami}.");
                }
            }
        }
        return kapatilan;
    }

    /// <summary>
    /// Strips everything up to the last backslash, so DOMAIN\ali becomes ali; a null name becomes
    /// empty.
    /// </summary>
    private static string Kisalt(string kullanici)
    {
        var k = (kullanici ?? "").Trim();
        var onek = k.LastIndexOf('\\');
        return onek >= 0 ? k[(onek + 1)..] : k;
    }
}

public interface IOturumKapatici
{
    IReadOnlyList<OturumBilgisi> Listele();
    bool Kapat(uint oturum);
}

public sealed class GercekOturumKapatici : IOturumKapatici
{
    public IReadOnlyList<OturumBilgisi> Listele() => OturumServisi.Listele();
    public bool Kapat(uint oturum) => OturumServisi.Kapat(oturum);
}
