/*
 * Shows a full-screen, always-on-top prompt that asks for a second-step code and sets Basarili
 * only when that step passes. In setup mode a KurulumPaneli takes the card's place. A one-second
 * timer counts down and closes the form without success at zero. A failed-attempt counter can end
 * the prompt early. While open, a foreground WinEvent hook, a short-lived 300 ms poll and the
 * one-second tick all call OneKal to pull the window back to the front. Every intentional close
 * goes through Kapat, which sets _kapanabilir so the FormClosing guard lets it through.
 */
using System.Runtime.InteropServices;
using EvleBex.Core;
using EvleBex.Core.Servis;

namespace EvleBex.Kapi;

/// <summary>
/// Ikinci adimin ekrani. Cikmanin yolu kod, biten deneme hakki veya sure dolumu; baska bir pencere
/// one geldiginde bunu algilayip pencereyi geri koyar.
/// </summary>
public sealed class KapiPenceresi : Form
{
    private readonly KapiIstemci _istemci;
    private readonly KapiCevap _durum;
    private readonly Gunluk _gunluk;

    private readonly Label _baslik = new();
    private readonly Label _aciklama = new();
    private readonly TextBox _kod = new();
    private readonly Label _mesaj = new();
    private readonly Button _dogrula = new();
    private readonly Button _yeniden = new();
    private readonly Label _sayac = new();
    private readonly System.Windows.Forms.Timer _zamanlayici = new();
    private readonly System.Windows.Forms.Timer _onPlan = new();

    /// <summary>
    /// Native hook handle; it stays IntPtr.Zero if SetWinEventHook failed, and Dispose unhooks it
    /// only when it is non-zero.
    /// </summary>
    private IntPtr _kanca;
    /// <summary>
    /// Kept in a field so the delegate passed to native code stays referenced for the hook's
    /// lifetime; a delegate that only lived in a local could be garbage-collected while user32
    /// still calls it.
    /// </summary>
    private WinEventProc _kancaGeriCagirim = null!;
    /// <summary>
    /// Counts ticks of _onPlan so that the fast poll can stop itself.
    /// </summary>
    private int _onPlanTur;
    private int _kalanSaniye;
    /// <summary>
    /// Failed verifications in this window only; the remaining count is derived from it against
    /// AzamiDeneme.
    /// </summary>
    private int _deneme;
    /// <summary>
    /// Set only by Kapat; while false, user-initiated closes are cancelled and the foreground hook
    /// keeps reacting.
    /// </summary>
    private bool _kapanabilir;
    /// <summary>
    /// Card or setup-panel bounds, handed to the background painter.
    /// </summary>
    private Rectangle _kartAlani;

    /// <summary>
    /// Kapidan cikis iki sekilde olabilir: kodla gecilmis halde ya da gecilmeden. Cagiran kapiyi
    /// acip acmayacagina bunu bakarak karar verir.
    /// </summary>
    public bool Basarili { get; private set; }

    // Son bu kadar saniyede geri sayim gosterilir.
    private const int UyariSaniye = 30;

    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;  // geri cagirim bu surecte calisir, DLL gerektirmez
    private const uint WINEVENT_SKIPOWNPROCESS = 0x0002; // kapinin kendi odak gecisleri dongu yaratmasin

    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(
        uint enDusuk, uint enYuksek, IntPtr modul, WinEventProc geriCagirim,
        uint surec, uint isParcacigi, uint bayrak);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr kanca);

    private delegate void WinEventProc(
        IntPtr kanca, uint olay, IntPtr pencere, int nesne, int alt, uint isParcacigi, uint an);

    public KapiPenceresi(KapiIstemci istemci, KapiCevap durum, Gunluk gunluk)
    {
        _istemci = istemci;
        _durum = durum;
        _gunluk = gunluk;
        // The countdown never starts below the warning window: BeklemeSaniye 10 gives 30, 120
        // stays 120. Starting at 30, the first tick drops it to 29, so the counter shows at once.
        _kalanSaniye = Math.Max(UyariSaniye, durum.BeklemeSaniye);

        // Window bounds must be set before the controls are built, because DenetimleriKur centres
        // the card using Width and Height.
        PencereyiKur();
        DenetimleriKur();

        _gunluk.Yaz($"Kapi acildi: {durum.GoruntuAd} ({durum.Yontem}). " +
                    $"Kod girilmezse {_kalanSaniye} saniye sonra oturum kapatilacak.");

        // Runs after the handle exists; in setup mode this handler returns immediately and the
        // panel's own Load handler starts instead.
        Load += async (_, _) => await AcilistaKodGonderAsync();
        FormClosing += KapanmayiEngelle;

        _zamanlayici.Interval = 1000;
        _zamanlayici.Tick += SaniyeGecti;
        _zamanlayici.Start();

        OneGelmeyiIzle();

        _onPlan.Interval = 300;
        _onPlan.Tick += (_, _) =>
        {
            // Pre-increment means the 601st tick stops the poll: 600 × 300 ms keeps it running for
            // about three minutes, after which only the hook and the one-second tick remain.
            if (++_onPlanTur > 600)
            {
                _onPlan.Stop();
                return;
            }

            OneKal();
        };
        _onPlan.Start();
    }

    private void PencereyiKur()
    {
        Text = _durum.Yayinci + Dil.Al(" - ikinci adım doğrulama");
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Birlesik bir alan degil birincil ekran: kod girisi icin tum masaustu duvarina yayilmaya gerek yok.
        Bounds = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).Bounds;
        TopMost = true;
        ShowInTaskbar = false;
        ControlBox = false;
        MinimizeBox = false;
        MaximizeBox = false;
        KeyPreview = true;
        ForeColor = Color.White;
        DoubleBuffered = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
        => Gorunum.ZeminCiz(e.Graphics, ClientRectangle, _kartAlani);

    private void DenetimleriKur()
    {
        // Kurulum gerekiyorsa kodun sorulacagi yerde kurulum ekrani gosterilir.
        if (_durum.Kurulum)
        {
            KurulumEkraniniKur();
            return;
        }

        var kutu = new Panel { Size = new Size(560, 392), BackColor = Gorunum.Kart };
        kutu.Location = new Point((Width - kutu.Width) / 2, (Height - kutu.Height) / 2);
        Gorunum.Yuvarla(kutu, 14);
        kutu.Paint += (_, e) => Gorunum.KenarCiz(kutu, e, 14);
        // Recorded after the card is positioned so the painted background matches where the card
        // actually sits.
        _kartAlani = kutu.Bounds;

        var logo = Marka.Logo;
        if (logo is not null)
        {
            kutu.Controls.Add(new PictureBox
            {
                Image = logo, SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent, Bounds = new Rectangle((kutu.Width - 44) / 2, 20, 44, 44)
            });
        }

        _baslik.Text = Dil.Al("İkinci adım doğrulama");
        _baslik.Font = new Font("Segoe UI", 20f, FontStyle.Bold);
        _baslik.ForeColor = Color.White;
        _baslik.AutoSize = false;
        _baslik.TextAlign = ContentAlignment.MiddleCenter;
        _baslik.SetBounds(0, 70, kutu.Width, 40);

        _aciklama.Text = Yonlendirme();
        _aciklama.Font = new Font("Segoe UI", 10.5f);
        _aciklama.ForeColor = Color.FromArgb(209, 213, 219);
        _aciklama.AutoSize = false;
        _aciklama.TextAlign = ContentAlignment.MiddleCenter;
        _aciklama.SetBounds(32, 114, kutu.Width - 64, 56);

        _kod.Font = new Font("Consolas", 26f, FontStyle.Bold);
        _kod.TextAlign = HorizontalAlignment.Center;
        _kod.MaxLength = 20;
        _kod.BorderStyle = BorderStyle.FixedSingle;
        _kod.BackColor = Color.FromArgb(17, 24, 39);
        _kod.ForeColor = Color.White;
        _kod.SetBounds(140, 178, 280, 52);
        _kod.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key stops the Enter from reaching the text box; the task is
                // discarded because the handler cannot await it.
                e.SuppressKeyPress = true;
                _ = DenemeyiIsleAsync();
            }
        };

        _mesaj.Font = new Font("Segoe UI", 10);
        _mesaj.ForeColor = Color.FromArgb(252, 165, 165);
        _mesaj.AutoSize = false;
        _mesaj.TextAlign = ContentAlignment.MiddleCenter;
        _mesaj.SetBounds(32, 236, kutu.Width - 64, 40);

        _dogrula.Text = Dil.Al("Doğrula");
        _dogrula.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        _dogrula.FlatStyle = FlatStyle.Flat;
        _dogrula.BackColor = Color.FromArgb(37, 99, 235);
        _dogrula.ForeColor = Color.White;
        _dogrula.FlatAppearance.BorderSize = 0;
        _dogrula.SetBounds(140, 282, 280, 44);
        _dogrula.Click += (_, _) => _ = DenemeyiIsleAsync();

        _yeniden.Text = Dil.Al("Kodu yeniden gönder");
        _yeniden.Font = new Font("Segoe UI", 9.5f);
        _yeniden.FlatStyle = FlatStyle.Flat;
        _yeniden.BackColor = Color.FromArgb(31, 41, 55);
        _yeniden.ForeColor = Color.FromArgb(209, 213, 219);
        _yeniden.FlatAppearance.BorderColor = Color.FromArgb(75, 85, 99);
        _yeniden.SetBounds(140, 334, 280, 32);
        // The resend button only makes sense for methods where the server sends a code.
        _yeniden.Visible = KodGonderilecek;
        _yeniden.Click += async (_, _) => await KodGonderAsync(yeniden: true);

        _sayac.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        _sayac.ForeColor = Color.FromArgb(251, 191, 36);
        _sayac.AutoSize = false;
        _sayac.TextAlign = ContentAlignment.MiddleCenter;
        _sayac.SetBounds(16, kutu.Height - 28, kutu.Width - 32, 22);
        _sayac.Visible = false;

        kutu.Controls.AddRange(new Control[] { _baslik, _aciklama, _kod, _mesaj, _dogrula, _yeniden, _sayac });
        Controls.Add(kutu);

        var altBilgi = new Label
        {
            Text = $"{_durum.Yayinci}  ·  {Environment.MachineName}  ·  {_durum.GoruntuAd}" +
                   (string.IsNullOrWhiteSpace(_durum.Uyari) ? "" : "  ·  " + _durum.Uyari),
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(148, 163, 184),
            BackColor = Color.Transparent,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter
        };
        altBilgi.SetBounds(0, Height - 48, Width, 24);
        Controls.Add(altBilgi);

        ActiveControl = _kod;
    }

    private void KurulumEkraniniKur()
    {
        var panel = new KurulumPaneli(_istemci, _durum, _gunluk.Yaz);
        panel.Location = new Point((Width - panel.Width) / 2, (Height - panel.Height) / 2);
        _kartAlani = panel.Bounds;
        // A passed setup counts as success just like a verified code.
        panel.Gecildi += () => { Basarili = true; Kapat(); };
        Controls.Add(panel);
        // Starts the panel only once the form has loaded, then gives it focus.
        Load += (_, _) => { panel.Baslat(); panel.Odakla(); };

        _sayac.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        _sayac.ForeColor = Color.FromArgb(251, 191, 36);
        _sayac.AutoSize = false;
        _sayac.TextAlign = ContentAlignment.MiddleCenter;
        _sayac.BackColor = Color.Transparent;
        // Placed just below the setup panel, since there is no card to hold the countdown here.
        _sayac.SetBounds(0, panel.Bottom + 12, Width, 24);
        _sayac.Visible = false;
        Controls.Add(_sayac);

        var altBilgi = new Label
        {
            Text = $"{_durum.Yayinci}  ·  {Environment.MachineName}  ·  {_durum.GoruntuAd}" +
                   (string.IsNullOrWhiteSpace(_durum.Uyari) ? "" : "  ·  " + _durum.Uyari),
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(148, 163, 184),
            BackColor = Color.Transparent,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter
        };
        altBilgi.SetBounds(0, Height - 48, Width, 24);
        Controls.Add(altBilgi);
    }

    /// <summary>
    /// Only "sms" and "eposta" trigger sending; any other method, including authenticator apps,
    /// expects a code the user already has.
    /// </summary>
    private bool KodGonderilecek => _durum.Yontem is "sms" or "eposta";

    private string Yonlendirme() => _durum.Yontem switch
    {
        "sms" => Dil.Al("Telefonunuza gönderilen kodu girin."),
        "eposta" => Dil.Al("E-posta adresinize gönderilen kodu girin."),
        _ => (Dil.Al("Doğrulama uygulamanızdaki 6 haneli kodu girin.\n") +
              Dil.Al("Telefonunuz yanınızda değilse yedek kodlarınızdan birini kullanabilirsiniz."))
    };

    /// <summary>
    /// Acilista gerekiyorsa tek seferlik kod iste, sonra odagi kod kutusuna ver.
    /// </summary>
    private async Task AcilistaKodGonderAsync()
    {
        // Setup mode has no code to send and no code box to focus.
        if (_durum.Kurulum)
        {
            return;
        }

        if (KodGonderilecek)
        {
            await KodGonderAsync(yeniden: false);
        }

        _kod.Focus();
    }

    private async Task KodGonderAsync(bool yeniden)
    {
        // Disabled while a send is in flight so repeated clicks cannot queue several sends.
        _yeniden.Enabled = false;
        Bilgi(Dil.Al("Kod gönderiliyor..."));
        try
        {
            // Runs the client call off the UI thread so the countdown and foreground checks keep
            // ticking.
            var cevap = await Task.Run(() => _istemci.KodGonder());
            if (cevap.Tamam)
            {
                Bilgi(Dil.Al("Kod gönderildi: {0}", cevap.Hedef));
            }
            else
            {
                // Shows the server's message when it gives one, otherwise a default that points to
                // backup codes.
                Hata(Dil.Al(cevap.Mesaj ?? "Kod gönderilemedi. Yedek kodunuzu kullanabilirsiniz."));
            }
        }
        finally
        {
            // Re-enabled in finally so the button comes back even if the send throws.
            _yeniden.Enabled = true;
        }

        if (yeniden)
        {
            // Only on a manual resend is the old entry cleared; the first automatic send leaves
            // the box as is.
            _kod.Clear();
        }

        _kod.Focus();
    }

    private async Task DenemeyiIsleAsync()
    {
        var girilen = _kod.Text.Trim();
        // Blank or whitespace-only input is ignored and does not use up an attempt.
        if (girilen.Length == 0)
        {
            return;
        }

        // Both inputs are disabled during verification so Enter and the button cannot submit the
        // same code twice.
        _dogrula.Enabled = false;
        _kod.Enabled = false;
        try
        {
            var cevap = await Task.Run(() => _istemci.Dogrula(girilen));
            if (cevap.Tamam)
            {
                Basarili = true;
                _gunluk.Yaz("Ikinci adim gecildi. " + cevap.Mesaj);
                // The finally block still runs after this return and re-enables the controls on
                // the closing form.
                Kapat();
                return;
            }

            _deneme++;
            _kod.Clear();
            // With AzamiDeneme 3, failures leave 2, then 1, then 0; Math.Max keeps the value from
            // going negative if AzamiDeneme is smaller than the count.
            var kalan = Math.Max(0, _durum.AzamiDeneme - _deneme);
            if (kalan == 0)
            {
                _gunluk.Yaz("Deneme hakki bitti; oturum kapatiliyor.");
                Hata(Dil.Al("Deneme hakkınız bitti. Oturum kapatılıyor."));
                // The pause keeps the final message on screen before the window closes.
                await Task.Delay(1500);
                Kapat();
                return;
            }

            // A null message or the server's default wording gets the standard localized text; any
            // other server message is localized and the remaining count is appended.
            Hata(cevap.Mesaj is null or "Kod doğru değil."
                ? Dil.Al("Kod doğru değil. Kalan hakkınız: {0}", kalan)
                : Dil.Al("{0} Kalan hakkınız: {1}", Dil.Al(cevap.Mesaj), kalan));
        }
        finally
        {
            _dogrula.Enabled = true;
            _kod.Enabled = true;
            _kod.Focus();
        }
    }

    private void SaniyeGecti(object? gonderen, EventArgs e)
    {
        // Runs once per second from _zamanlayici; Kapat stops this timer, so the countdown ends
        // with the window.
        _kalanSaniye--;

        if (_kalanSaniye <= 0)
        {
            _gunluk.Yaz("Sure doldu; oturum kapatiliyor.");
            // Closes with Basarili still false.
            Kapat();
            return;
        }

        if (_kalanSaniye <= UyariSaniye)
        {
            if (!_sayac.Visible)
            {
                _sayac.Visible = true;
                _gunluk.Yaz($"Son {UyariSaniye} saniye uyarisi gosterildi.");
            }

            _sayac.Text = Dil.Al("Oturum {0} saniye içinde kapatılacak.", _kalanSaniye);
        }

        // Kaybedilen odak bu yoklamayla da geri alinir.
        OneKal();
    }

    /// <summary>
    /// Baska bir surecin penceresi one geldigi anda pencereyi hemen geri one getirir.
    /// </summary>
    private void OneGelmeyiIzle()
    {
        // The callback ignores events after disposal or once closing has begun, and ignores this
        // window itself becoming foreground.
        _kancaGeriCagirim = (kanca, olay, pencere, nesne, alt, isParcacigi, an) =>
        {
            if (IsDisposed || _kapanabilir || pencere == Handle)
            {
                return;
            }

            // Queues OneKal on the UI thread instead of running it inside the hook callback.
            BeginInvoke(OneKal);
        };

        // Listens only for foreground changes, system-wide (process and thread 0), and skips this
        // process's own windows.
        _kanca = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
                                 IntPtr.Zero, _kancaGeriCagirim, 0, 0,
                                 WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);

        // On failure the 300 ms poll and the one-second tick are the only ways the window returns
        // to the front.
        if (_kanca == IntPtr.Zero)
        {
            _gunluk.Yaz("One gelme kancasi kurulamadi; yoklamaya guveniliyor.");
        }
    }

    private void OneKal()
    {
        // Nothing to do when focus is already inside this window and it is still topmost.
        if (ContainsFocus && TopMost)
        {
            return;
        }

        TopMost = true;
        Oturum.OneGetir(Handle);

        // Kod kutusu kurulum ekraninda yoktur; odagi paneldeki aktif alan tutar.
        if (!_durum.Kurulum && !_kod.Focused)
        {
            _kod.Focus();
        }
    }

    private void Kapat()
    {
        // Stops the countdown first so a tick cannot call Kapat again during closing.
        _zamanlayici.Stop();
        // Must be set before Close, or KapanmayiEngelle would cancel this close.
        _kapanabilir = true;
        Close();
    }

    private void KapanmayiEngelle(object? gonderen, FormClosingEventArgs e)
    {
        // Only user-initiated or unspecified closes are blocked; closes for other reasons, such as
        // system shutdown, always go through.
        if (!_kapanabilir && e.CloseReason is CloseReason.None or CloseReason.UserClosing)
        {
            e.Cancel = true;
        }
    }

    private void Bilgi(string metin)
    {
        // Info text is blue; Hata uses the same red the label starts with.
        _mesaj.ForeColor = Color.FromArgb(147, 197, 253);
        _mesaj.Text = metin;
    }

    private void Hata(string metin)
    {
        _mesaj.ForeColor = Color.FromArgb(252, 165, 165);
        _mesaj.Text = metin;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unhooks only when the hook was installed, then clears the handle so a repeat Dispose
            // does not unhook twice.
            if (_kanca != IntPtr.Zero)
            {
                UnhookWinEvent(_kanca);
                _kanca = IntPtr.Zero;
            }

            _zamanlayici.Dispose();
            _onPlan.Dispose();
        }

        base.Dispose(disposing);
    }
}
