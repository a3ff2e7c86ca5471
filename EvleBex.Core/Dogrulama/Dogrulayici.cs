using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;

namespace EvleBex.Core.Dogrulama;

/// <summary>
/// Paroladan sonraki ikinci adim: uygulama (TOTP) kodu, e-posta / SMS ile gonderilen
/// gecici kod ya da yedek kodla dogrulama; ayrica kurulum, kurulumu erteleme ve
/// kayit acma.
///
/// <para>Kullaniciya donen iletiler sade tutulur; teknik ayrintilar yalniz olay
/// kaydina yazilir.</para>
/// </summary>
public sealed class Dogrulayici
{
    private readonly Ayarlar _ayar;
    private readonly KullaniciDeposu _depo;

    public Dogrulayici(Ayarlar ayar, KullaniciDeposu depo)
    {
        _ayar = ayar;
        _depo = depo;
    }

    /// <summary>
    /// Bu giriste ikinci adim sorulmali mi. Yalniz kurulumu hazir bir kaydi olan kullaniciya
    /// sorulur; kurtarma nedeniyle atlanmasi gerekiyorsa sorulmaz.
    /// </summary>
    public bool Sorulmali(string kullanici)
    {
        // A recovery bypass is checked first and overrides a ready record.
        if (Kurtarma.Atlanmali(kullanici, _ayar, out _))
        {
            return false;
        }
        Kullanici? k = _depo.Bul(kullanici);
        return k != null && k.Hazir;
    }

    /// <summary>Kullanici kaydini bulur.</summary>
    public Kullanici? Bul(string kullanici) => _depo.Bul(kullanici);

    /// <summary>
    /// E-posta ya da SMS ile gonderilecek gecici kodu uretir. Gonderim bu sinifin isi degil.
    ///
    /// <para>Kayit yoksa, devre disiysa, kod gonderilecek hedef yoksa ya da yontem TOTP ise null.</para>
    /// </summary>
    public string? KodHazirla(string kullanici, DateTimeOffset? simdi = null)
    {
        Kullanici? k = _depo.Bul(kullanici);
        // App (TOTP) codes are generated on the device, so there is no code to send for them.
        if (k is null || k.DevreDisi || k.Yontem == Yontem.Uygulama)
        {
            return null;
        }

        // Every method other than SMS sends to the e-mail address.
        string? gerekli = k.Yontem switch
        {
            Yontem.Sms => k.Telefon,
            _ => k.Eposta
        };
        if (string.IsNullOrWhiteSpace(gerekli))
        {
            return null;
        }
        return _depo.GeciciKodUret(k.Ad, k.Yontem, simdi ?? DateTimeOffset.Now);
    }

    public DogrulamaSonuc Dogrula(string kullanici, string girilen, DateTimeOffset? an = null)
    {
        DateTimeOffset simdi = an ?? DateTimeOffset.Now;

        Kullanici? k = _depo.Bul(kullanici);
        // A missing or unfinished record is logged with no method, because none is known.
        if (k is null || !k.Hazir)
        {
            _depo.OlayYaz(kullanici, null, "basarisiz", "Kayit yok ya da kurulum bitmemis.", simdi);
            return new DogrulamaSonuc(false, null, "Bu hesap için ikinci adım kaydı yok.");
        }

        // An empty entry returns without logging and before any backup code is tried.
        if (string.IsNullOrWhiteSpace(girilen))
        {
            return new DogrulamaSonuc(false, null, "Kod girilmedi.");
        }

        // A ready app-method record is assumed to have a secret. The null-forgiving operator
        // relies on that.
        bool tutan = k.Yontem switch
        {
            Yontem.Uygulama => Totp.Dogrula(k.TotpGizli!, girilen, simdi),
            Yontem.Eposta or Yontem.Sms => _depo.GeciciKodDogrula(k.Ad, girilen, simdi),
            _ => false
        };

        if (tutan)
        {
            return Basarili(k, k.Yontem, simdi);
        }

        // yedek kod, asil yontemin kodu tutmazsa denenir
        if (_depo.YedekKodHarca(k.Ad, girilen))
        {
            // The count is read after the code is consumed, so it already excludes the code just
            // used.
            int kalan = _depo.YedekKodKalan(k.Ad);
            return Basarili(k, k.Yontem, simdi, ayrinti: "yedek kod", kalanYedek: kalan);
        }

        _depo.OlayYaz(k.Ad, k.Yontem, "basarisiz", null, simdi);
        return new DogrulamaSonuc(false, k, "Kod doğru değil.");
    }

    private DogrulamaSonuc Basarili(Kullanici k, Yontem yontem, DateTimeOffset simdi,
        string? ayrinti = null, int? kalanYedek = null)
    {
        _depo.GirisIsle(k.Ad, simdi);
        _depo.OlayYaz(k.Ad, yontem, "basarili", ayrinti, simdi);
        // A message is produced only for a backup-code login; ordinary success returns no text.
        string? mesaj = kalanYedek is int s
            ? Dil.Al("Yedek kod kullanıldı. Kalan yedek kod: {0}.", s)
            : null;
        return new DogrulamaSonuc(true, k, mesaj);
    }

    public KurulumBilgisi KurulumHazirla(string kullanici, string? goruntuAd = null)
    {
        string anahtar = KullaniciDeposu.Anahtarla(kullanici);
        Kullanici? mevcut = _depo.Bul(anahtar);

        // An existing secret is reused, so running setup again does not break an authenticator app
        // that has already scanned it.
        string gizli = string.IsNullOrWhiteSpace(mevcut?.TotpGizli)
            ? Totp.GizliUret()
            : mevcut.TotpGizli!;

        // kayit, ilk kod dogrulanana kadar kurulmus sayilmaz
        var kayit = new Kullanici
        {
            Ad = anahtar,
            GoruntuAd = goruntuAd ?? mevcut?.GoruntuAd,
            Yontem = Yontem.Uygulama,
            TotpGizli = gizli,
            Telefon = mevcut?.Telefon,
            Eposta = mevcut?.Eposta,
            Kurulu = false,
            DevreDisi = mevcut?.DevreDisi ?? false,
            AtlamaSayisi = mevcut?.AtlamaSayisi ?? 0,
            Olusturma = mevcut?.Olusturma ?? DateTimeOffset.Now,
            SonGiris = mevcut?.SonGiris
        };
        // Saving with Kurulu false also moves an already completed record back to pending until
        // KurulumuBitir succeeds.
        _depo.Kaydet(kayit);

        return new KurulumBilgisi(
            anahtar,
            gizli,
            Totp.GizliGoster(gizli),
            Totp.Adres(_ayar.Yayinci, anahtar, gizli),
            Array.Empty<string>());
    }

    /// <summary>
    /// <c>KurulumHazirla</c> ile acilan kayda secilen yontemi ve hedefini yazar.
    /// Gidis: hazirla &#8594; secim &#8594; <see cref="KurulumuBitir"/>.
    /// </summary>
    public bool KurulumHedefi(string kullanici, Yontem yontem, string hedef)
    {
        // The app method is set up only through KurulumHazirla. This path handles e-mail and SMS
        // targets only.
        if (yontem == Yontem.Uygulama || string.IsNullOrWhiteSpace(hedef))
        {
            return false;
        }
        Kullanici? k = _depo.Bul(KullaniciDeposu.Anahtarla(kullanici));
        if (k is null)
        {
            return false;
        }
        k.Yontem = yontem;
        // Only the field for the chosen method changes; the other contact value is kept.
        k.Telefon = yontem == Yontem.Sms ? hedef.Trim() : k.Telefon;
        k.Eposta = yontem == Yontem.Eposta ? hedef.Trim() : k.Eposta;
        // Changing the target requires a fresh first code before the record counts as set up.
        k.Kurulu = false;
        _depo.Kaydet(k);
        return true;
    }

    /// <summary>
    /// Kurulumu ilk kodla tamamlar. Kod tutarsa yeni yedek kodlari, tutmazsa ya da kayit
    /// yoksa null doner.
    /// </summary>
    public IReadOnlyList<string>? KurulumuBitir(string kullanici, string kod, DateTimeOffset? an = null)
    {
        DateTimeOffset simdi = an ?? DateTimeOffset.Now;
        Kullanici? k = _depo.Bul(kullanici);
        if (k is null)
        {
            return null;
        }

        bool tutan;
        switch (k.Yontem)
        {
            case Yontem.Uygulama:
                tutan = k.TotpGizli is not null && Totp.Dogrula(k.TotpGizli, kod, simdi);
                break;
            case Yontem.Eposta:
            case Yontem.Sms:
                tutan = _depo.GeciciKodDogrula(k.Ad, kod, simdi);
                break;
            default:
                tutan = false;
                break;
        }

        if (!tutan)
        {
            _depo.OlayYaz(k.Ad, k.Yontem, "basarisiz", "Kurulum kodu tutmadi.", simdi);
            return null;
        }

        // The record is marked and saved as set up before backup codes are issued, so a failure
        // here never leaves codes for an unfinished setup.
        k.Kurulu = true;
        _depo.Kaydet(k);
        _depo.GirisIsle(k.Ad, simdi);
        _depo.OlayYaz(k.Ad, k.Yontem, "basarili", "Kurulum kullanici tarafindan tamamlandi.", simdi);

        // The returned list is the only place the new plain backup codes are handed out.
        return _depo.YedekKodYenile(k.Ad);
    }

    /// <summary>
    /// Kurulumu erteler. Kayit yoksa ya da atlama hakki kalmadiysa false doner;
    /// <paramref name="kalan"/> ertelemeden sonra kalan hak sayisidir.
    /// </summary>
    public bool KurulumuErtele(string kullanici, out int kalan)
    {
        Kullanici? k = _depo.Bul(kullanici);
        kalan = 0;
        // The remaining count is checked before incrementing, so a user with no postponements left
        // cannot increase the counter.
        if (k is null || KalanAtlama(k) <= 0)
        {
            return false;
        }
        int atlama = _depo.AtlamaArtir(k.Ad);
        // For example, with 3 allowed and the counter now at 1, two postponements remain. The
        // floor at zero keeps the value non-negative if the limit is lowered.
        kalan = Math.Max(0, _ayar.KurulumAtlamaHakki - atlama);
        _depo.OlayYaz(k.Ad, k.Yontem, "atlandi", $"Kurulum ertelendi. Kalan hak: {kalan}.", DateTimeOffset.Now);
        return true;
    }

    /// <summary>
    /// Reads the stored counter, so it reflects postponements saved earlier.
    /// </summary>
    public int KalanAtlama(Kullanici k) => Math.Max(0, _ayar.KurulumAtlamaHakki - k.AtlamaSayisi);

    /// <summary>Kurulum sihirbazi gosterilmeli mi: kayit var ve kurulum bekliyor.</summary>
    public bool KurulumGerekli(string kullanici)
    {
        if (Kurtarma.Atlanmali(kullanici, _ayar, out _))
        {
            return false;
        }
        Kullanici? k = _depo.Bul(kullanici);
        return k is not null && k.KurulumBekliyor;
    }

    /// <summary>
    /// <b>Geriye donuk uyum.</b> Yeni bir gizli anahtarla TOTP kaydi acar ve yedek kodlari uretir.
    /// </summary>
    public KurulumBilgisi TotpKaydiAc(string kullanici, string? goruntuAd = null)
    {
        string anahtar = KullaniciDeposu.Anahtarla(kullanici);
        // A new secret is always generated, unlike KurulumHazirla. Any app that was already
        // enrolled stops matching.
        string gizli = Totp.GizliUret();
        Kullanici? mevcut = _depo.Bul(anahtar);

        // DevreDisi is reset to false, and AtlamaSayisi is not copied, so it starts again from its
        // default.
        _depo.Kaydet(new Kullanici
        {
            Ad = anahtar,
            GoruntuAd = goruntuAd ?? mevcut?.GoruntuAd,
            Yontem = Yontem.Uygulama,
            TotpGizli = gizli,
            Telefon = mevcut?.Telefon,
            Eposta = mevcut?.Eposta,
            Kurulu = false,
            DevreDisi = false,
            Olusturma = mevcut?.Olusturma ?? DateTimeOffset.Now,
            SonGiris = mevcut?.SonGiris
        });
        IReadOnlyList<string> yedekler = _depo.YedekKodYenile(anahtar);

        return new KurulumBilgisi(
            anahtar,
            gizli,
            Totp.GizliGoster(gizli),
            Totp.Adres(_ayar.Yayinci, anahtar, gizli),
            yedekler);
    }

    /// <summary>
    /// <b>Geriye donuk uyum.</b> TOTP kaydini ilk kodla tamamlar.
    /// </summary>
    public bool KurulumuTamamla(string kullanici, string ilkKod, DateTimeOffset? an = null)
    {
        Kullanici? k = _depo.Bul(kullanici);
        if (k?.TotpGizli is null)
        {
            return false;
        }
        // This does not log an event or issue backup codes, unlike KurulumuBitir.
        if (!Totp.Dogrula(k.TotpGizli, ilkKod, an ?? DateTimeOffset.Now))
        {
            return false;
        }
        k.Kurulu = true;
        _depo.Kaydet(k);
        return true;
    }

    /// <summary>
    /// E-posta ya da SMS yontemiyle kurulmus bir kayit acar ve yedek kodlari yeniler.
    /// </summary>
    public void KodKaydiAc(string kullanici, Yontem yontem, string hedef, string? goruntuAd = null)
    {
        if (yontem == Yontem.Uygulama)
        {
            throw new ArgumentException("Bu yontem icin TotpKaydiAc kullanilir.", nameof(yontem));
        }

        string anahtar = KullaniciDeposu.Anahtarla(kullanici);
        Kullanici? mevcut = _depo.Bul(anahtar);
        
        // The record is marked as set up immediately, without verifying a first code.
        _depo.Kaydet(new Kullanici
        {
            Ad = anahtar,
            GoruntuAd = goruntuAd ?? mevcut?.GoruntuAd,
            Yontem = yontem,
            TotpGizli = mevcut?.TotpGizli,
            Telefon = yontem == Yontem.Sms ? hedef : mevcut?.Telefon,
            Eposta = yontem == Yontem.Eposta ? hedef : mevcut?.Eposta,
            Kurulu = true,
            DevreDisi = false,
            Olusturma = mevcut?.Olusturma ?? DateTimeOffset.Now,
            SonGiris = mevcut?.SonGiris
        });
        // The new backup codes are not returned here, so this call gives the caller no way to show
        // them.
        _depo.YedekKodYenile(anahtar);
    }
}

/// <summary>
/// Dogrulama sonucu. <see cref="Not"/> kullaniciya gosterilecek iletidir; bos olabilir.
/// </summary>
public sealed record DogrulamaSonuc(bool Gecerli, Kullanici? Kullanici, string? Not);
