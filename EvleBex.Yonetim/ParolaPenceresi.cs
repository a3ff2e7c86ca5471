/*
 * Guards the management window with a password in one of two modes, fixed by the belirleme flag at
 * construction. In set mode it asks twice, checks length and match, stores the Ozet.Uret digest in
 * the settings and writes them to the given path. In check mode it compares the entry with the
 * stored digest through Ozet.Dogrula and gives three attempts. The outcome is reported through
 * DialogResult: OK on success, Cancel on cancel, reset or too many failures. The forgot path gets
 * a code via the license server, verifies it, then blanks the stored password so Belirlenmis is
 * false at the next start.
 */
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Dogrulama;
using EvleBex.Core.Lisans;

namespace EvleBex.Yonetim;

/// <summary>
/// Yönetim erişimini korur.
///
/// • Belirlenmemişse (parola alanı boş, ilk açılış): iki kez sorar, özetini kaydeder.
/// • Belirliyse: parolayı sorar; üç yanlıştan sonra kapanır.
/// </summary>
public sealed class ParolaPenceresi : Form
{
    /// <summary>Parola en az bu kadar uzun olmalı.</summary>
    public const int AsgariUzunluk = 6;

    private readonly Ayarlar _ayar;
    private readonly string _ayarYolu;
    /// <summary>
    /// Decides both the layout built in Kur and which branch Onayla takes.
    /// </summary>
    private readonly bool _belirleme;
    /// <summary>
    /// Failed attempts for this window only; a new window starts again at zero.
    /// </summary>
    private int _deneme;

    private readonly TextBox _parola = new();
    private readonly TextBox _tekrar = new();   // yalnız belirleme modunda
    private readonly Label _durum = new();

    public ParolaPenceresi(Ayarlar ayar, string ayarYolu, bool belirleme)
    {
        _ayar = ayar;
        _ayarYolu = ayarYolu;
        _belirleme = belirleme;
        Kur();
        // Runs after Kur so every label and button is already in the tree being translated.
        DilArayuz.Cevir(this);
    }

    /// <summary>Parola daha önce belirlenmiş mi?</summary>
    public static bool Belirlenmis(Ayarlar ayar) =>
        !string.IsNullOrWhiteSpace(ayar.YonetimParolasi);

    private void Kur()
    {
        Text = _belirleme ? "Yönetim parolası belirle" : "EvleBex Yönetim";
        // Set mode is 50 px taller to make room for the repeat label and box.
        ClientSize = new Size(480, _belirleme ? 285 : 235);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.Dpi;

        var duzen = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(18),
        };

        var aciklama = new Label
        {
            Text = _belirleme
                ? "Yönetim penceresi bundan sonra bu parolayı soracak.\r\n" +
                  Dil.Al("En az {0} karakter olmalı.", AsgariUzunluk)
                : "Devam etmek için yönetim parolasını girin.",
            AutoSize = true,
            MaximumSize = new Size(380, 0),
            Margin = new Padding(0, 0, 0, 12),
        };
        duzen.Controls.Add(aciklama);

        _parola.Width = 380;
        _parola.UseSystemPasswordChar = true;
        _parola.Font = new Font("Segoe UI", 11f);
        _parola.Margin = new Padding(0, 0, 0, 8);
        duzen.Controls.Add(_parola);

        if (_belirleme)
        {
            var tekrarEtiket = new Label
            {
                Text = "Parolayı tekrar girin:",
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 4),
            };
            duzen.Controls.Add(tekrarEtiket);

            _tekrar.Width = 380;
            _tekrar.UseSystemPasswordChar = true;
            _tekrar.Font = new Font("Segoe UI", 11f);
            _tekrar.Margin = new Padding(0, 0, 0, 8);
            duzen.Controls.Add(_tekrar);
        }

        _durum.AutoSize = true;
        _durum.MaximumSize = new Size(380, 0);
        _durum.ForeColor = Color.Firebrick;
        _durum.Margin = new Padding(0, 0, 0, 8);
        duzen.Controls.Add(_durum);

        var butonlar = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        var tamam = new Button { Text = "Tamam", Size = new Size(110, 30), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 10, 0) };
        // OK carries no DialogResult, so a click only calls Onayla; the dialog stays open until
        // Onayla's checks pass and it closes itself.
        tamam.Click += (_, _) => Onayla();
        var vazgec = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Size = new Size(110, 30), FlatStyle = FlatStyle.Flat, Margin = Padding.Empty };

        if (!_belirleme)
        {
            // Shown only in check mode; added before OK and Cancel, so it sits leftmost in the
            // left-to-right flow.
            var unuttum = new Button { Text = "Şifremi unuttum", Size = new Size(150, 30), FlatStyle = FlatStyle.Flat, Margin = new Padding(10, 0, 0, 0) };
            // Any exception thrown inside UnuttumAsync's try block is shown in _durum instead of
            // leaving this handler.
            unuttum.Click += async (_, _) => await UnuttumAsync();
            butonlar.Controls.Add(unuttum);
        }
        butonlar.Controls.AddRange(new Control[] { tamam, vazgec });
        duzen.Controls.Add(butonlar);

        Controls.Add(duzen);
        // Enter runs Onayla through the OK button; Esc closes with Cancel.
        AcceptButton = tamam;
        CancelButton = vazgec;
    }

    /// <summary>
    /// "Şifremi unuttum": lisans kaydındaki e-postaya kod gönderilir;
    /// doğru kodla parola sıfırlanır.
    /// </summary>
    private async Task UnuttumAsync()
    {
        // Disabling the whole form while awaiting blocks repeated clicks and typing; the finally
        // block enables it again on every exit path, including early returns.
        Enabled = false;
        _durum.ForeColor = Color.DimGray;
        _durum.Text = "Lisans sunucusuna soruluyor…";
        try
        {
            using var sifirlama = new ParolaSifirlama(_ayar);
            // On failure the second value is the message to show; on success it is placed into the
            // prompt as the address the code went to.
            var (basladi, not) = await sifirlama.KodIsteAsync();
            if (!basladi)
            {
                _durum.ForeColor = Color.Firebrick;
                _durum.Text = not;
                return;
            }

            var kod = Sorgu.Metin(Dil.Al("Parola sıfırlama"),
                Dil.Al("Kod {0} adresine gönderildi.\r\nGelen 6 haneli kodu girin:", not));
            // Sorgu.Metin returns null on cancel or a blank entry, so the status is cleared and
            // nothing else happens.
            if (kod is null) { _durum.Text = ""; return; }

            var (ok, sonuc) = await sifirlama.DogrulaAsync(kod);
            if (!ok)
            {
                _durum.ForeColor = Color.Firebrick;
                _durum.Text = sonuc;
                return;
            }

            // Boş parola bir sonraki açılışta belirlenmemiş sayılır.
            _ayar.YonetimParolasi = "";
            // Written to disk at once so the blank value survives the restart the message
            // announces.
            _ayar.Yaz(_ayarYolu);
            MessageBox.Show(this, "Parola sıfırlandı.\n\nUygulama kapanacak; yeniden açtığınızda yeni parolayı belirlemeniz istenecek.",
                "Parola sıfırlama", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Cancel rather than OK, because no password was verified in this session.
            DialogResult = DialogResult.Cancel;
            Close();
        }
        catch (Exception ex)
        {
            _durum.ForeColor = Color.Firebrick;
            _durum.Text = "Sıfırlanamadı: " + ex.Message;
        }
        finally
        {
            Enabled = true;
        }
    }

    private void Onayla()
    {
        var girilen = _parola.Text;

        if (_belirleme)
        {
            // Length counts characters: "abc12" has 5, fewer than 6, so it is refused and the
            // dialog stays open.
            if (girilen.Length < AsgariUzunluk)
            {
                _durum.Text = Dil.Al("Parola en az {0} karakter olmalı.", AsgariUzunluk);
                return;
            }
            // Case-sensitive, exact comparison; on a mismatch the repeat box is selected so
            // retyping replaces it.
            if (girilen != _tekrar.Text)
            {
                _durum.Text = "İki parola aynı değil.";
                _tekrar.SelectAll();
                _tekrar.Focus();
                return;
            }

            try
            {
                // Only the digest is stored, never the typed text; if writing fails, the error is
                // shown and the dialog stays open.
                _ayar.YonetimParolasi = Ozet.Uret(girilen);
                _ayar.Yaz(_ayarYolu);
            }
            catch (Exception ex)
            {
                _durum.Text = "Parola kaydedilemedi: " + ex.Message;
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        // Check mode relies on a stored digest already existing, as the null-forgiving operator
        // shows.
        if (Ozet.Dogrula(girilen, _ayar.YonetimParolasi!))
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        _deneme++;
        // The third miss makes _deneme 3, which warns and closes with Cancel.
        if (_deneme >= 3)
        {
            MessageBox.Show(this,
                "Parola üç kez yanlış girildi.\n\n" +
                "Parolayı unuttuysanız ayarlar.json içindeki \"yonetim_parolasi\" " +
                "satırını boşaltın; uygulama yeniden belirlemenizi ister.",
                "EvleBex Yönetim", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }

        // Remaining tries are 3 - _deneme: 2 after the first miss, 1 after the second.
        _durum.Text = Dil.Al("Parola yanlış. Kalan hakkınız: {0}", 3 - _deneme);
        _parola.SelectAll();
        _parola.Focus();
    }
}
