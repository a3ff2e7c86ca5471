/*
 * Runs a hosted background service that starts six long-running loops against one KapiSunucu: the
 * server's pipe listener plus the license, update, session-maintenance, gate-trigger and
 * attack-protection loops. ExecuteAsync waits for any loop to finish, logs it and keeps waiting on
 * the rest until a stop request arrives or the update loop sets _guncellendi. The maintenance,
 * gate and protection loops each keep their own AyarIzleyici, which rereads the settings file when
 * its last-write time changes. The gate loop also pushes new settings into the server and the
 * shared _ayar field, which the license loop reads on each pass. In the maintenance, gate and
 * protection loops a fault in one pass is logged, and the loop sleeps and goes on; a cancelled
 * delay ends the loop.
 */
using System.Linq;
using Microsoft.Extensions.Hosting;
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Guncelleme;
using EvleBex.Core.Koruma;
using EvleBex.Core.Lisans;
using EvleBex.Core.Oturumlar;
using EvleBex.Core.Servis;
using EvleBex.Core.Web;

namespace EvleBex.Servis;

/// <summary>
/// Dogrulama servisi: boru dinleyicisi, lisans dogrulamasi, guncelleme, oturum bakimi,
/// kapi tetikleyici ve saldiri korumasi dongulerini birlikte calistirir; biri bitince digerleri
/// surer, yalniz uygulanan guncelleme servisi durdurur.
/// </summary>
internal sealed class DogrulamaServisi : BackgroundService
{
    /// <summary>
    /// Not readonly: KapiDongusuAsync replaces it when the settings file changes.
    /// LisansDongusuAsync and DenemeBildirAsync read it on every pass, so they follow that change;
    /// the other loops copy it once at start.
    /// </summary>
    private Ayarlar _ayar;
    private readonly Gunluk _gunluk;
    private readonly string _ayarYolu;
    /// <summary>
    /// Optional; when it is null, an applied update ends ExecuteAsync without asking the host to
    /// stop.
    /// </summary>
    private readonly IHostApplicationLifetime? _omur;
    /// <summary>
    /// Set only by GuncellemeDongusuAsync just before its task completes, so the WhenAny in
    /// ExecuteAsync wakes and sees it.
    /// </summary>
    private bool _guncellendi;

    public DogrulamaServisi(Ayarlar ayar, Gunluk gunluk, string? ayarYolu = null, IHostApplicationLifetime? omur = null)
    {
        _ayar = ayar;
        _gunluk = gunluk;
        _ayarYolu = ayarYolu ?? Ayarlar.VarsayilanYol;
        _omur = omur;
    }

    protected override async Task ExecuteAsync(CancellationToken durdur)
    {
        _gunluk.Yaz($"--- servis basladi (surum {Ayarlar.Surum}, veri: {_ayar.VeriKlasoru})");
        // One server instance is shared by every loop and disposed when ExecuteAsync returns,
        // which is why the loops that use it are awaited first.
        using var sunucu = KapiSunucu.Kur(_ayar, _gunluk.Yaz);
        // Each async method runs up to its first await while this array is built, so all six loops
        // are already running afterwards.
        var gorevler = new[]
        {
            ("boru dinleyici", sunucu.DinleAsync(durdur)),
            ("lisans", LisansDongusuAsync(sunucu, durdur)),
            ("guncelleme", GuncellemeDongusuAsync(durdur)),
            ("oturum bakimi", BakimDongusuAsync(sunucu, durdur)),
            ("kapi tetikleyici", KapiDongusuAsync(sunucu, durdur)),
            ("koruma", KorumaDongusuAsync(sunucu, durdur)),
        };
        PortalArtiklariniTemizle();          // onceki calismalardan kalan portal kurallari
        // A loop that ends early (missing gate program, update mode off, a fault) is logged and
        // the others go on; only a stop request or an applied update stops the service.
        var kalan = gorevler.ToList();
        // A loop that ends, whether it returned, faulted or was cancelled, is dropped from kalan
        // and not restarted; the service idles on the rest.
        while (kalan.Count > 0 && !durdur.IsCancellationRequested && !_guncellendi)
        {
            // WhenAny only signals that something finished and never throws, so a faulted loop's
            // exception is read below from its Exception property.
            await Task.WhenAny(kalan.Select(i => i.Item2)).ConfigureAwait(false);
            if (durdur.IsCancellationRequested || _guncellendi) break;
            // Hemen biten donguler ayni tamamlanmis gorevi paylasabilir; gorev degil durum aranir.
            foreach (var (ad, biten) in kalan.Where(i => i.Item2.IsCompleted))
                _gunluk.Yaz($"{ad} dongusu bitti" + (biten.Exception is { } h ? $": {h.InnerException?.Message}" : "") + "; diger donguler suruyor.");
            // Removal uses the same IsCompleted test as the log loop, so every loop that was
            // logged is also dropped.
            kalan.RemoveAll(i => i.Item2.IsCompleted);
        }
        // Cancellation is tested first, so a stop request that arrives together with an applied
        // update is reported as a stop request.
        var nedeni = durdur.IsCancellationRequested ? "durdurma istendi"
            : _guncellendi ? "guncelleme uygulaniyor" : "butun donguler bitti";
        _gunluk.Yaz($"--- servis duruyor ({nedeni})");
        // StopApplication cancels the durdur token, which is what lets the remaining loops leave
        // their delays before the WhenAll below.
        if (_guncellendi) _omur?.StopApplication();
        // Sunucu, onu kullanan donguler durdurma istegiyle (guncellemede StopApplication'in
        // istegiyle) bitmeden kapatilmaz. Boru dinleyicisi sunucunun kendi dongusudur ve Mono'da
        // bekleyisi iptalle bitmez; o beklenmez.
        try { await Task.WhenAll(kalan.Where(i => i.Item2 != gorevler[0].Item2).Select(i => i.Item2)).ConfigureAwait(false); }
        catch (Exception hata) when (hata is not OperationCanceledException) { _gunluk.Yaz($"Dongu hatayla bitti: {hata.GetType().Name}: {hata.Message}"); }
    }

    /// <summary>Onceki calismalardan kalan portal kurallarini kaldirir; basarisizlik gunluge yazilir.</summary>
    private void PortalArtiklariniTemizle()
    {
        try
        {
            // Both calls get a no-op log callback, so only an exception is reported here.
            PortalDuvari.Kapat(_ => { });
            PortalDuvari.GecitKapat(_ => { });
        }
        catch (Exception hata) { _gunluk.Yaz($"Eski portal kurallari silinemedi: {hata.GetType().Name}: {hata.Message}"); }
    }

    /// <summary>
    /// Ayar dosyasinin degisme zamanina bakar; degisince yeniden okur. Okunamazsa eski ayarla
    /// devam edilir, hata bir kez gunluge yazilir.
    /// </summary>
    private sealed class AyarIzleyici
    {
        /// <summary>
        /// Path of the settings file, compared by last-write time only.
        /// </summary>
        private readonly string _yol;
        private readonly Action<string> _gunluk;
        /// <summary>
        /// Write-time ticks of the last successful read, or of the file when the watcher was built;
        /// 0 when the file is missing or unreadable.
        /// </summary>
        private long _damga;
        /// <summary>
        /// Limits a lasting read failure to one log line until a read succeeds again.
        /// </summary>
        private bool _hataYazildi;

        public AyarIzleyici(string yol, Action<string> gunluk)
        {
            _yol = yol;
            _gunluk = gunluk;
            // The first stamp is taken at construction, so a change made before that is never
            // reported as new.
            _damga = Damga(_yol);
        }

        /// <summary>Degismediyse ya da okunamadiysa null doner.</summary>
        public Ayarlar? Yeni()
        {
            var damga = Damga(_yol);
            // Only a changed stamp triggers a read; the file's contents are not compared.
            if (damga == _damga) return null;
            var ayar = Ayarlar.Oku(_yol, out var hata);
            // The stamp is left unchanged on failure, so each later call tries the read again
            // while the file still differs, without logging again.
            if (hata != null)
            {
                if (!_hataYazildi) { _gunluk($"Ayar okunamadi, eski ayarla devam ediliyor: {hata}"); _hataYazildi = true; }
                return null;
            }
            _damga = damga;
            // A later failure after this successful read is logged again.
            _hataYazildi = false;
            return ayar;
        }
    }

    private static long Damga(string yol)
    {
        // Ticks of the UTC last-write time; a missing file and an IO or access error both give 0,
        // so they look the same to the watcher.
        try { return File.Exists(yol) ? File.GetLastWriteTimeUtc(yol).Ticks : 0L; }
        catch (Exception hata) when (hata is IOException || hata is UnauthorizedAccessException) { return 0L; }
    }

    /// <summary>Oturumlari denetler: bosta/kopuk oturumlar, planli yeniden baslatma, oturum kaydi, kaynak siniri ve eski veri temizligi.</summary>
    private async Task BakimDongusuAsync(KapiSunucu sunucu, CancellationToken durdur)
    {
        // The store is opened with the settings in force at start and kept for the whole loop,
        // even after a settings reload.
        using var depo = KullaniciDeposu.Ac(_ayar);
        var ayar = _ayar;
        var izleyici = new AyarIzleyici(_ayarYolu, _gunluk.Yaz);
        var bekci = new OturumBekcisi(ayar, _gunluk.Yaz, depo);
        var yenidenBaslatma = new YenidenBaslatma(ayar, _gunluk.Yaz);
        var kayitci = new OturumKayitci(depo, _gunluk.Yaz);
        using var sinir = new KaynakSiniri(_gunluk.Yaz);
        DateTime bakimTarihi = DateTime.MinValue;
        // Remembers whether recording was on, so Baslarken runs only when recording goes from off
        // to on.
        bool kayitAcik = ayar.OturumKaydi;
        if (kayitAcik) { kayitci.Baslarken(DateTimeOffset.Now); _gunluk.Yaz("Oturum kaydi acik."); }
        if (ayar.BostaDakika > 0 || ayar.KopukDakika > 0)
            _gunluk.Yaz($"Oturum bakimi acik: bosta {ayar.BostaDakika} dk, kopuk {ayar.KopukDakika} dk.");
        if (ayar.OturumCpuYuzde > 0 || ayar.OturumBellekMb > 0)
            _gunluk.Yaz("Oturum kaynak siniri acik: " + Sinir(ayar));
        if (!string.IsNullOrWhiteSpace(ayar.YenidenBaslatSaat))
            _gunluk.Yaz("Planli yeniden baslatma: " + ayar.YenidenBaslatSaat
                        + (ayar.YenidenBaslatGunler.Length > 0 ? " (" + string.Join(", ", ayar.YenidenBaslatGunler) + ")" : " (her gun)"));
        try
        {
            while (!durdur.IsCancellationRequested)
            {
                try
                {
                    // Within one pass the new settings reach the session guard and the restart
                    // scheduler before either runs its check.
                    var yeniAyar = izleyici.Yeni();
                    if (yeniAyar != null)
                    {
                        ayar = yeniAyar;
                        bekci.AyarYenile(ayar);
                        yenidenBaslatma.AyarYenile(ayar);
                        // Turning recording off only stops further Denetle calls; nothing is
                        // called on the recorder at that point.
                        if (ayar.OturumKaydi && !kayitAcik) kayitci.Baslarken(DateTimeOffset.Now);
                        kayitAcik = ayar.OturumKaydi;
                        _gunluk.Yaz($"Oturum ayarlari yeniden okundu: {Sinir(ayar)}, " +
                                    $"bosta {ayar.BostaDakika} dk, kopuk {ayar.KopukDakika} dk.");
                    }
                    bekci.Denetle();
                    yenidenBaslatma.Denetle();
                    // Sinir dakikada bir uygulanir; sonradan acilan oturumlar da yakalanir.
                    if (kayitAcik) kayitci.Denetle(OturumServisi.Listele(), DateTimeOffset.Now);
                    // The session list is fetched again instead of reusing the one given to the
                    // recorder; only user sessions whose user is not exempt under the current
                    // settings are limited.
                    var oturumlar = OturumServisi.Listele()
                        .Where(o => o.KullaniciOturumu)
                        .Where(o => !Kurtarma.Muaf(o.Kullanici, ayar))
                        .ToList();
                    foreach (var o in oturumlar) sinir.Uygula(o.Kimlik, ayar.OturumCpuYuzde, ayar.OturumBellekMb);
                    // Gets the ids of the sessions limited in this pass.
                    sinir.Temizle(oturumlar.Select(o => o.Kimlik));
                    // bakimTarihi starts at DateTime.MinValue, so pruning runs on the first pass
                    // and then at most once every 24 hours of UTC time.
                    if (DateTime.UtcNow - bakimTarihi > TimeSpan.FromHours(24))
                    {
                        bakimTarihi = DateTime.UtcNow;
                        // Activity pruning always gets the fixed argument 180, while session
                        // pruning follows the OturumKaydiGun setting.
                        depo.EtkinlikBudama(180);
                        depo.OturumBudama(ayar.OturumKaydiGun);
                    }
                }
                catch (Exception hata) { _gunluk.Yaz($"Oturum bakimi hatasi: {hata.GetType().Name}: {hata.Message}"); }
                // The one-minute pause is also how often limits, session checks and the settings
                // file are looked at; a stop request ends it at once.
                try { await Task.Delay(TimeSpan.FromMinutes(1), durdur).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// A value of 0 or less means no limit, for example CPU 50 with memory 0 gives "islemci %50,
    /// bellek serbest".
    /// </summary>
    internal static string Sinir(Ayarlar a)
        => (a.OturumCpuYuzde > 0 ? $"islemci %{a.OturumCpuYuzde}" : "islemci serbest")
           + ", " + (a.OturumBellekMb > 0 ? $"bellek {a.OturumBellekMb} MB" : "bellek serbest");

    /// <summary>
    /// Kapi tetikleyici: giris ve yeniden baglanan oturumlari uc saniyede bir denetleyip kapi uygulamasini baslatir.
    /// </summary>
    private async Task KapiDongusuAsync(KapiSunucu sunucu, CancellationToken durdur)
    {
        // The gate program must sit next to the service executable; if it is missing only this
        // loop ends, and ExecuteAsync logs that and keeps the rest running.
        var kapiYolu = Path.Combine(AppContext.BaseDirectory, "EvleBex.Kapi.exe");
        if (!File.Exists(kapiYolu))
        {
            _gunluk.Yaz($"Kapi uygulamasi bulunamadi: {kapiYolu}");
            return;
        }
        // Blocked attempts reported by the trigger are written to the server's event log under the
        // kind "engellendi".
        var tetikleyici = new KapiTetikleyici(_ayar, kapiYolu, _gunluk.Yaz, sunucu.Defter,
            sunucu.KapiGerekli, (kullanici, not) => sunucu.OlayYaz(kullanici, "engellendi", not));
        tetikleyici.MevcutlariAtla();   // servisten once acilmis oturumlar atlanir
        _gunluk.Yaz("Kapi tetikleyici calisiyor (giris ve yeniden baglanti)."
                    + (_ayar.KapiZorunlu ? " Kapi zorunlu." : " Kapi zorunlu degil."));
        // The watcher is built after the existence check, so a missing gate program also means no
        // settings reloads reach the server.
        var izleyici = new AyarIzleyici(_ayarYolu, _gunluk.Yaz);
        try
        {
            while (!durdur.IsCancellationRequested)
            {
                try
                {
                    var yeniAyar = izleyici.Yeni();
                    if (yeniAyar != null)
                    {
                        tetikleyici.AyarYenile(yeniAyar);
                        // Kapi sunucusu ve lisans dongusu de yeni ayarla surer.
                        sunucu.AyarYenile(yeniAyar);
                        // This is the only place the shared settings field changes after
                        // construction.
                        _ayar = yeniAyar;
                        _gunluk.Yaz($"Kapi ayarlari yeniden okundu. {(yeniAyar.KapiZorunlu ? "Kapi zorunlu." : "Kapi zorunlu degil.")}");
                    }
                    tetikleyici.Denetle();
                }
                catch (Exception hata) { _gunluk.Yaz($"Kapi tetikleyici hatasi: {hata.GetType().Name}: {hata.Message}"); }
                // A three-second pause between checks for newly logged-on and reconnected
                // sessions.
                try { await Task.Delay(TimeSpan.FromSeconds(3), durdur).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Saldiri korumasi: on saniyede bir denetler, ayar degisince kalkani yeniden kurar, engel listesi degisince guvenlik duvarini esitler.</summary>
    private async Task KorumaDongusuAsync(KapiSunucu sunucu, CancellationToken durdur)
    {
        using var depo = KullaniciDeposu.Ac(_ayar);
        var ayar = _ayar;
        var izleyici = new AyarIzleyici(_ayarYolu, _gunluk.Yaz);
        // The shield calls back into the server on each use to learn whether the current license
        // decision is Sor.
        var kalkan = new SaldiriKalkani(ayar, depo, _gunluk.Yaz, null, null,
            () => sunucu.LisansKarari().Eylem == GirisEylem.Sor);
        // If the first start fails, the protection loop ends for good; ExecuteAsync logs it and
        // the other loops go on.
        try { kalkan.Baslarken(DateTimeOffset.Now); }
        catch (Exception hata) { _gunluk.Yaz($"Saldiri korumasi baslatilamadi: {hata.GetType().Name}: {hata.Message}"); return; }
        var bakimTarihi = DateTime.MinValue;
        // acik and engelOzeti hold the previous pass's state, so restarts and firewall syncs
        // happen only on a change.
        bool acik = kalkan.Calisir(out _);
        string engelOzeti = string.Join(",", kalkan.AcikAdresler(DateTimeOffset.Now));
        try
        {
            while (!durdur.IsCancellationRequested)
            {
                try
                {
                    var simdi = DateTimeOffset.Now;
                    var yeniAyar = izleyici.Yeni();
                    if (yeniAyar != null)
                    {
                        ayar = yeniAyar;
                        // A reload replaces the shield with a new one built from the new settings,
                        // and acik takes its state so the change check below does not restart it a
                        // second time.
                        kalkan = new SaldiriKalkani(ayar, depo, _gunluk.Yaz, null, null,
                            () => sunucu.LisansKarari().Eylem == GirisEylem.Sor);
                        kalkan.Baslarken(simdi);
                        _gunluk.Yaz("Koruma ayarlari yeniden okundu.");
                        acik = kalkan.Calisir(out _);
                    }
                    // Calisma durumu degisince kalkan yeniden baslatilir; kapandiysa nedeni yazilir.
                    var acikMi = kalkan.Calisir(out var neden);
                    // For example, if the shield was running and Calisir now returns false, it is
                    // restarted once and the reason from Calisir is logged; it is not restarted
                    // again until the state flips back.
                    if (acikMi != acik)
                    {
                        acik = acikMi;
                        kalkan.Baslarken(simdi);
                        if (!acikMi) _gunluk.Yaz(neden);
                    }
                    kalkan.Denetle(simdi);
                    // The blocked-address summary is compared only while the shield runs, so a
                    // change made while it is off is synced on the first running pass.
                    if (acikMi)
                    {
                        string ozet = string.Join(",", kalkan.AcikAdresler(simdi));
                        // The summary is the comma-joined list of open addresses, so going from a
                        // list of A to A and B differs and triggers one Esitle; an unchanged list
                        // costs no firewall work.
                        if (ozet != engelOzeti) { kalkan.Esitle(simdi); engelOzeti = ozet; _gunluk.Yaz("Engel listesi degisti; guvenlik duvari esitlendi."); }
                    }
                    // As in the maintenance loop, the first pass runs Bakim and later runs come at
                    // most every 24 hours.
                    if (DateTime.UtcNow - bakimTarihi > TimeSpan.FromHours(24)) { kalkan.Bakim(simdi); bakimTarihi = DateTime.UtcNow; }
                }
                catch (Exception hata) { _gunluk.Yaz($"Saldiri korumasi hatasi: {hata.GetType().Name}: {hata.Message}"); }
                try { await Task.Delay(TimeSpan.FromSeconds(10), durdur).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Deneme kaydini sunucuya bildirir; hatalar gunluge yazilir, yayilmaz.
    /// </summary>
    private async Task DenemeBildirAsync(CancellationToken durdur)
    {
        // The flag is read from the shared settings, so a reload from the gate loop can turn
        // reporting on or off between passes.
        if (!_ayar.DenemeBildir) return;
        try
        {
            // The notifier and a separate store connection are created for this one report and
            // disposed at its end.
            using var bildirici = DenemeBildirici.Kur(_ayar);
            using var depo = KullaniciDeposu.Ac(_ayar);
            // A false result means the server could not be reached; other errors are caught and
            // logged, but cancellation still leaves the method.
            bool tamam = await bildirici.BildirAsync(_ayar, depo, DateTimeOffset.Now, "durum", durdur).ConfigureAwait(false);
            _gunluk.Yaz(tamam ? "Deneme kaydi bildirildi." : "Deneme kaydi bildirilemedi (sunucuya ulasilamadi).");
        }
        catch (Exception hata) when (hata is not OperationCanceledException) { _gunluk.Yaz($"Deneme kaydi hatasi: {hata.GetType().Name}: {hata.Message}"); }
    }

    /// <summary>Kurulu makinede lisansi dogrular, degilse deneme kaydini bildirir; belirli araliklarla tekrarlar.</summary>
    private async Task LisansDongusuAsync(KapiSunucu sunucu, CancellationToken durdur)
    {
        // The interval is fixed when the loop starts and is clamped to 5–1440 minutes: a setting
        // of 0 gives 5 minutes, 3000 gives 1440.
        var aralik = TimeSpan.FromMinutes(int.Clamp(_ayar.BildirimDakika, 5, 1440));
        while (!durdur.IsCancellationRequested)
        {
            // Kurulu is read on every pass, so each pass either validates the license or reports
            // the trial, and never both.
            if (_ayar.Kurulu) await sunucu.LisansDogrulaAsync(durdur).ConfigureAwait(false);
            _gunluk.Yaz(sunucu.DenemeMesaji());
            if (!_ayar.Kurulu) await DenemeBildirAsync(durdur).ConfigureAwait(false);
            // An exception from these calls is not caught here, so it ends the license loop, and
            // ExecuteAsync logs it.
            sunucu.Bakim();
            try { await Task.Delay(aralik, durdur).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Guncellemeleri belirli araliklarla denetler; bir guncelleme uygulanacaksa dongu biter.
    /// </summary>
    private async Task GuncellemeDongusuAsync(CancellationToken durdur)
    {
        // The Kapali mode turns off update checks; returning here ends only this loop.
        if (_ayar.GuncellemeKipi == GuncellemeKipi.Kapali)
        {
            _gunluk.Yaz("Guncelleme denetimi kapali.");
            return;
        }
        using var istemci = new GuncellemeIstemci(_ayar, _gunluk.Yaz);
        // Hours clamped to 1–168: a setting of 0 gives hourly checks, 200 gives weekly ones.
        TimeSpan aralik = TimeSpan.FromHours(int.Clamp(_ayar.GuncellemeSaat, 1, 168));
        try
        {
            // A stop request during this first wait goes to the outer catch and ends the loop
            // quietly.
            await Task.Delay(TimeSpan.FromMinutes(2), durdur).ConfigureAwait(false);   // acilisla cakismasin
            while (!durdur.IsCancellationRequested)
            {
                // A true result means an update is about to be applied; the client is disposed
                // when the method returns right after the flag is set.
                if (await istemci.DenetleAsync(durdur).ConfigureAwait(false))
                {
                    _gunluk.Yaz("Guncelleme uygulaniyor; servis birazdan durdurulacak.");
                    // ExecuteAsync sees the flag and stops the service so the update can be applied.
                    _guncellendi = true;
                    return;
                }
                try { await Task.Delay(aralik, durdur).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
        catch (OperationCanceledException) { }
    }
}
