/*
 * A WinForms card that sets up two-step sign-in. The constructor reads the method from the given
 * state. "sms" or "eposta" builds the target-entry layout on a 470-high card, and any other value
 * builds the QR layout at full height. The caller must call Baslat after construction to start
 * setup on the server, then Odakla to focus the control that Baslat chose. Finishing, sending a
 * code and deferring each run their blocking client call on a worker thread and report through the
 * single `_mesaj` label. The card ends by raising Gecildi, either directly or from the backup-code
 * overlay's continue button.
 */
using EvleBex.Core;
using EvleBex.Core.Servis;
using QRCoder;

namespace EvleBex.Kapi;

/// Kurulum kartı: QR (doğrulama uygulaması) ya da SMS/e-posta ile iki adımlı
/// doğrulamayı kurar, yedek kodları gösterir, kalan hak kadar erteletir.
public sealed class KurulumPaneli : Panel
{
    /// <summary>
    /// Full card height, used by the QR layout and by the backup-code overlay; YedekKodlariGoster
    /// grows a shorter card to this height.
    /// </summary>
    private const int KapakYukseklik = 620;

    private readonly KapiIstemci _istemci;
    private readonly KapiCevap _durum;
    private readonly Action<string> _gunluk;

    private readonly Label _baslik = new();
    private readonly Label _aciklama = new();
    private readonly PictureBox _qr = new();
    private readonly Label _gizli = new();
    private readonly ComboBox _yontem = new();
    private readonly TextBox _hedef = new();
    private readonly Label _ipucu = new();
    private readonly Button _hedefKaydet = new();
    private readonly TextBox _kod = new();
    private readonly Button _bitir = new();
    private readonly Button _ertele = new();
    private readonly Label _mesaj = new();

    /// <summary>
    /// Starts from the initial state's count, is replaced by Baslat's reply when that differs, and
    /// is set to 0 when a deferral fails; ErteleyiTazele reads it to show or hide the defer button.
    /// </summary>
    private int _kalanAtlama;
    /// <summary>
    /// Control chosen by Baslat for Odakla; it stays null until Baslat succeeds, so Odakla does
    /// nothing before then.
    /// </summary>
    private Control? _odak;

    /// Yedek kodlar bu kartın içinde gösterilir.
    private readonly Panel _kodlar = new();
    private readonly TextBox _kodListesi = new();
    private readonly Button _devam = new();

    /// <summary>
    /// Raised when the card is finished: start failure, successful deferral, finishing without
    /// backup codes, or the overlay's continue button.
    /// </summary>
    public event Action? Gecildi;

    public KurulumPaneli(KapiIstemci istemci, KapiCevap durum, Action<string> gunluk)
    {
        _istemci = istemci;
        _durum = durum;
        _gunluk = gunluk;
        _kalanAtlama = durum.KalanAtlama;
        BackColor = Gorunum.Kart;
        // Size is set before DenetimleriKur because every child's bounds are computed from Width
        // (680); for example, a 240-wide box is centred at (680 - 240) / 2 = 220.
        Size = new Size(680, KodluYontem ? 470 : KapakYukseklik);
        DenetimleriKur();
        Gorunum.Yuvarla(this, 14);
        Paint += (_, e) => Gorunum.KenarCiz(this, e, 14);
    }

    /// <summary>
    /// Any other value, including null, selects the QR layout.
    /// </summary>
    private bool KodluYontem => _durum.Yontem is "sms" or "eposta";

    private void DenetimleriKur()
    {
        _baslik.Text = Dil.Al("Kaydınızı tamamlayın");
        _baslik.Font = new Font("Segoe UI", 20, FontStyle.Bold);
        _baslik.ForeColor = Color.White;
        _baslik.AutoSize = false;
        _baslik.TextAlign = ContentAlignment.MiddleCenter;
        _baslik.SetBounds(0, 24, Width, 40);

        _aciklama.Font = new Font("Segoe UI", 10.5f);
        _aciklama.ForeColor = Color.FromArgb(209, 213, 219);
        _aciklama.AutoSize = false;
        _aciklama.TextAlign = ContentAlignment.MiddleCenter;
        _aciklama.SetBounds(32, 68, Width - 64, 56);

        if (KodluYontem) HedefDenetimleri();
        else QrDenetimleri();

        // Top of the code box; the rows below are offsets from it (button +58, message +108, defer
        // +156). At 396 the box sits below the secret label (364 + 24 = 388), and at 246 it sits
        // below the send button (192 + 34 = 226).
        int altSinir = KodluYontem ? 246 : 396;
        _kod.Font = new Font("Consolas", 22, FontStyle.Bold);
        _kod.TextAlign = HorizontalAlignment.Center;
        _kod.MaxLength = 10;
        _kod.BorderStyle = BorderStyle.FixedSingle;
        _kod.BackColor = Color.FromArgb(17, 24, 39);
        _kod.ForeColor = Color.White;
        _kod.SetBounds((Width - 240) / 2, altSinir, 240, 44);
        _kod.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps Enter out of the box; the task is not awaited, and BitirAsync
            // restores the controls itself in its finally block.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = BitirAsync(); }
        };

        _bitir.Text = Dil.Al("Kurulumu tamamla");
        _bitir.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        _bitir.FlatStyle = FlatStyle.Flat;
        _bitir.BackColor = Color.FromArgb(37, 99, 235);
        _bitir.ForeColor = Color.White;
        _bitir.FlatAppearance.BorderSize = 0;
        _bitir.SetBounds((Width - 240) / 2, altSinir + 58, 240, 44);
        _bitir.Click += (_, _) => _ = BitirAsync();

        _mesaj.Font = new Font("Segoe UI", 10);
        _mesaj.ForeColor = Color.FromArgb(252, 165, 165);
        _mesaj.AutoSize = false;
        _mesaj.TextAlign = ContentAlignment.MiddleCenter;
        _mesaj.SetBounds(24, altSinir + 108, Width - 48, 40);

        _ertele.Font = new Font("Segoe UI", 9.5f);
        _ertele.FlatStyle = FlatStyle.Flat;
        _ertele.BackColor = Gorunum.Kart;
        _ertele.ForeColor = Color.FromArgb(209, 213, 219);
        _ertele.FlatAppearance.BorderColor = Color.FromArgb(75, 85, 99);
        _ertele.SetBounds((Width - 300) / 2, altSinir + 156, 300, 34);
        _ertele.Click += (_, _) => _ = ErteleAsync();

        // The backup-code overlay is added after these controls. ErteleyiTazele runs last so the
        // defer button matches the starting count.
        Controls.AddRange(new Control[] { _baslik, _aciklama, _kod, _bitir, _mesaj, _ertele });
        YedekKodPaneliKur();
        ErteleyiTazele();
    }

    private void QrDenetimleri()
    {
        _aciklama.Text = "Telefonunuzdaki doğrulama uygulamasıyla (Google Authenticator, Microsoft\n" +
                         "Authenticator vb.) aşağıdaki kareyi okutun, sonra uygulamadaki\n6 haneli kodu yazın.";
        _qr.Size = new Size(220, 220);
        _qr.SizeMode = PictureBoxSizeMode.Zoom;
        _qr.BackColor = Color.White;
        _qr.Location = new Point((Width - 220) / 2, 136);
        // The QR image and the secret stay hidden until Baslat receives non-empty values for them.
        _qr.Visible = false;

        _gizli.Font = new Font("Consolas", 10.5f);
        _gizli.ForeColor = Color.FromArgb(156, 163, 175);
        _gizli.AutoSize = false;
        _gizli.TextAlign = ContentAlignment.MiddleCenter;
        _gizli.SetBounds(24, 364, Width - 48, 24);
        _gizli.Visible = false;

        Controls.AddRange(new Control[] { _qr, _gizli });
    }

    private void HedefDenetimleri()
    {
        _aciklama.Text = "Kodun geleceği numarayı ya da adresi yazın,\ngelen kodu aşağıya girin.";

        _yontem.DropDownStyle = ComboBoxStyle.DropDownList;
        _yontem.FlatStyle = FlatStyle.Flat;
        _yontem.Font = new Font("Segoe UI", 11);
        _yontem.BackColor = Color.FromArgb(17, 24, 39);
        _yontem.ForeColor = Color.White;
        _yontem.Items.AddRange(new object[] { Dil.Al("SMS"), Dil.Al("E-posta") });
        // Index 1 is the e-mail item, matching the order added above; this layout is only built
        // for "sms" or "eposta".
        _yontem.SelectedIndex = _durum.Yontem == "eposta" ? 1 : 0;
        _yontem.SetBounds(104, 132, 124, 30);
        // The handler is attached after SelectedIndex is set, so the first hint comes from the
        // explicit IpucunuTazele call below.
        _yontem.SelectedIndexChanged += (_, _) => IpucunuTazele();

        _hedef.Font = new Font("Segoe UI", 13f);
        _hedef.BorderStyle = BorderStyle.FixedSingle;
        _hedef.BackColor = Color.FromArgb(17, 24, 39);
        _hedef.ForeColor = Color.White;
        _hedef.TextAlign = HorizontalAlignment.Left;
        _hedef.SetBounds(240, 132, 336, 30);

        _ipucu.Font = new Font("Segoe UI", 9f);
        _ipucu.ForeColor = Color.FromArgb(156, 163, 175);
        _ipucu.AutoSize = false;
        _ipucu.TextAlign = ContentAlignment.MiddleLeft;
        _ipucu.SetBounds(242, 166, 336, 20);

        _hedefKaydet.Text = Dil.Al("Kod gönder");
        _hedefKaydet.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        _hedefKaydet.FlatStyle = FlatStyle.Flat;
        _hedefKaydet.BackColor = Color.FromArgb(37, 99, 235);
        _hedefKaydet.ForeColor = Color.White;
        _hedefKaydet.FlatAppearance.BorderSize = 0;
        _hedefKaydet.SetBounds(240, 192, 160, 34);
        _hedefKaydet.Click += (_, _) => _ = HedefKaydetAsync();

        Controls.AddRange(new Control[] { _yontem, _hedef, _ipucu, _hedefKaydet });
        IpucunuTazele();
    }

    private void IpucunuTazele()
    {
        _ipucu.Text = _yontem.SelectedIndex == 1 ? Dil.Al("örnek:  adiniz.com") : Dil.Al("örnek:  05321234567");
    }

    private void YedekKodPaneliKur()
    {
        // The overlay always covers the full height, even on a 470-high card; YedekKodlariGoster
        // grows the card before showing it.
        _kodlar.Bounds = new Rectangle(0, 0, Width, KapakYukseklik);
        _kodlar.BackColor = Gorunum.Kart;
        _kodlar.Visible = false;

        var baslik = new Label { Text = Dil.Al("Yedek kodlarınız"), Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.White, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter };
        baslik.SetBounds(0, 28, Width, 36);
        var aciklama = new Label
        {
            Text = "Telefonunuz yanınızda olmadığında bu kodlarla girebilirsiniz.\nHer kod bir kez çalışır. Bir yere not edin — bu ekran bir daha açılmaz.",
            Font = new Font("Segoe UI", 10.5f),
            ForeColor = Color.FromArgb(209, 213, 219),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter
        };
        aciklama.SetBounds(32, 70, Width - 64, 48);
        _kodListesi.Multiline = true;
        _kodListesi.ReadOnly = true;
        _kodListesi.Font = new Font("Consolas", 14);
        _kodListesi.BackColor = Color.FromArgb(17, 24, 39);
        _kodListesi.ForeColor = Color.White;
        _kodListesi.BorderStyle = BorderStyle.FixedSingle;
        _kodListesi.TextAlign = HorizontalAlignment.Center;
        _kodListesi.ScrollBars = ScrollBars.Vertical;
        _kodListesi.SetBounds(140, 130, Width - 280, 330);
        _devam.Text = Dil.Al("Not aldım, devam et");
        _devam.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        _devam.FlatStyle = FlatStyle.Flat;
        _devam.BackColor = Color.FromArgb(22, 163, 74);
        _devam.ForeColor = Color.White;
        _devam.FlatAppearance.BorderSize = 0;
        _devam.SetBounds((Width - 260) / 2, 486, 260, 46);
        // Once the backup codes are shown, this button is the only way left to raise Gecildi.
        _devam.Click += (_, _) => Gecildi?.Invoke();
        _kodlar.Controls.AddRange(new Control[] { baslik, aciklama, _kodListesi, _devam });
        Controls.Add(_kodlar);
    }

    /// Kurulumu başlatır: QR yönteminde kare ve elle girilecek anahtar
    /// gösterilir, SMS/e-postada odak hedef alanına verilir.
    public void Baslat()
    {
        // Unlike the other client calls, this one runs on the calling thread.
        var cevap = _istemci.KurulumBasla();
        if (!cevap.Tamam)
        {
            _gunluk($"Kurulum baslatilamadi: {cevap.Mesaj}");
            // A failed start is logged and the card is passed, so the caller moves on without
            // setup.
            Gecildi?.Invoke();
            return;
        }
        // The server's count wins; refreshing can hide the defer button or show it again.
        if (cevap.KalanAtlama != _kalanAtlama) { _kalanAtlama = cevap.KalanAtlama; ErteleyiTazele(); }

        // For code methods, nothing else in the reply is used; setup continues once a target is
        // sent.
        if (KodluYontem)
        {
            _odak = _hedef;
            return;
        }

        var adres = cevap.Adres;
        if (adres is { Length: > 0 })
        {
            _qr.Image = QrCiz(adres);
            _qr.Visible = true;
        }
        var gizli = cevap.Gizli;
        if (gizli is { Length: > 0 })
        {
            _gizli.Text = Dil.Al("Kare okunmuyorsa elle girin:  {0}", gizli);
            _gizli.Visible = true;
        }
        _odak = _kod;
    }

    public void Odakla() => _odak?.Focus();

    /// SMS/e-posta hedefi kaydedilip kod gönderiliyor.
    private async Task HedefKaydetAsync()
    {
        // Surrounding spaces are trimmed; blank input only shows an error and sends nothing.
        var hedef = _hedef.Text.Trim();
        if (hedef.Length == 0)
        {
            Hata(Dil.Al("Telefon ya da e-posta yazın."));
            return;
        }
        // Disabled while the request runs so the code is not sent twice; the finally block
        // re-enables it on every path.
        _hedefKaydet.Enabled = false;
        Bilgi("Kod gönderiliyor...");
        try
        {
            // Maps the list index back to the method strings that KodluYontem tests.
            var yontem = _yontem.SelectedIndex == 1 ? "eposta" : "sms";
            // Task.Run keeps the blocking call off the UI thread, and the await resumes on the UI
            // context, so the controls below can be updated.
            var cevap = await Task.Run(() => _istemci.KurulumHedef(yontem, hedef));
            if (cevap.Tamam)
            {
                Bilgi(Dil.Al("Kod gönderildi: {0}", cevap.Hedef));
                _kod.Focus();
                return;
            }
            Hata(cevap.Mesaj ?? Dil.Al("Kod gönderilemedi."));
        }
        finally
        {
            _hedefKaydet.Enabled = true;
        }
    }

    /// Kurulumu bitirir; yedek kodlar gelirse onlar gösterilir ("Gecildi"
    /// daha sonra).
    private async Task BitirAsync()
    {
        var kod = _kod.Text.Trim();
        // An empty box is ignored without a message, for example when Enter is pressed on a blank
        // field.
        if (kod.Length == 0) return;
        _bitir.Enabled = false;
        _kod.Enabled = false;
        try
        {
            var cevap = await Task.Run(() => _istemci.KurulumBitir(kod));
            if (!cevap.Tamam)
            {
                // The box is cleared so a wrong code must be typed again; this path passes the
                // server message through Dil.Al.
                _kod.Clear();
                Hata(Dil.Al(cevap.Mesaj ?? "Kod doğru değil."));
                return;
            }
            _gunluk("Kurulum tamamlandi.");
            var kodlar = cevap.YedekKodlar;
            // If codes is null or empty, Gecildi is raised at once; otherwise it waits for the
            // overlay's continue button.
            if (kodlar is { Length: > 0 }) YedekKodlariGoster(kodlar);
            else Gecildi?.Invoke();
        }
        finally
        {
            // Re-enabled even after success; at that point the overlay covers these controls.
            _bitir.Enabled = true;
            _kod.Enabled = true;
        }
    }

    /// Yedek kodlar kartın içinde gösterilir; kart KapakYukseklik'ten kısaysa
    /// büyütülüp üst denetimin ortasına alınır.
    private void YedekKodlariGoster(string[] kodlar)
    {
        // CRLF separators are used because a multiline TextBox breaks lines on "\r\n".
        _kodListesi.Text = string.Join("\r\n", kodlar);
        // Only the 470-high code layout grows here. The card's shape is rounded again for the new
        // size and recentred: in a 1000x800 parent, (1000 - 680) / 2 = 160 and (800 - 620) / 2 =
        // 90.
        if (Height < KapakYukseklik)
        {
            Height = KapakYukseklik;
            Gorunum.Yuvarla(this, 14);
            if (Parent is { } up) Location = new Point((up.Width - Width) / 2, (up.Height - Height) / 2);
        }
        _kodlar.Visible = true;
        // Brings the overlay above the card's other controls, which were added before it.
        _kodlar.BringToFront();
        _devam.Focus();
    }

    private async Task ErteleAsync()
    {
        _ertele.Enabled = false;
        try
        {
            var cevap = await Task.Run(() => _istemci.KurulumErtele());
            if (cevap.Tamam)
            {
                _gunluk($"Kurulum ertelendi; kalan hak {cevap.KalanAtlama}.");
                Gecildi?.Invoke();
                return;
            }
            // Any failed deferral counts as no deferrals left. ErteleyiTazele hides the button and
            // writes its message, then Hata replaces that message with the server's text or the
            // default.
            _kalanAtlama = 0;
            ErteleyiTazele();
            Hata(cevap.Mesaj ?? Dil.Al("Erteleme hakkınız bitti."));
        }
        finally
        {
            _ertele.Enabled = true;
        }
    }

    private void ErteleyiTazele()
    {
        // Zero or negative hides the button and says why; a larger count from the start reply
        // shows it again and clears that message.
        if (_kalanAtlama <= 0)
        {
            _ertele.Visible = false;
            Hata(Dil.Al("Erteleme hakkınız kalmadı; kurulumu tamamlamadan devam edemezsiniz."));
            return;
        }
        _ertele.Visible = true;
        _mesaj.Text = "";
        // A count of 1 uses the "last deferral" wording; larger counts are formatted into the
        // label.
        _ertele.Text = _kalanAtlama == 1
            ? Dil.Al("Şimdi değil (son erteleme hakkınız)")
            : Dil.Al("Şimdi değil ({0} erteleme hakkınız kaldı)", _kalanAtlama);
    }

    private static Bitmap QrCiz(string adres)
    {
        // Uses error-correction level M and 6 pixels per module; the generator, data and renderer
        // are disposed, and the returned Bitmap goes to the caller (`_qr.Image`).
        using var uretici = new QRCodeGenerator();
        using var veri = uretici.CreateQrCode(adres, QRCodeGenerator.ECCLevel.M);
        using var qr = new QRCode(veri);
        return qr.GetGraphic(6);
    }

    /// <summary>
    /// Bilgi and Hata differ only in text colour: blue for progress, red for errors.
    /// </summary>
    private void Bilgi(string metin) { _mesaj.ForeColor = Color.FromArgb(147, 197, 253); _mesaj.Text = metin; }
    private void Hata(string metin) { _mesaj.ForeColor = Color.FromArgb(252, 165, 165); _mesaj.Text = metin; }
}
