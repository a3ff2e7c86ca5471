/*
 * Registers a Windows account for two-step verification from an admin dialog. The constructor
 * builds the layout through Kur and its row builders. KayitAc then opens the record. For the app
 * method it keeps the returned setup info in _bilgi, shows a QR image, a readable secret and
 * backup codes, and enables first-code entry. For SMS or e-mail it opens a code record, renews
 * backup codes and locks the inputs. Tamamla later uses _bilgi to confirm the first code and close
 * with OK, and each action opens and disposes its own store.
 */
using EvleBex.Core.Ayar;
using EvleBex.Core.Dogrulama;
using EvleBex.Core.Depo;
using QRCoder;

namespace EvleBex.Yonetim;

/// <summary>
/// Yöneticinin bir Windows kullanıcısını iki adımlı doğrulamaya kaydettiği pencere.
/// Seçilen yönteme göre iki akış çalışır:
/// <list type="bullet">
///   <item>Uygulama: QR, elle girilecek anahtar ve yedek kodlar gösterilir; kurulum
///         uygulamadaki ilk 6 haneli kodla tamamlanır.</item>
///   <item>SMS/e-posta: yönetici hedefi (telefon/e-posta) yazar, kayıt açılır ve yedek kodlar
///         üretilir; kod girişte otomatik gönderilir.</item>
/// </list>
/// </summary>
public sealed class KullaniciEklePenceresi : Form
{
    private readonly Ayarlar _ayar;
    /// <summary>
    /// Setup data from the app flow; it stays null in the SMS/e-mail flow, so Tamamla does nothing
    /// there.
    /// </summary>
    private KurulumBilgisi? _bilgi;

    private readonly ComboBox _kullanici = new();
    private readonly PictureBox _qr = new();
    private readonly TextBox _anahtar = new();
    private readonly TextBox _yedekKodlar = new();
    private readonly TextBox _ilkKod = new();
    private readonly Button _olustur = new();
    private readonly Button _tamamla = new();
    private readonly Label _durum = new();

    private readonly RadioButton _uygulama = new();
    private readonly RadioButton _sms = new();
    private readonly RadioButton _epostaSecim = new();
    /// <summary>
    /// Phone number or e-mail address for SMS/e-mail, enabled only while the app option is not
    /// selected.
    /// </summary>
    private readonly TextBox _hedef = new();

    public KullaniciEklePenceresi(Ayarlar ayar, string? ad = null)
    {
        _ayar = ayar;
        // Prefills the name after the layout exists; a null name leaves the box empty so the admin
        // picks or types one.
        Kur();
        _kullanici.Text = ad ?? "";
    }

    private void Kur()
    {
        Text = "Kullanıcı ekle";
        ClientSize = new Size(700, 560);
        MinimumSize = new Size(700, 560);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.Dpi;

        var duzen = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6, Padding = new Padding(16) };
        duzen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        duzen.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 3, holding the QR and the right panel, is the only percentage row and takes all
        // leftover height; the other rows size to content, and their 0 height is ignored for
        // AutoSize.
        foreach (var t in new[] { SizeType.AutoSize, SizeType.AutoSize, SizeType.AutoSize, SizeType.Percent, SizeType.AutoSize, SizeType.AutoSize })
            duzen.RowStyles.Add(new RowStyle(t, t == SizeType.Percent ? 100 : 0));

        duzen.Controls.Add(UstSatir(), 0, 0); duzen.SetColumnSpan(duzen.GetControlFromPosition(0, 0), 2);
        // Reads the item count that UstSatir has just filled, so the top row must be built before
        // this label; an empty list, for example after a failed enumeration, selects the
        // type-it-yourself hint.
        var anlat = new Label
        {
            Text = _kullanici.Items.Count > 0
                ? $"Listede sunucudaki {_kullanici.Items.Count} hesap var; listede yoksa elle yazabilirsiniz. " +
                  "Alan adı öneki gerekmez: FIRMA\\ahmet ile ahmet aynı hesaptır."
                : "Hesap listesi okunamadı; kullanıcı adını elle yazın. " +
                  "Alan adı öneki gerekmez: FIRMA\\ahmet ile ahmet aynı hesaptır.",
            ForeColor = Color.Gray, AutoSize = true, MaximumSize = new Size(650, 0), Margin = new Padding(0, 6, 0, 12)
        };
        duzen.Controls.Add(anlat, 0, 1); duzen.SetColumnSpan(anlat, 2);

        var yontemSatiri = YontemSatiri();
        duzen.Controls.Add(yontemSatiri, 0, 2); duzen.SetColumnSpan(yontemSatiri, 2);

        _qr.Size = new Size(260, 260);
        _qr.SizeMode = PictureBoxSizeMode.StretchImage;
        _qr.BorderStyle = BorderStyle.FixedSingle;
        _qr.Margin = new Padding(0, 0, 16, 0);
        duzen.Controls.Add(_qr, 0, 3);

        duzen.Controls.Add(SagPanel(), 1, 3);

        var alt = AltSatir();
        duzen.Controls.Add(alt, 0, 4); duzen.SetColumnSpan(duzen.GetControlFromPosition(0, 4), 2);

        _durum.AutoSize = true; _durum.MaximumSize = new Size(650, 0); _durum.ForeColor = Color.DimGray;
        _durum.Margin = new Padding(0, 10, 0, 0);
        _durum.Text = "Kullanıcıyı seçip 'Kayıt aç ve QR göster'e basın.";
        duzen.Controls.Add(_durum, 0, 5); duzen.SetColumnSpan(_durum, 2);

        Controls.Add(duzen);
        // Enter starts the registration until the app flow switches it to the completion button.
        AcceptButton = _olustur;
    }

    private Control UstSatir()
    {
        var p = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        var l = new Label { Text = "Windows kullanıcı adı:", AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 6, 10, 0) };
        _kullanici.Width = 240;
        // DropDown style allows typing names that are not in the list, while autocomplete suggests
        // from the loaded items.
        _kullanici.DropDownStyle = ComboBoxStyle.DropDown;
        _kullanici.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _kullanici.AutoCompleteSource = AutoCompleteSource.ListItems;
        _kullanici.Font = new Font("Segoe UI", 10);
        _kullanici.BackColor = Color.White; _kullanici.ForeColor = Color.Black;
        _kullanici.MaxDropDownItems = 14;
        _kullanici.Margin = new Padding(0, 2, 12, 0);
        try
        {
            // Any failure is swallowed and leaves the list empty, which the hint label built
            // afterwards reflects.
            _kullanici.Items.AddRange([.. WindowsHesaplari.Listele()]);
        }
        catch (Exception)
        {
            // Hesap numaralandırması başarısız olursa alt açıklama zaten "elle yazın" diyor.
        }
        _olustur.Text = "Kayıt aç ve QR göster";
        _olustur.Size = new Size(180, 28); _olustur.FlatStyle = FlatStyle.Flat;
        _olustur.Margin = new Padding(0, 1, 0, 0);
        _olustur.Click += (_, _) => KayitAc();
        p.Controls.AddRange(l, _kullanici, _olustur);
        return p;
    }

    private Control YontemSatiri()
    {
        var p = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 0, 0, 12) };
        var etiket = new Label { Text = "Doğrulama yöntemi:", AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 5, 12, 0) };
        _uygulama.Text = "Uygulama (QR)"; _uygulama.Checked = true; _uygulama.AutoSize = true;
        _uygulama.Margin = new Padding(0, 3, 12, 0);
        _sms.Text = "SMS"; _sms.AutoSize = true; _sms.Margin = new Padding(0, 3, 12, 0);
        _epostaSecim.Text = "E-posta"; _epostaSecim.AutoSize = true; _epostaSecim.Margin = new Padding(0, 3, 12, 0);
        // Disabled at start because the app method is checked by default.
        _hedef.Width = 200; _hedef.Enabled = false; _hedef.Margin = new Padding(0, 2, 0, 0);
        _hedef.PlaceholderText = "0532 111 22 33";
        // All three buttons share one handler that reads the current state, so the unchecked and
        // checked events of a single switch give the same result.
        _uygulama.CheckedChanged += YontemDegisti;
        _sms.CheckedChanged += YontemDegisti;
        _epostaSecim.CheckedChanged += YontemDegisti;
        p.Controls.AddRange(etiket, _uygulama, _sms, _epostaSecim, _hedef);
        return p;
    }

    private Control SagPanel()
    {
        var p = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        var a = new Label { Text = "QR okutulamazsa elle girilecek anahtar:", AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        _anahtar.Width = 340; _anahtar.ReadOnly = true; _anahtar.Font = new Font("Consolas", 10);
        _anahtar.Margin = new Padding(0, 0, 0, 14);
        var o = new Label { Text = "Yedek kodlar (bir kez gösterilir, tek kullanımlık):", AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        _yedekKodlar.Size = new Size(340, 176); _yedekKodlar.ReadOnly = true; _yedekKodlar.Multiline = true;
        _yedekKodlar.ScrollBars = ScrollBars.Vertical; _yedekKodlar.Font = new Font("Consolas", 10);
        _yedekKodlar.Margin = Padding.Empty;
        p.Controls.AddRange(a, _anahtar, o, _yedekKodlar);
        return p;
    }

    private Control AltSatir()
    {
        var p = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 14, 0, 0) };
        var l = new Label { Text = "Uygulamadaki 6 haneli ilk kod:", AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 7, 10, 0) };
        // Limits input to the TOTP digit count; it stays disabled until an app registration is
        // opened.
        _ilkKod.Width = 110; _ilkKod.Font = new Font("Consolas", 12); _ilkKod.MaxLength = Totp.Hane; _ilkKod.Enabled = false;
        _ilkKod.Margin = new Padding(0, 2, 14, 0);
        _tamamla.Text = "Kurulumu tamamla"; _tamamla.Size = new Size(150, 30); _tamamla.FlatStyle = FlatStyle.Flat;
        _tamamla.Enabled = false; _tamamla.Margin = new Padding(0, 0, 10, 0);
        _tamamla.Click += (_, _) => Tamamla();
        var kapat = new Button { Text = "Kapat", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, Size = new Size(110, 30), Margin = Padding.Empty };
        p.Controls.AddRange(l, _ilkKod, _tamamla, kapat);
        // Escape closes the dialog with Cancel through this button.
        CancelButton = kapat;
        return p;
    }

    private void KayitAc()
    {
        // Trimmed so that a name made only of spaces counts as empty.
        var kullanici = _kullanici.Text.Trim();
        if (kullanici.Length == 0)
        {
            _durum.Text = "Önce kullanıcıyı seçin ya da adını yazın.";
            return;
        }
        try
        {
            using var depo = KullaniciDeposu.Ac(_ayar);
            var dogrulayici = new Dogrulayici(_ayar, depo);
            // SMS/e-mail branch: it needs a target, opens a code record, then creates backup codes
            // in the store under the key derived from the name.
            if (_uygulama.Checked is false)
            {
                var hedef = _hedef.Text.Trim();
                if (hedef.Length == 0)
                {
                    _durum.Text = _sms.Checked ? "Telefon numarasını yazın." : "E-posta adresini yazın.";
                    return;
                }
                var yontem = _sms.Checked ? Yontem.Sms : Yontem.Eposta;
                dogrulayici.KodKaydiAc(kullanici, yontem, hedef);
                // Renews the default number of backup codes for the keyed user and shows them
                // once, one per line.
                var kodlar = depo.YedekKodYenile(KullaniciDeposu.Anahtarla(kullanici), YedekKodlar.VarsayilanAdet);
                _yedekKodlar.Text = string.Join(Environment.NewLine, kodlar);
                // The secret box is reused to echo the target, since this flow has no secret.
                _anahtar.Text = hedef;
                // Locks the inputs so a second record cannot be opened from the same window; the
                // completion controls stay disabled because no first code is needed.
                _olustur.Enabled = false;
                _kullanici.Enabled = false; _hedef.Enabled = false;
                _uygulama.Enabled = _sms.Enabled = _epostaSecim.Enabled = false;
                _durum.Text = kullanici + " kaydedildi (" + (yontem == Yontem.Sms ? "SMS" : "e-posta") + "). Kod girişte otomatik gönderilecek.\r\n" +
                              "Yedek kodları kullanıcıya verin; bu ekran kapandıktan sonra gösterilmez.";
                return;
            }
            // App branch: the setup info is kept for Tamamla, which needs its user name.
            _bilgi = dogrulayici.TotpKaydiAc(kullanici);
            // Frees the previous QR bitmap before replacing it, since the form creates these
            // images itself.
            _qr.Image?.Dispose();
            _qr.Image = QrResmi(_bilgi.Adres);
            _anahtar.Text = _bilgi.GizliOkunakli;
            _yedekKodlar.Text = string.Join(Environment.NewLine, _bilgi.YedekKodlar);
            _ilkKod.Enabled = true;
            _tamamla.Enabled = true;
            _olustur.Enabled = false;
            _kullanici.Enabled = false;
            // From here Enter submits the first code instead of reopening the record.
            AcceptButton = _tamamla;
            _ilkKod.Focus();
            _durum.Text =
                "QR'ı kullanıcının telefonundaki doğrulama uygulamasına okutun (Google/Microsoft Authenticator), sonra uygulamadaki 6 haneli kodu girin.\r\n" +
                "Yedek kodları kullanıcıya verin; bu ekran kapandıktan sonra bir daha gösterilmez.";
        }
        catch (Exception ex)
        {
            // Any failure from the store or the verifier is only reported in the status line, and
            // the controls keep their state so the admin can retry.
            _durum.Text = "Kayıt açılamadı: " + ex.Message;
        }
    }

    private void Tamamla()
    {
        if (_bilgi is null) return;
        try
        {
            // A fresh store is opened because KayitAc disposed its own.
            using var depo = KullaniciDeposu.Ac(_ayar);
            // The code is passed as typed, without trimming; MaxLength caps it at the digit count.
            if (new Dogrulayici(_ayar, depo).KurulumuTamamla(_bilgi.Kullanici, _ilkKod.Text))
            {
                MessageBox.Show(this, _bilgi.Kullanici + " hazır.\n\n" +
                    "Bu kullanıcı bir sonraki oturum açışında doğrulama kodu soracak.",
                    "Kurulum tamam", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Setting DialogResult tells the caller that setup finished, and Close then ends
                // the dialog.
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                _durum.Text = "Kod doğrulanamadı. Telefondaki kod 30 saniyede bir değişiyor; yeni kodu girip tekrar deneyin.";
                // Selecting the old code lets the next one overwrite it directly.
                _ilkKod.SelectAll();
                _ilkKod.Focus();
            }
        }
        catch (Exception ex)
        {
            _durum.Text = "Tamamlanamadı: " + ex.Message;
        }
    }

    private static Image QrResmi(string adres)
    {
        using var gen = new QRCodeGenerator();
        // Error correction level Q; the address is encoded without forcing UTF-8 or a byte order
        // mark.
        using var veri = gen.CreateQrCode(adres, QRCodeGenerator.ECCLevel.Q, forceUtf8: false, utf8BOM: false);
        var png = new PngByteQRCode(veri);
        // 8 pixels per module with quiet zones; the picture box stretches the result to its
        // 260x260 size.
        using var buf = new MemoryStream(png.GetGraphic(pixelsPerModule: 8, drawQuietZones: true));
        using var ham = Image.FromStream(buf);
        // Image.FromStream needs its stream for the image's lifetime, so the pixels are copied
        // into a standalone Bitmap before the stream and the temporary image are disposed.
        return new Bitmap(ham);
    }

    protected override void Dispose(bool disposing)
    {
        // Frees the last QR bitmap the form created.
        if (disposing) _qr.Image?.Dispose();
        base.Dispose(disposing);
    }

    private void YontemDegisti(object? sender, EventArgs e)
    {
        _hedef.Enabled = !_uygulama.Checked;
        // Any state other than SMS shows the e-mail sample, including the app option, where the
        // box is disabled.
        _hedef.PlaceholderText = _sms.Checked ? "0532 111 22 33" : "ad.soyad@ornek.example";
        _olustur.Text = _uygulama.Checked ? "Kayıt aç ve QR göster" : "Kaydı aç";
    }
}
