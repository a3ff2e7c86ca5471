/*
 * Lets the user choose which parts go into a backup or come back from one, and keeps the choice in
 * SecilenIslem and SecilenKapsam for the caller to read. The geriYukleme flag switches titles,
 * texts, height and the action button, while pakettekiler says which Kapsam flags are available.
 * Kur lays the controls out top to bottom using a running y coordinate and keeps one checkbox per
 * scope in _kutular. The action button ORs together the checked flags and closes with OK only when
 * at least one is set.
 */
using static EvleBex.Core.Depo.Aktarim;

namespace EvleBex.Yonetim;

/// <summary>Yedekleme / geri yükleme seçimi.</summary>
public sealed class YedekPenceresi : Form
{
    /// <summary>
    /// Vazgec is the default, so SecilenIslem stays Vazgec unless an action button click succeeds.
    /// </summary>
    public enum Islem { Vazgec, Yedekle, GeriYukle }

    /// <summary>
    /// One checkbox per scope flag, filled by Kur and read by the action button's handler.
    /// </summary>
    private readonly Dictionary<Kapsam, CheckBox> _kutular = new();
    private readonly Label _aciklama = new();

    public Islem SecilenIslem { get; private set; }
    /// <summary>
    /// Hepsi only until an action click rebuilds the value from the checkboxes.
    /// </summary>
    public Kapsam SecilenKapsam { get; private set; } = Kapsam.Hepsi;

    /// <param name="geriYukleme">
    /// True: yedekten geri yükleme seçimi. Pakette olmayan kapsamın
    /// kutusu işaretsiz ve kilitli gelir.
    /// </param>
    public YedekPenceresi(bool geriYukleme = false, Kapsam pakettekiler = Kapsam.Hepsi)
    {
        Text = geriYukleme ? "Geri yükle" : "Yedekle";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(470, geriYukleme ? 330 : 380);
        BackColor = Color.White;

        // Kur must run before Cevir so the translation walk sees every label and button.
        Kur(geriYukleme, pakettekiler);
        DilArayuz.Cevir(this);
    }

    private void Kur(bool geriYukleme, Kapsam pakettekiler)
    {
        // Running top edge: the title takes 34 px and each scope row 26 + 22 = 48, so after four
        // rows y goes from 52 to 244.
        int y = 18;
        var baslik = new Label
        {
            Text = geriYukleme ? "Yedekten neler geri yüklensin?" : "Yedeğe neler girsin?",
            Font = new Font(Font.FontFamily, 11f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(20, y),
        };
        Controls.Add(baslik);
        y += 34;

        // Boxes exist only for these four flags, so the chosen scope is always built from them and
        // never directly from Hepsi or Yok.
        foreach (Kapsam k in new[] { Kapsam.Kullanicilar, Kapsam.Ayarlar, Kapsam.Etkinlik, Kapsam.Koruma })
        {
            // A scope missing from pakettekiler comes unchecked and disabled in both modes; only
            // restore mode adds the "(bu yedekte yok)" suffix.
            var mevcut = pakettekiler.HasFlag(k);
            var kutu = new CheckBox
            {
                Text = KapsamAdi(k) + (geriYukleme && !mevcut ? "  (bu yedekte yok)" : ""),
                Checked = mevcut,
                Enabled = mevcut,
                AutoSize = true,
                Location = new Point(24, y),
            };
            _kutular[k] = kutu;
            Controls.Add(kutu);
            y += 26;

            Controls.Add(new Label
            {
                Text = Not(k),
                ForeColor = Color.DimGray,
                Font = new Font(Font.FontFamily, 8f),
                AutoSize = false,
                Size = new Size(410, 16),
                Location = new Point(42, y),
            });
            y += 22;
        }

        // The explanation sits 6 px below the last note, and the buttons go 42 px below that.
        y += 6;
        _aciklama.Text = geriYukleme
            ? "Aynı adlı kayıtlar yedektekiyle değiştirilir."
            : "Yedek, belirleyeceğiniz parolayla şifrelenir. Parola kaybolursa dosya açılamaz.";
        _aciklama.ForeColor = Color.DimGray;
        _aciklama.AutoSize = false;
        _aciklama.Size = new Size(430, 34);
        _aciklama.Location = new Point(22, y);
        Controls.Add(_aciklama);
        y += 42;

        if (geriYukleme)
        {
            // The action button is also made the AcceptButton, so Enter runs the same checks as a
            // click.
            Dugme("Geri yükle", Islem.GeriYukle, new Point(232, y), varsayilan: true);
        }
        else
        {
            Dugme("Yedekle", Islem.Yedekle, new Point(232, y), varsayilan: true);
        }

        // Vazgeç closes with Cancel and leaves SecilenIslem at Vazgec.
        var iptal = new Button
        {
            Text = "Vazgeç", DialogResult = DialogResult.Cancel,
            Location = new Point(360, y), Size = new Size(92, 30), FlatStyle = FlatStyle.Flat,
        };
        Controls.Add(iptal);
        CancelButton = iptal;
    }

    private void Dugme(string metin, Islem islem, Point yer, bool varsayilan)
    {
        var b = new Button
        {
            Text = metin, Location = yer, Size = new Size(120, 30),
            FlatStyle = FlatStyle.Flat, Font = new Font(Font, FontStyle.Bold),
        };
        b.Click += (_, _) =>
        {
            // Rebuilt from zero on each click so that no flags stay behind from an earlier refused
            // click; with Kullanicilar and Koruma checked the result is Kullanicilar | Koruma.
            SecilenKapsam = Kapsam.Yok;
            foreach (var (k, kutu) in _kutular)
            {
                if (kutu.Checked) SecilenKapsam |= k;
            }
            // With nothing checked, a warning is shown and the dialog stays open, with
            // SecilenKapsam left at Yok.
            if (SecilenKapsam == Kapsam.Yok)
            {
                MessageBox.Show(this, "En az bir şey seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SecilenIslem = islem;
            // Setting DialogResult on a modal form closes it, so the caller reads both properties
            // after the dialog returns.
            DialogResult = DialogResult.OK;
        };
        Controls.Add(b);
        if (varsayilan) AcceptButton = b;
    }

    /// <summary>
    /// Scopes not in this list, such as Hepsi or Yok, get an empty note.
    /// </summary>
    private static string Not(Kapsam k) => k switch
    {
        Kapsam.Kullanicilar => "Doğrulama anahtarları, telefonlar, yedek kodlar — yerine konamaz.",
        Kapsam.Ayarlar => "Süreler, koruma eşiği, muaf hesaplar. Lisans ve veri klasörü taşınmaz.",
        Kapsam.Etkinlik => "Geçmiş oturumlar ve çalışma / boşta süreleri; raporlar için.",
        Kapsam.Koruma => "Engellenen adresler ve başarısız giriş denemeleri.",
        _ => "",
    };
}
