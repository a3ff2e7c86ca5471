using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using EvleBex.Core.Ayar;
using EvleBex.Core.Bildirim;
using EvleBex.Core.Depo;
using EvleBex.Core.Dogrulama;
using EvleBex.Core.Lisans;
using EvleBex.Core.Oturumlar;

namespace EvleBex.Core.Servis;

/// <summary>
/// Kapi borusunun servis tarafi. Her baglantida bir JSON satiri istek okunur, kullanici borudan
/// ogrenilir (istemci ne derse desin), <see cref="Dogrulayici"/> ve lisans kararina gore bir JSON
/// satiri cevap yazilir. Gecilen oturumlar <see cref="Defter"/>'e yazilir.
/// </summary>
public sealed class KapiSunucu : IDisposable
{
    private Ayarlar _ayar;
    private readonly Action<string> _gunluk;
    private readonly string _boru;
    private readonly KullaniciDeposu _depo;
    private readonly KullaniciDeposu _lisansDepo;
    private readonly LisansYonetici _lisans;
    private Dogrulayici _dogrulayici;
    private readonly IKodGonderici _gonderici;
    private readonly IOturumOrtami _ortam;
    /// <summary>
    /// Guards _dogrulayici, _depo and the swap of _ayar, since each connection is handled on its
    /// own task.
    /// </summary>
    private readonly object _kilit = new();
    /// <summary>Bu sunucunun gecti diye yazdigi oturumlar; biteni <see cref="Bakim"/> unutur.</summary>
    private readonly HashSet<uint> _gecenler = new();

    public KapiDefteri Defter { get; } = new();

    private KapiSunucu(Ayarlar ayar, Action<string> gunluk, string boru, IOturumOrtami ortam, IKodGonderici? gonderici)
    {
        _ayar = ayar;
        _gunluk = gunluk;
        _boru = boru;
        _ortam = ortam;
        _depo = KullaniciDeposu.Ac(ayar);
        // Lisans dongusu depoyu kendi baglantisiyla kullanir; boru istekleriyle cakismasin.
        _lisansDepo = KullaniciDeposu.Ac(ayar);
        _lisans = LisansYonetici.Kur(ayar, _lisansDepo);
        _dogrulayici = new Dogrulayici(ayar, _depo);
        // Hesaplar once ayarlardan, yoksa lisans cevabindan.
        _gonderici = gonderici ?? Gonderici.Kur(ayar,
            () => _ayar.Sms is { Kullanilabilir: true } s ? s : _lisans.Son?.Cevap?.Sms,
            () => _ayar.Eposta is { Kullanilabilir: true } e ? e : _lisans.Son?.Cevap?.Eposta);
    }

    /// <param name="boru">Testler icin baska boru adi.</param>
    /// <param name="gonderici">Verilmezse ayarlarin ya da lisans cevabinin hesaplariyla <see cref="Gonderici"/>.</param>
    public static KapiSunucu Kur(Ayarlar ayar, Action<string> gunluk, string boru = KapiIstemci.BoruAdi,
        IOturumOrtami? ortam = null, IKodGonderici? gonderici = null)
        => new(ayar, gunluk, boru, ortam ?? new GercekOturumOrtami(), gonderici);

    /// <summary>Iptal edilene dek baglanti kabul eder; her baglanti ayri gorevde karsilanir.</summary>
    public async Task DinleAsync(CancellationToken iptal)
    {
        _gunluk($"Kapi borusu dinleniyor: {_boru}");
        while (!iptal.IsCancellationRequested)
        {
            NamedPipeServerStream boru;
            try
            {
                // A fresh server instance is created for each connection. The accepted one is
                // handed off, and the loop then opens the next.
                boru = BoruAc();
                // Mono bekleyisi iptali duymaz; boruyu kapatmak bekleyisi bitirir.
                using (iptal.Register(boru.Dispose))
                    await boru.WaitForConnectionAsync(iptal).ConfigureAwait(false);
            }
            catch (Exception) when (iptal.IsCancellationRequested) { break; }
            catch (IOException ex)
            {
                _gunluk("Kapi borusu acilamadi: " + ex.Message);
                // Waiting before the retry keeps a failure that persists from spinning the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(5), iptal).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            // Not awaited, so the loop goes straight back to waiting. KarsilaAsync catches its own
            // errors and disposes the pipe.
            _ = Task.Run(() => KarsilaAsync(boru));
        }
    }

    /// <summary>Kullanicilar yazabilsin diye izinli acilir; izin verilemeyen sistemde (Mono) izinsiz.</summary>
    private NamedPipeServerStream BoruAc()
    {
        // Unlimited instances, so concurrent clients each get their own pipe.
        const int azami = NamedPipeServerStream.MaxAllowedServerInstances;
        try
        {
            var guvenlik = new PipeSecurity();
            // Authenticated users get read and write only. Full control, which includes changing
            // this security, goes to LocalSystem alone.
            guvenlik.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            guvenlik.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            // Buffer sizes of 0 leave buffering to the system.
            return new NamedPipeServerStream(_boru, PipeDirection.InOut, azami, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 0, guvenlik);
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or NotImplementedException)
        {
            return new NamedPipeServerStream(_boru, PipeDirection.InOut, azami, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }
    }

    private async Task KarsilaAsync(NamedPipeServerStream boru)
    {
        using (boru)
        {
            try
            {
                // Exactly one line is read. A client that closes without writing gives null.
                var satir = new StreamReader(boru).ReadLine();
                // Kimlik ancak istemci yazdiktan sonra okunabilir.
                var kullanici = boru.GetImpersonationUserName();
                var istek = satir is null ? null : JsonSerializer.Deserialize<KapiIstek>(satir);
                // A null request, from a closed pipe or JSON null, ends with no reply. The client
                // then reports that the service did not answer.
                if (istek is null) return;
                var cevap = await IsleAsync(kullanici, istek).ConfigureAwait(false);
                var yazici = new StreamWriter(boru);
                yazici.WriteLine(JsonSerializer.Serialize(cevap));
                yazici.Flush();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Errors are logged and not rethrown, because nothing awaits this task.
                _gunluk($"Kapi istegi karsilanamadi: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private async Task<KapiCevap> IsleAsync(string kullanici, KapiIstek istek)
    {
        // Decided once before any branch, so durum and the guard below see the same action.
        var eylem = Eylem(kullanici);
        if (istek.Islem == "durum") return Durum(kullanici, istek.Oturum, eylem);
        // Islemler yalniz kapinin o anki durumuna uyanlar icin; engelli kullanici kod sinayamaz.
        bool kurulum = istek.Islem.StartsWith("kurulum_", StringComparison.Ordinal);
        // Operations starting with "kurulum_" need Kurulum, and all others need Sor. Users at Gec
        // or Engelle can only ask for durum.
        if (eylem != (kurulum ? KapiEylem.Kurulum : KapiEylem.Sor))
            return new KapiCevap { Mesaj = "Bu işlem şu an yapılamaz." };
        switch (istek.Islem)
        {
            case "kod_gonder":
                return await KodGonderAsync(kullanici).ConfigureAwait(false);
            case "dogrula":
                DogrulamaSonuc s;
                // Only verification runs under _kilit. Gecti runs outside it and takes only the
                // _gecenler lock.
                lock (_kilit) s = _dogrulayici.Dogrula(kullanici, istek.Kod ?? "");
                if (s.Gecerli) Gecti(kullanici, istek.Oturum);
                return new KapiCevap { Tamam = s.Gecerli, Mesaj = s.Not };
            case "kurulum_basla":
                lock (_kilit)
                {
                    var k = _dogrulayici.Bul(kullanici)!;
                    // Uygulama yonteminde QR; SMS/e-postada hedef sonra KurulumHedef ile gelir.
                    var b = k.Yontem == Yontem.Uygulama ? _dogrulayici.KurulumHazirla(kullanici) : null;
                    // Adres and Gizli stay null for SMS and e-mail, whose target arrives later.
                    return new KapiCevap { Tamam = true, KalanAtlama = _dogrulayici.KalanAtlama(k), Adres = b?.Adres, Gizli = b?.GizliOkunakli };
                }
            case "kurulum_hedef":
                bool kaydedildi;
                lock (_kilit)
                    kaydedildi = _dogrulayici.KurulumHedefi(kullanici, Kullanici.YontemCoz(istek.Yontem), istek.Hedef ?? "");
                // A saved target is followed at once by the first code.
                return kaydedildi
                    ? await KodGonderAsync(kullanici).ConfigureAwait(false)
                    : new KapiCevap { Mesaj = "Telefon ya da e-posta kaydedilemedi." };
            case "kurulum_bitir":
                IReadOnlyList<string>? kodlar;
                lock (_kilit) kodlar = _dogrulayici.KurulumuBitir(kullanici, istek.Kod ?? "");
                if (kodlar is null) return new KapiCevap { Mesaj = "Kod doğru değil." };
                Gecti(kullanici, istek.Oturum);
                return new KapiCevap { Tamam = true, YedekKodlar = kodlar.ToArray() };
            case "kurulum_ertele":
                int kalan;
                bool ertelendi;
                lock (_kilit) ertelendi = _dogrulayici.KurulumuErtele(kullanici, out kalan);
                if (!ertelendi) return new KapiCevap { Mesaj = "Erteleme hakkınız bitti." };
                // A postponement also lets the session through, the same as a correct code.
                Gecti(kullanici, istek.Oturum);
                return new KapiCevap { Tamam = true, KalanAtlama = kalan };
            default:
                return new KapiCevap { Mesaj = "Bilinmeyen istek." };
        }
    }

    /// <summary>Kapinin bu kullanici icin yapacagi; kaydi olmayan ya da muaf olan gecer.</summary>
    private KapiEylem Eylem(string kullanici)
    {
        bool kurulum, sor;
        lock (_kilit)
        {
            kurulum = _dogrulayici.KurulumGerekli(kullanici);
            sor = _dogrulayici.Sorulmali(kullanici);
        }
        // A user who needs neither setup nor a code passes without consulting the license.
        if (!kurulum && !sor) return KapiEylem.Gec;
        // Otherwise the license decides: Atla lets the user through, Engelle blocks, and anything
        // else keeps the gate's own choice.
        return LisansKarari().Eylem switch
        {
            GirisEylem.Atla => KapiEylem.Gec,
            GirisEylem.Engelle => KapiEylem.Engelle,
            _ => kurulum ? KapiEylem.Kurulum : KapiEylem.Sor,
        };
    }

    private KapiCevap Durum(string kullanici, uint oturum, KapiEylem eylem)
    {
        // The license reason is sent as Uyari for every action, not only for Engelle.
        var karar = LisansKarari();
        // For a passing user this is the only place a pass is recorded, since the guard in
        // IsleAsync refuses every other operation.
        if (eylem == KapiEylem.Gec) Gecti(kullanici, oturum);
        // The block event is written on every durum call that yields Engelle.
        if (eylem == KapiEylem.Engelle) OlayYaz(kullanici, "engellendi", karar.Sebep);
        Kullanici? k;
        int kalan;
        lock (_kilit)
        {
            k = _dogrulayici.Bul(kullanici);
            kalan = k is null ? 0 : _dogrulayici.KalanAtlama(k);
        }
        return new KapiCevap
        {
            Tamam = true,
            Eylem = eylem,
            Mesaj = eylem == KapiEylem.Engelle ? karar.Sebep : null,
            Yayinci = _ayar.Yayinci,
            GoruntuAd = k?.GoruntuAd ?? k?.Ad ?? kullanici,
            Yontem = k is null ? null : Kullanici.YontemAdi(k.Yontem),
            Uyari = karar.Sebep,
            BeklemeSaniye = _ayar.BeklemeSaniye,
            AzamiDeneme = _ayar.AzamiDeneme,
            KalanAtlama = kalan,
        };
    }

    /// <summary>Tek seferlik kodu uretip gonderir; teknik hata kullaniciya degil gunluge gider.</summary>
    private async Task<KapiCevap> KodGonderAsync(string kullanici)
    {
        Kullanici? k;
        string? kod;
        lock (_kilit)
        {
            k = _dogrulayici.Bul(kullanici);
            kod = _dogrulayici.KodHazirla(kullanici);
        }
        // An empty reply, with Tamam false and no Mesaj, means there was no record or no code.
        if (k is null || kod is null) return new KapiCevap();
        // Sending runs outside the lock, so a slow SMS or e-mail call does not hold up other
        // requests.
        var sonuc = await _gonderici.GonderAsync(k, kod).ConfigureAwait(false);
        if (!sonuc.Basarili) _gunluk($"Kod gonderilemedi ({k.Ad}): {sonuc.Hata}");
        return new KapiCevap { Tamam = sonuc.Basarili, Hedef = sonuc.Hedef };
    }

    /// <summary>
    /// Gecisi kapinin bildirdigi oturuma yazar; o oturum bu kullanicinin degilse (Mono'da surecin
    /// oturumu 0'dir) kullanicinin tek oturumuna.
    /// </summary>
    private void Gecti(string kullanici, uint istenen)
    {
        var anahtar = KullaniciDeposu.Anahtarla(kullanici);
        var benim = _ortam.Oturumlar()
            .Where(o => o.KullaniciOturumu && KullaniciDeposu.Anahtarla(o.Kullanici) == anahtar)
            .Select(o => o.Kimlik).ToList();
        // Example: the gate reports session 0 but the user holds only session 3, so 3 is used.
        // With two or more sessions and no match, nothing is recorded.
        uint? oturum = benim.Contains(istenen) ? istenen : benim.Count == 1 ? benim[0] : null;
        if (oturum is not { } o) return;
        Defter.Gecti(o);
        lock (_gecenler) _gecenler.Add(o);
    }

    /// <summary>Degisen ayarlar: kapi kararlari ve lisans dogrulamasi bundan sonra bunlarla verilir.</summary>
    public void AyarYenile(Ayarlar ayar)
    {
        // A new Dogrulayici is built for the new settings and swapped together with _ayar under
        // _kilit.
        lock (_kilit) (_ayar, _dogrulayici) = (ayar, new Dogrulayici(ayar, _depo));
        _lisans.AyarYenile(ayar);
    }

    /// <summary>Oturum acan kullanici icin kapi acilmali mi (kaydi var, muaf degil, lisans atlatmiyor).</summary>
    public bool KapiGerekli(string kullanici) => Eylem(kullanici) != KapiEylem.Gec;

    public void OlayYaz(string kullanici, string sonuc, string? ayrinti)
    {
        // Under _kilit because _depo is shared with the Dogrulayici calls.
        lock (_kilit) _depo.OlayYaz(kullanici, _depo.Bul(kullanici)?.Yontem, sonuc, ayrinti);
    }

    public GirisKarari LisansKarari() => _lisans.Karar();

    /// <summary>Lisansi sunucuyla dogrular ve sonucu gunluge yazar; hatalar yayilmaz.</summary>
    public async Task LisansDogrulaAsync(CancellationToken iptal)
    {
        try
        {
            var sonuc = await _lisans.DogrulaAsync(iptal: iptal).ConfigureAwait(false);
            _gunluk(sonuc.Calisabilir
                ? $"Lisans gecerli ({sonuc.Kaynak})."
                : $"Lisans dogrulanamadi: {sonuc.Not ?? sonuc.Cevap?.KullaniciMesaji()}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _gunluk($"Lisans dogrulama hatasi: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Lisans gecerliyse onu, degilse deneme durumunu anlatir.</summary>
    public string DenemeMesaji() =>
        _lisans.Son is { Calisabilir: true } ? "Lisans gecerli." : _lisans.Deneme().Mesaj;

    /// <summary>Biten oturumlarin gecis kaydini unutur.</summary>
    public void Bakim()
    {
        // Open ids are read before taking the lock, so the lock is never held during the session
        // query.
        var acik = _ortam.Oturumlar().Select(o => o.Kimlik).ToHashSet();
        lock (_gecenler)
        {
            // ToList copies the ids first, because removing from a HashSet while enumerating it
            // throws.
            foreach (var o in _gecenler.Where(o => !acik.Contains(o)).ToList())
            {
                Defter.Unut(o);
                _gecenler.Remove(o);
            }
        }
    }

    public void Dispose()
    {
        // The license manager is disposed before _lisansDepo, which it was given when built.
        _lisans.Dispose();
        _lisansDepo.Dispose();
        _depo.Dispose();
    }
}
