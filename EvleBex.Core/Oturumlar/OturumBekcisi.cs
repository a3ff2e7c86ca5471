/*
 * Runs one pass over the machine's user sessions. It optionally records each session's activity
 * type, logs off sessions whose idle or disconnected time has reached the configured limit, and
 * sends a one-time warning to active sessions nearing it. Denetle is called repeatedly, and the
 * _uyarilan set carries state between passes so a session is warned only once per approach to its
 * limit. AyarYenile swaps the settings that the next pass reads.
 */
using System;
using System.Collections.Generic;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;

namespace EvleBex.Core.Oturumlar;

public sealed class OturumBekcisi
{
    private Ayarlar _ayar;
    private readonly Action<string> _gunluk;
    private readonly KullaniciDeposu? _depo;

    /// <summary>
    /// Etkinlik kaydında "çalışma" ile "boşta" arasındaki eşik (dakika).
    /// </summary>
    public const int CalismaEsigiDakika = 5;

    /// <summary>Uyarı gönderilmiş oturumlar.</summary>
    private readonly HashSet<uint> _uyarilan = new();

    public OturumBekcisi(Ayarlar ayar, Action<string>? gunluk = null, KullaniciDeposu? depo = null)
    {
        _ayar = ayar;
        _gunluk = gunluk ?? (_ => { });
        _depo = depo;
    }

    /// <summary>Bekçinin kullandığı ayarları yeniler.</summary>
    public void AyarYenile(Ayarlar ayar) => _ayar = ayar;

    /// <summary>
    /// Etkinlik kaydı açıksa her kullanıcı oturumunu kaydeder; boşta/kopuk
    /// sürelerine bakıp sınırı aşanları kapatır, sınıra yaklaşanları uyarır.
    /// </summary>
    /// <returns>Kapatılan oturum sayısı.</returns>
    public int Denetle()
    {
        // Negative minute settings are clamped to zero, and a zero limit turns that check off.
        var bostaSiniri = TimeSpan.FromMinutes(Math.Max(0, _ayar.BostaDakika));
        var kopukSiniri = TimeSpan.FromMinutes(Math.Max(0, _ayar.KopukDakika));
        var uyariSuresi = TimeSpan.FromMinutes(Math.Max(0, _ayar.OturumUyariDakika));
        var kapatilan = 0;
        var simdi = DateTimeOffset.Now;

        foreach (var oturum in OturumServisi.Listele())
        {
            if (!oturum.KullaniciOturumu) continue;

            if (_ayar.EtkinlikKaydi)
                _depo?.EtkinlikEkle(oturum.Kullanici, Tur(oturum), simdi);

            if (bostaSiniri == TimeSpan.Zero && kopukSiniri == TimeSpan.Zero) continue;
            if (Muaf(oturum.Kullanici)) { _uyarilan.Remove(oturum.Kimlik); continue; }

            // Yönetici oturumları ölçülmez.
            if (YerelYonetici.Mi(oturum.Kullanici))
            {
                _uyarilan.Remove(oturum.Kimlik);
                continue;
            }

            // A disconnected session is measured by time since disconnect against the disconnect
            // limit; every other state is measured by idle time against the idle limit.
            var gecen = oturum.Durum == OturumDurumu.Kopuk ? oturum.Kopuk : oturum.Bosta;
            var siniri = oturum.Durum == OturumDurumu.Kopuk ? kopukSiniri : bostaSiniri;
            var etiket = oturum.Durum == OturumDurumu.Kopuk ? "kopuk" : "bosta";

            // Clearing the mark whenever a session is skipped lets it be warned afresh once it is
            // measured again.
            if (siniri == TimeSpan.Zero) { _uyarilan.Remove(oturum.Kimlik); continue; }

            if (gecen >= siniri)
            {
                _gunluk($"Oturum kapatiliyor: {oturum.Kullanici} " +
                    $"({etiket} {gecen.TotalMinutes:0} dk, sinir {siniri.TotalMinutes:0} dk)");
                if (OturumServisi.Kapat(oturum.Kimlik)) kapatilan++;
                _uyarilan.Remove(oturum.Kimlik);
                continue;
            }

            // Example: a 30-minute limit with a 5-minute warning gives a start of 25; at 27 idle
            // minutes, kalan is ceil(3) = 3. If the warning time exceeds the limit, uyariBaslar is
            // negative and warning starts immediately. Add returning false stops an already-warned
            // session from being warned again.
            var uyariBaslar = siniri - uyariSuresi;
            if (uyariSuresi > TimeSpan.Zero
                && oturum.Durum == OturumDurumu.Aktif
                && gecen >= uyariBaslar
                && _uyarilan.Add(oturum.Kimlik))
            {
                var kalan = (int)Math.Ceiling((siniri - gecen).TotalMinutes);
                OturumServisi.Uyar(oturum.Kimlik, _ayar.Yayinci,
                    $"Oturumunuz {kalan} dakika içinde hareketsizlik nedeniyle kapatılacak.\r\n\r\n" +
                    "Açık işleriniz varsa kaydedin. Klavye veya fareyle bir işlem yapmanız yeterli.");
                _gunluk($"Oturum uyarildi: {oturum.Kullanici} ({kalan} dk kaldi)");
            }

            // Uyarı aralığının dışına çıkan oturum bir sonraki seferde yeniden
            // uyarılabilsin diye işareti kaldırılır.
            if (gecen < uyariBaslar) _uyarilan.Remove(oturum.Kimlik);
        }
        return kapatilan;
    }

    /// <summary>
    /// Idle time under CalismaEsigiDakika (5) minutes counts as work: 3 minutes gives "calisma" and
    /// 7 gives "bosta". A disconnected session is "kopuk" regardless of idle time.
    /// </summary>
    private static string Tur(OturumBilgisi oturum)
    {
        if (oturum.Durum == OturumDurumu.Kopuk) return "kopuk";
        return oturum.Bosta.TotalMinutes < CalismaEsigiDakika
            ? "calisma"
            : "bosta";
    }

    private bool Muaf(string kullanici) => Kurtarma.Muaf(kullanici, _ayar);
}
