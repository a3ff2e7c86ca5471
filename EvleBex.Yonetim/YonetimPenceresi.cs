/*
 * A Windows Forms administration window that works on a settings file given by path. It shows a
 * status card (service, license or trial, install ID, user counts, version) and tabs for users,
 * protection, settings and activity, and it handles user, password, license key, update and backup
 * actions. Yenile is the central refresh: it rereads the settings, rebuilds the labels and the
 * user list from the user store, and caches the license user limit that KullaniciEkle checks. Most
 * actions make one change through the store or the settings and then call Yenile. Errors go to
 * Hata as a message box, and short notices go to the bottom bar through Durum.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Dogrulama;
using EvleBex.Core.Guncelleme;
using EvleBex.Core.Lisans;

namespace EvleBex.Yonetim;

/// <summary>Servisi durdurmadan ayar, kullanıcı ve anahtar yönetimi yapılabilsin diye ayrı program.</summary>
public sealed class YonetimPenceresi : Form
{
    /// <summary>
    /// Every reread and write of the settings uses this path, and the settings and protection tabs
    /// get the same path at construction.
    /// </summary>
    readonly string _ayarYolu;
    /// <summary>
    /// Current settings snapshot, replaced by Yenile, ParolaDegistir and AnahtarGir. The Etkinlik
    /// and Koruma tabs keep the instance they received at construction, so later reassignments here
    /// do not reach them.
    /// </summary>
    Ayarlar _ayar;
    /// <summary>
    /// User limit from the license answer, cached by the last successful Yenile. 0 means no limit,
    /// and the value stays 0 until a refresh reads the store without error.
    /// </summary>
    int _azamiKullanici;

    /// <summary>
    /// Hidden until DenemeUyarisi decides the trial is close to ending or has ended.
    /// </summary>
    readonly Panel _denemeSerit = new() { Dock = DockStyle.Top, Height = 34, Visible = false, Padding = new Padding(12, 0, 12, 0) };
    readonly Label _denemeSeritMetin = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoSize = false };
    readonly Label _servis = new();
    readonly Label _lisans = new();
    readonly Label _kullaniciSayisi = new();
    readonly Label _guncelleme = new();
    readonly Label _kurulumKimlik = new();
    readonly ListView _liste = new();
    readonly Label _durumCubugu = new();
    /// <summary>
    /// Kept as a field so GuncellemeDenetleAsync can disable it and swap its caption while a check
    /// runs.
    /// </summary>
    readonly Button _denetle = new();

    public YonetimPenceresi(string ayarYolu)
    {
        _ayarYolu = ayarYolu;
        _ayar = Ayarlar.Oku(ayarYolu);
        // The language is set before any control is built, so the translation pass and the Dil.Al
        // texts written by Yenile use the same language.
        Dil.Ayarla(_ayar.DilKodu);
        PencereyiKur();
        // Translates the fixed captions after every control exists. Labels that Yenile fills later
        // are translated at the moment they are written.
        DilArayuz.Cevir(this);
        Yenile();
    }

    void PencereyiKur()
    {
        Text = "EvleBex Yönetim";
        var simge = Marka.PencereSimgesi();
        if (simge != null) Icon = simge;
        ClientSize = new Size(820, 640);
        MinimumSize = new Size(760, 560);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.FromArgb(246, 247, 249);

        // DockStyle.Fill hepsinin arasından kalan alanı alır.
        Controls.Add(Sekmeler());
        // WinForms docks the last added control first, so the trial strip added below takes the
        // very top edge. The status card sits under it, the status bar takes the bottom, and the
        // tabs get what is left.
        Controls.Add(DurumCubugu());
        Controls.Add(DurumKarti());
        Controls.Add(DenemeSeridi());
    }

    Control DenemeSeridi()
    {
        // Docked right so the strip text label, added first, fills the rest of the strip.
        var ac = new Button { Text = "Satın al", Dock = DockStyle.Right, Width = 110, FlatStyle = FlatStyle.System, Margin = Padding.Empty };
        ac.Click += (_, _) => SatinAl();
        _denemeSeritMetin.Font = new Font(Font, FontStyle.Bold);
        _denemeSerit.Controls.Add(_denemeSeritMetin);
        _denemeSerit.Controls.Add(ac);
        return _denemeSerit;
    }

    Control DurumKarti()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.White,
            Padding = new Padding(16, 12, 16, 14),
            ColumnCount = 2,
            RowCount = 2,
        };
        // The first column takes all spare width for the info labels, and the second shrinks to
        // the width of the button stack.
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // Kimlik satırı: logo (varsa) ve ürün adı. Marka dosyası kurulamamışsa yalnız yazı kalır.
        var ust = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
        var logo = Marka.Logo;
        if (logo is not null) ust.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(28, 28), Margin = new Padding(0, 0, 10, 0) });
        var baslik = new Label
        {
            Text = "EvleBex — Terminal Server ikinci adım doğrulama",
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0, 3, 0, 0),
        };
        ust.Controls.Add(baslik);
        panel.Controls.Add(ust, 0, 0);
        // The logo and title row spans both columns above the labels and buttons.
        panel.SetColumnSpan(ust, 2);

        var bilgiler = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        // The labels stack top to bottom in this order, while their text and colors come from
        // Yenile.
        foreach (var etiket in new[] { _servis, _lisans, _kurulumKimlik, _kullaniciSayisi, _guncelleme })
        {
            etiket.AutoSize = true;
            etiket.Margin = new Padding(0, 0, 24, 5);
            bilgiler.Controls.Add(etiket);
        }
        panel.Controls.Add(bilgiler, 0, 1);

        var dugmeler = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        _denetle.Text = "Güncellemeleri denetle";
        _denetle.Size = new Size(190, 32);
        _denetle.FlatStyle = FlatStyle.System;
        _denetle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        _denetle.Margin = new Padding(0, 0, 0, 6);
        // Exceptions from the check are caught inside GuncellemeDenetleAsync, so the async handler
        // does not let them escape.
        _denetle.Click += async (_, _) => await GuncellemeDenetleAsync();
        var anahtar = new Button { Text = "Lisans anahtarı gir", Size = new Size(190, 28), FlatStyle = FlatStyle.System, Margin = Padding.Empty };
        anahtar.Click += (_, _) => AnahtarGir();
        var kimlik = new Button { Text = "Kurulum kimliğini kopyala", Size = new Size(190, 28), FlatStyle = FlatStyle.System, Margin = new Padding(0, 6, 0, 0) };
        kimlik.Click += (_, _) => KurulumKimligiKopyala();
        var yedek = new Button { Text = "Yedekle / geri yükle", Size = new Size(190, 28), FlatStyle = FlatStyle.System, Margin = new Padding(0, 6, 0, 0) };
        yedek.Click += (_, _) => YedekMenusu();
        dugmeler.Controls.Add(_denetle);
        dugmeler.Controls.Add(anahtar);
        dugmeler.Controls.Add(kimlik);
        dugmeler.Controls.Add(yedek);
        panel.Controls.Add(dugmeler, 1, 1);

        return panel;
    }

    Control Sekmeler()
    {
        var sekmeler = new TabControl { Dock = DockStyle.Fill, Padding = new Point(12, 6) };
        var kullanicilar = new TabPage("Kullanıcılar") { BackColor = Color.White };
        kullanicilar.Controls.Add(ListeKarti());
        var ayarlar = new TabPage("Ayarlar") { BackColor = Color.White };
        // The settings tab gets Durum so it can write its own notices to the shared status bar.
        ayarlar.Controls.Add(new AyarSekmesi(_ayarYolu, Durum));
        var etkinlik = new TabPage("Etkinlik") { BackColor = Color.White };
        etkinlik.Controls.Add(new EtkinlikSekmesi(_ayar));
        var koruma = new TabPage("Koruma") { BackColor = Color.White };
        koruma.Controls.Add(new KorumaSekmesi(_ayarYolu, _ayar));
        // Tabs are shown in this order, which differs from the creation order above.
        sekmeler.TabPages.AddRange(new[] { kullanicilar, koruma, ayarlar, etkinlik });
        return sekmeler;
    }

    Control ListeKarti()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 12) };

        _liste.View = View.Details;
        _liste.FullRowSelect = true;
        _liste.GridLines = false;
        // With a single selection, SeciliKullanici can take the first selected item and read the
        // user name from its first column.
        _liste.MultiSelect = false;
        _liste.Dock = DockStyle.Fill;
        // The column order must match the cell array built in Yenile: name, method, state,
        // deferral, backup codes left, last login.
        _liste.Columns.Add("Kullanıcı", 210);
        _liste.Columns.Add("Yöntem", 110);
        _liste.Columns.Add("Durum", 100);
        _liste.Columns.Add("Erteleme", 90);
        _liste.Columns.Add("Yedek kod", 90);
        _liste.Columns.Add("Son giriş", 160);

        var butonlar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 8, 0, 0),
        };
        var ekle = Dugme("Kullanıcı ekle", 0, 0, 110);
        ekle.Click += (_, _) => KullaniciEkle();
        var yenile = Dugme("Yedek kod yenile", 0, 0, 120);
        yenile.Click += (_, _) => YedekKodYenile();
        var sil = Dugme("Sil", 0, 0, 70);
        sil.Click += (_, _) => KullaniciSil();
        var tazele = Dugme("Yenile", 0, 0, 80);
        tazele.Click += (_, _) => Yenile();
        var erteleme = Dugme("Erteleme ver", 0, 0, 110);
        erteleme.Click += (_, _) => ErtelemeHakki();
        var parola = Dugme("Parola değiştir", 0, 0, 120);
        parola.Click += (_, _) => ParolaDegistir();
        butonlar.Controls.AddRange(new Control[] { ekle, yenile, sil, erteleme, tazele, parola });

        // The list is added before the button row, so the row is docked at the bottom first and
        // the list fills the remaining area.
        panel.Controls.Add(_liste);
        panel.Controls.Add(butonlar);
        return panel;
    }

    Control DurumCubugu()
    {
        _durumCubugu.Dock = DockStyle.Bottom;
        _durumCubugu.Height = 26;
        _durumCubugu.TextAlign = ContentAlignment.MiddleLeft;
        _durumCubugu.Padding = new Padding(16, 0, 0, 0);
        _durumCubugu.ForeColor = Color.DimGray;
        return _durumCubugu;
    }

    /// <summary>
    /// MinimumSize keeps each button at least genislik wide and 26 high, while AutoSize lets it
    /// grow when a translated caption is longer.
    /// </summary>
    static Button Dugme(string metin, int x, int y, int genislik)
    {
        var b = new Button { Text = metin, FlatStyle = FlatStyle.System, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        b.MinimumSize = new Size(genislik, 26);
        b.Padding = new Padding(4, 0, 4, 0);
        b.Margin = new Padding(0, 0, 6, 0);
        b.SetBounds(x, y, genislik, 26);
        return b;
    }

    /// <summary>
    /// Rebuilds the whole display from disk and the store. If the store cannot be opened, the list
    /// stays empty and the old user limit is kept.
    /// </summary>
    void Yenile()
    {
        // Rereads the file so changes saved by the tabs or dialogs since the last refresh are
        // shown.
        _ayar = Ayarlar.Oku(_ayarYolu);
        _servis.Text = Dil.Al("Servis     : {0}", ServisDurumu());
        // The install number is recomputed from the device fingerprint on every refresh and is the
        // same value that KurulumKimligiKopyala copies.
        _kurulumKimlik.Text = Dil.Al("Kurulum no : {0}", KisaKimlik.Uret(CihazParmakIzi.Uret()));
        _kurulumKimlik.Font = new Font("Consolas", 9.5f, FontStyle.Bold);
        _kurulumKimlik.ForeColor = Color.FromArgb(29, 78, 216);
        // Placeholder until the store has been read. It is replaced by the real counts or by the
        // failure text.
        _kullaniciSayisi.Text = Dil.Al("Kullanıcı  : (okunuyor)");
        // Shows the running version and either that automatic updates are off
        // (GuncellemeKipi.Kapali) or the check interval in hours from GuncellemeSaat.
        _guncelleme.Text = Dil.Al("Sürüm      : {0}   ({1})", Ayarlar.Surum, _ayar.GuncellemeKipi == GuncellemeKipi.Kapali ? Dil.Al("otomatik güncelleme kapalı") : Dil.Al("{0} saatte bir kendi denetler", _ayar.GuncellemeSaat));
        if (_ayar.Kurulu)
        {
            // For an installed license, the customer name from the license answer is shown next to
            // the key when it is present. Otherwise only the key is shown.
            var firma = LisansliFirma();
            _lisans.Text = string.IsNullOrWhiteSpace(firma) ? Dil.Al("Lisans     : {0}", _ayar.LisansAnahtar) : Dil.Al("Lisans     : {0}   ({1})", firma, _ayar.LisansAnahtar);
            _lisans.ForeColor = Color.Black;
            _denemeSerit.Visible = false;
        }
        else
        {
            // Without a license, the trial state is evaluated at the current time and drives both
            // the license line and the warning strip.
            var deneme = Deneme.Kur(_ayar).Durum(DateTimeOffset.Now);
            _lisans.Text = Dil.Al("Lisans     : {0}", deneme.Mesaj);
            _lisans.ForeColor = deneme.Gecerli ? Color.FromArgb(21, 128, 61) : Color.Firebrick;
            DenemeUyarisi(deneme);
        }

        // Cleared before the store is opened, so a failure leaves an empty list rather than stale
        // rows.
        _liste.Items.Clear();
        try
        {
            using var depo = KullaniciDeposu.Ac(_ayar);
            foreach (var kullanici in depo.Hepsi())
            {
                // Disabled takes priority over installed, and any other user shows as half done.
                var durum = kullanici.DevreDisi ? "kapalı" : kullanici.Kurulu ? "hazır" : "yarım";
                // The remaining deferrals are the allowed count minus those used, with a floor of
                // 0. With an allowance of 3, a user who skipped once has "2 hak", and one who
                // skipped 5 times gets max(0, -2) = 0, shown as "zorunlu".
                var hak = Math.Max(0, _ayar.KurulumAtlamaHakki - kullanici.AtlamaSayisi);
                // Finished or disabled users have no deferral to show, so they get a dash.
                string erteleme = kullanici.Kurulu || kullanici.DevreDisi ? "-" : hak == 0 ? "zorunlu" : hak + " hak";
                var item = new ListViewItem(new[]
                {
                    kullanici.Ad,
                    Kullanici.YontemAdi(kullanici.Yontem),
                    durum,
                    erteleme,
                    depo.YedekKodKalan(kullanici.Ad).ToString(),
                    kullanici.SonGiris?.ToString("dd.MM.yyyy HH:mm") ?? "-",
                });
                // Only users still waiting for setup are colored: Firebrick when no deferrals are
                // left, DarkOrange otherwise.
                if (kullanici.KurulumBekliyor)
                    item.ForeColor = hak == 0 ? Color.Firebrick : Color.DarkOrange;
                _liste.Items.Add(item);
            }

            // The counts are taken at the current time. Besides the totals, they carry the
            // successful and failed logins of the last 24 hours.
            var sayim = depo.Say(DateTimeOffset.Now);
            _azamiKullanici = AzamiKullanici();
            string sinir = _azamiKullanici > 0 ? $" / {_azamiKullanici} (lisans sınırı)" : Dil.Al(" (sınırsız)");
            _kullaniciSayisi.Text = Dil.Al("Kullanıcı  : {0}{1}, {2} kurulu   (son 24 saat: {3} başarılı / {4} başarısız)", sayim.KullaniciSayisi, sinir, sayim.Kurulu2fa, sayim.Basarili24s, sayim.Basarisiz24s);
            // The count turns Firebrick once it reaches the limit. With a limit of 10, both 10 and
            // 11 users are red, while with limit 0 it stays black.
            _kullaniciSayisi.ForeColor = _azamiKullanici > 0 && sayim.KullaniciSayisi >= _azamiKullanici ? Color.Firebrick : Color.Black;
            // With zero users, the status bar explains why nothing is asked at login. Callers that
            // show their own notice must call Durum after Yenile, or this text replaces theirs.
            Durum(sayim.KullaniciSayisi == 0 ? Dil.Al("Henüz kullanıcı yok — kayıt açılmadan kapı ekranı hiç görünmez.") : "Hazır.");
        }
        catch (Exception ex)
        {
            // The label gets only a short failure text, and the exception message goes to the
            // status bar.
            _kullaniciSayisi.Text = Dil.Al("Kullanıcı  : depo açılamadı");
            Durum("Depo açılamadı: " + ex.Message);
        }
    }

    void DenemeUyarisi(DenemeDurumu deneme)
    {
        // The strip stays hidden while the trial is valid with more than 7 days left. With
        // KalanGun 8 it is hidden, and with 7 it is shown.
        if (deneme.Gecerli && deneme.KalanGun > 7)
        {
            _denemeSerit.Visible = false;
            return;
        }
        _denemeSerit.Visible = true;
        // An expired trial gets its own colors and a message that protection has stopped, and it
        // returns before the countdown text is set.
        if (!deneme.Gecerli)
        {
            _denemeSerit.BackColor = Color.FromArgb(254, 226, 226);
            _denemeSerit.ForeColor = Color.FromArgb(153, 27, 27);
            _denemeSeritMetin.Text = Dil.Al("Deneme süresi doldu — koruma DURDU, sunucunuz korumasız.");
            return;
        }
        _denemeSerit.BackColor = Color.FromArgb(254, 249, 195);
        _denemeSerit.ForeColor = Color.FromArgb(133, 77, 14);
        _denemeSeritMetin.Text = Dil.Al("Deneme süresi {0} gün sonra doluyor. Süre dolunca ikinci adım doğrulama ve saldırı koruması durur.", deneme.KalanGun);
    }

    string LisansliFirma()
    {
        // Reads the cached license answer. Any exception or a missing answer yields an empty
        // string, so Yenile falls back to showing only the key.
        try { using var istemci = LisansIstemci.Kur(_ayar); return istemci.Onbellekten().Cevap?.Musteri ?? ""; }
        catch (Exception) { return ""; }
    }

    int AzamiKullanici()
    {
        // Same pattern for the user limit. Any failure yields 0, which Yenile and KullaniciEkle
        // treat as no limit.
        try { using var istemci = LisansIstemci.Kur(_ayar); return istemci.Onbellekten().Cevap?.AzamiKullanici ?? 0; }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// The optional name is passed to the add dialog as a preset. The limit check recounts the
    /// store at click time against the limit cached by the last Yenile. With a limit of 5 and 5
    /// records, the warning is shown and the dialog never opens.
    /// </summary>
    internal void KullaniciEkle(string? ad = null)
    {
        if (_azamiKullanici > 0)
        {
            using var depo = KullaniciDeposu.Ac(_ayar);
            var bekleyen = depo.Say(DateTimeOffset.Now).KullaniciSayisi;
            if (bekleyen >= _azamiKullanici)
            {
                MessageBox.Show(this,
                    $"Lisansınız {_azamiKullanici} kullanıcıya kadar; şu an {bekleyen} kayıt var." + "\n\n" +
                    "Yeni kullanıcı eklemek için lisansı yükseltmeniz gerekiyor." + "\n" +
                    "Delta Teknoloji ile görüşün.",
                    "Kullanıcı sınırı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        using var pencere = new KullaniciEklePenceresi(_ayar, ad);
        pencere.ShowDialog(this);
        // Refreshes whatever the dialog result was, so an added user appears at once.
        Yenile();
    }

    /// <summary>
    /// Returns the name from the selected row's first column, or null after telling the user to
    /// select one. Every caller stops on null.
    /// </summary>
    string? SeciliKullanici()
    {
        if (_liste.SelectedItems.Count == 0)
        {
            MessageBox.Show(this, "Önce listeden bir kullanıcı seçin.", "EvleBex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        return _liste.SelectedItems[0].Text;
    }

    void YedekKodYenile()
    {
        var ad = SeciliKullanici();
        if (ad == null) return;
        try
        {
            using var depo = KullaniciDeposu.Ac(_ayar);
            // New codes are generated in the default count, and they are shown only in this
            // message box.
            var kodlar = depo.YedekKodYenile(ad, YedekKodlar.VarsayilanAdet);
            MessageBox.Show(this, ad + " için yeni yedek kodlar:\n\n" + string.Join("\n", kodlar) + "\n\nBu kodlar bir daha gösterilmez. Kullanıcıya verin.", "Yedek kodlar", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Yenile();
        }
        catch (Exception ex) { Hata(ex); }
    }

    void ErtelemeHakki()
    {
        var ad = SeciliKullanici();
        if (ad == null) return;
        try
        {
            using var depo = KullaniciDeposu.Ac(_ayar);
            var kullanici = depo.Bul(ad);
            // A missing record and a finished record both get the same "already complete" notice,
            // and nothing is reset.
            if (kullanici == null || !kullanici.KurulumBekliyor)
            {
                MessageBox.Show(this, ad + " kaydı zaten tamam; erteleme hakkı yalnızca kurulumu bitmemiş kullanıcılar için geçerli.", "Erteleme hakkı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Resetting the used count brings the remaining deferrals back to the full
            // KurulumAtlamaHakki value, as the message below states.
            depo.AtlamaSifirla(ad);
            MessageBox.Show(this, $"{ad} için erteleme hakkı yenilendi: {_ayar.KurulumAtlamaHakki} kez.\n\n" + "Kullanıcı bir sonraki girişinde kurulum ekranını yine görecek, ama tamamlamadan da geçebilecek.", "Erteleme hakkı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Yenile();
        }
        catch (Exception ex) { Hata(ex); }
    }

    void KullaniciSil()
    {
        var ad = SeciliKullanici();
        if (ad == null) return;
        var cvp = MessageBox.Show(this, $"{ad} kaydı silinecek. Bu kullanıcıya artık ikinci adım sorulmayacak." + "\n\nDevam edilsin mi?", "Kullanıcıyı sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        // Any answer other than Yes, including closing the box, leaves the record untouched.
        if (cvp != DialogResult.Yes) return;
        try
        {
            using var depo = KullaniciDeposu.Ac(_ayar);
            depo.Sil(ad);
            // Yenile runs before Durum, so the deletion notice is not overwritten by the refresh's
            // own status text.
            Yenile();
            Durum(ad + " silindi.");
        }
        catch (Exception ex) { Hata(ex); }
    }

    void ParolaDegistir()
    {
        // The current password must be confirmed first. The verification dialog is disposed before
        // the new-password dialog opens, and a cancel stops both steps. The file is read again
        // first, so the dialogs write back the settings saved on the tabs since the last refresh.
        _ayar = Ayarlar.Oku(_ayarYolu);
        using (var dogrulama = new ParolaPenceresi(_ayar, _ayarYolu, belirleme: false))
        {
            if (dogrulama.ShowDialog(this) != DialogResult.OK) return;
        }
        using var pencere = new ParolaPenceresi(_ayar, _ayarYolu, belirleme: true);
        // The status bar is updated only when the second dialog confirms. Cancelling it leaves the
        // old password in place.
        if (pencere.ShowDialog(this) == DialogResult.OK)
            Durum("Yönetim parolası değiştirildi.");
    }

    internal void AnahtarGir(string? anahtar = null)
    {
        // A caller-supplied key skips the prompt, and a null from the prompt means it was
        // cancelled.
        anahtar ??= Soru("Lisans anahtarı", "CRM'den aldığınız anahtarı girin:", _ayar.LisansAnahtar);
        if (anahtar == null) return;
        try
        {
            // The key is trimmed and upper-cased before saving, so pasted spaces or lowercase
            // letters do not change the stored value. The file is read again first, so settings
            // saved on the tabs since the last refresh are kept.
            _ayar = Ayarlar.Oku(_ayarYolu);
            _ayar.LisansAnahtar = anahtar.Trim().ToUpperInvariant();
            _ayar.Yaz(_ayarYolu);
            Yenile();
            // Written after Yenile for the same reason as in KullaniciSil: the refresh sets its
            // own status text.
            Durum("Anahtar kaydedildi. Servis en geç bir saat içinde doğrulayacak; hemen olsun derseniz servisi yeniden başlatın.");
        }
        catch (Exception ex) { Hata(ex); }
    }

    /// <summary>
    /// Fetches the announcement and compares versions. After the user confirms, it downloads and
    /// installs with a progress window and then exits the application so the installer can replace
    /// files.
    /// </summary>
    async Task GuncellemeDenetleAsync()
    {
        // The caption is saved here and restored in finally on every path, including the early
        // returns and errors.
        var eskiMetin = _denetle.Text;
        _denetle.Enabled = false;
        _denetle.Text = "Denetleniyor...";
        Durum("Güncelleme denetleniyor...");
        try
        {
            // Messages logged by the update client are collected here and shown when the
            // announcement cannot be fetched or the install fails.
            var gunluk = new List<string>();
            using var istemci = new GuncellemeIstemci(_ayar, gunluk.Add);
            var duyuru = await istemci.DuyuruAlAsync();
            // A null announcement means no update information was received. The message shows the
            // configured address, the running version and the collected log, or a fallback line if
            // nothing was logged.
            if (duyuru == null)
            {
                Durum("Güncelleme bilgisi alınamadı.");
                MessageBox.Show(this, "Güncelleme bilgisi alınamadı.\n\n" +
                    "Adres: " + _ayar.GuncellemeAdresi + "\n" +
                    "Çalışan sürüm: " + Ayarlar.Surum + "\n\n" +
                    (gunluk.Count > 0 ? string.Join("\n", gunluk) : "Sunucuya ulaşılamadı."), "Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // DahaYeni decides against the running version. If the announced version is not newer,
            // only an up-to-date notice is shown.
            if (!duyuru.DahaYeni(Ayarlar.Surum))
            {
                Durum("En güncel sürümü kullanıyorsunuz (" + Ayarlar.Surum + ").");
                MessageBox.Show(this,
                    $"En güncel sürümü kullanıyorsunuz." + "\n\n" +
                    $"Çalışan sürüm : {Ayarlar.Surum}" + "\n" +
                    $"Sunucudaki    : {duyuru.Surum}",
                    "Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var cvp = MessageBox.Show(this,
                $"Yeni sürüm var: {duyuru.Surum}  (şu an {Ayarlar.Surum})" + "\n\n" + duyuru.Notlar + "\n" +
                "\nŞimdi indirilip kurulsun mu? Kurulum sırasında servis kısa süre durur; kullanıcı kayıtları ve ayarlar korunur.",
                "Güncelleme", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (cvp != DialogResult.Yes) { Durum("Yeni sürüm " + duyuru.Surum + " var; kurulmadı."); return; }

            Durum("İndiriliyor ve kuruluyor...");
            using var sayac = new GuncellemePenceresi(duyuru.Surum);
            sayac.Show(this);
            // Progress<T> is created on the UI thread, so the reports reach the progress window on
            // that thread while the download runs.
            var ilerleme = new Progress<GuncellemeIlerleme>(sayac.Bildir);
            // CancellationToken.None means the download and install cannot be cancelled from this
            // window once started.
            var kuruldu = await istemci.DenetleAsync(CancellationToken.None, ilerleme);
            sayac.Close();
            if (kuruldu)
            {
                MessageBox.Show(this,
                    "Sürüm " + duyuru.Surum + " kuruluyor." + "\n\n" +
                    "Bu pencere şimdi kapanacak — açık kalırsa kurulum dosyaları" + "\n" +
                    "değiştiremez. Kurulum birkaç dakika içinde tamamlanır;" + "\n" +
                    "sonra Başlat > EvleBex > EvleBex Yönetim ile yeniden açabilirsiniz.",
                    "Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The application exits after the message, because an open window would keep the
                // installer from replacing its files.
                Application.Exit();
            }
            else
            {
                Durum("Güncelleme uygulanamadı.");
                MessageBox.Show(this, "Güncelleme uygulanamadı.\n\n" + string.Join("\n", gunluk), "Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex) { Hata(ex); }
        finally { _denetle.Enabled = true; _denetle.Text = eskiMetin; }
    }

    void KurulumKimligiKopyala()
    {
        try
        {
            // Uses the same fingerprint-derived ID shown in the status card. An empty result gives
            // a status notice instead of an empty clipboard.
            var kimlik = KisaKimlik.Uret(CihazParmakIzi.Uret());
            if (string.IsNullOrEmpty(kimlik)) { Durum(Dil.Al("Kurulum kimliği okunamadı.")); return; }
            Clipboard.SetText(kimlik);
            Durum(Dil.Al("Kurulum kimliği panoya kopyalandı: {0}", kimlik));
        }
        catch (Exception ex) { Hata(ex); }
    }

    void YedekMenusu()
    {
        var cvp = MessageBox.Show(
            Dil.Al("Yedek ALMAK için Evet,\nelinizdeki bir yedeği bu makineye GERİ YÜKLEMEK için Hayır deyin."),
            Dil.Al("Yedekle / geri yükle"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Yes writes a backup, No restores one, and Cancel or closing the box does nothing.
        if (cvp == DialogResult.Yes) { YedegeYaz(); return; }
        if (cvp == DialogResult.No) YedektenYukle();
    }

    /// <summary>
    /// Asks for the scope, then the target file, then a password of at least 8 characters. Any
    /// cancel returns silently, and a 7-character password is rejected with a warning.
    /// </summary>
    void YedegeYaz()
    {
        try
        {
            using var secim = new YedekPenceresi(false, Aktarim.Kapsam.Hepsi);
            if (secim.ShowDialog(this) != DialogResult.OK) return;
            using var kaydet = new SaveFileDialog
            {
                Title = Dil.Al("Yedeği kaydet"),
                Filter = Dil.Al("EvleBex yedeği") + " (*.evlebex)|*.evlebex",
                FileName = $"evlebex-yedek-{DateTime.Now:yyyyMMdd-HHmm}.evlebex",
            };
            if (kaydet.ShowDialog(this) != DialogResult.OK) return;
            var parola = ParolaSor(Dil.Al("Yedek parolası (en az 8 karakter):"));
            if (parola == null) return;
            if (parola.Length < 8)
            {
                MessageBox.Show(this, Dil.Al("Parola en az 8 karakter olmalı."), Dil.Al("Yedek"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using var depo = KullaniciDeposu.Ac(_ayar);
            // This count is the total number of users in the store and is used only in the
            // confirmation message.
            var sayi = depo.Hepsi().Count;
            // The settings are read from the file, so the backup holds what is saved now.
            File.WriteAllBytes(kaydet.FileName, Aktarim.DisaAktar(Ayarlar.Oku(_ayarYolu), depo, parola, secim.SecilenKapsam));
            MessageBox.Show(this, Dil.Al("Yedek yazıldı: {0}\n\nİçinde {1} kullanıcı ve ayarlar var.\n\nParolayı kaybederseniz dosya açılamaz; başka kurtarma yolu yok.", kaydet.FileName, sayi), Dil.Al("Yedek"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            Durum(Dil.Al("Yedek yazıldı."));
        }
        catch (Exception ex) { Hata(ex); }
    }

    /// <summary>
    /// Reads the file, checks it with the password, and shows its time, version and user count
    /// before asking what to restore. The scope dialog is given the scope stored in the backup.
    /// </summary>
    void YedektenYukle()
    {
        try
        {
            using var ac = new OpenFileDialog
            {
                Title = Dil.Al("Yedeği seç"),
                Filter = Dil.Al("EvleBex yedeği") + " (*.evlebex)|*.evlebex|" + Dil.Al("Tüm dosyalar") + " (*.*)|*.*",
            };
            if (ac.ShowDialog(this) != DialogResult.OK) return;
            var parola = ParolaSor(Dil.Al("Yedek parolası:"));
            if (parola == null) return;
            var veri = File.ReadAllBytes(ac.FileName);
            // Incele runs before anything is written, so a wrong password or a damaged file fails
            // here through Hata and leaves the store and settings unchanged.
            var bilgi = Aktarim.Incele(veri, parola);
            Durum(Dil.Al("Yedek: {0:dd.MM.yyyy HH:mm}, sürüm {1}, {2} kullanıcı.", bilgi.Zaman, bilgi.Surum, bilgi.Kullanici));
            using var secim = new YedekPenceresi(true, bilgi.Kapsam);
            if (secim.ShowDialog(this) != DialogResult.OK) return;
            using var depo = KullaniciDeposu.Ac(_ayar);
            // The import gets freshly read settings and the settings path so it can write the
            // restored settings back to the file.
            var sonuc = Aktarim.IceAktar(veri, Ayarlar.Oku(_ayarYolu), depo, parola, _ayarYolu, secim.SecilenKapsam);
            MessageBox.Show(this, Dil.Al("{0} kullanıcı yazıldı, ayarlar güncellendi.\n\nDeğişikliğin tamamı için servisi yeniden başlatın.", sonuc.Kullanici), Dil.Al("Geri yükle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            Yenile();
        }
        catch (Exception ex) { Hata(ex); }
    }

    /// <summary>
    /// Shows a small modal with a masked text box. Enter confirms and Esc cancels through
    /// AcceptButton and CancelButton. OK returns the text, which may be empty, and any other result
    /// returns null, which callers treat as cancel.
    /// </summary>
    string? ParolaSor(string soru)
    {
        using var pencere = new Form
        {
            Text = Dil.Al("Parola"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(420, 130),
            Font = this.Font,
        };
        var etiket = new Label { Text = soru, AutoSize = true, Location = new Point(16, 18), MaximumSize = new Size(388, 0) };
        var kutu = new TextBox { UseSystemPasswordChar = true, Location = new Point(16, 54), Size = new Size(388, 26) };
        var tamam = new Button { Text = Dil.Al("Tamam"), DialogResult = DialogResult.OK, Location = new Point(228, 90), Size = new Size(84, 28), FlatStyle = FlatStyle.System };
        var vazgec = new Button { Text = Dil.Al("Vazgeç"), DialogResult = DialogResult.Cancel, Location = new Point(320, 90), Size = new Size(84, 28), FlatStyle = FlatStyle.System };
        pencere.Controls.AddRange(new Control[] { etiket, kutu, tamam, vazgec });
        pencere.AcceptButton = tamam;
        pencere.CancelButton = vazgec;
        return pencere.ShowDialog(this) == DialogResult.OK ? kutu.Text : null;
    }

    void SatinAl()
    {
        try
        {
            // Trailing "?" and "&" are trimmed, and the separator depends on whether a query
            // already exists. An address ending in "?p=1&" becomes "?p=1" and gets "&cihaz="
            // appended, while one without "?" gets "?cihaz=".
            var adres = _ayar.SatinAlmaAdresi.TrimEnd('?', '&');
            var ayrac = adres.Contains('?') ? "&" : "?";
            var link = adres + ayrac
                + "cihaz=" + Uri.EscapeDataString(CihazParmakIzi.Uret())
                + "&surum=" + Uri.EscapeDataString(Ayarlar.Surum);
            // Shell execute hands the address to the system's default handler for it.
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            Durum("Satın alma sayfası tarayıcıda açıldı.");
        }
        catch (Exception ex) { Hata(ex); }
    }

    /// <summary>
    /// Queries the Windows service named "EvleBex". Running is shown as running, and any other
    /// status name is shown with a "not running" note. Any exception, such as the one thrown when
    /// the service does not exist, is reported as not installed.
    /// </summary>
    static string ServisDurumu()
    {
        try
        {
            using var servis = new ServiceController("EvleBex");
            var durum = servis.Status.ToString();
            return durum == "Running" ? "çalışıyor" : durum + " (çalışmıyor)";
        }
        catch (Exception) { return Dil.Al("kurulu değil"); }
    }

    /// <summary>
    /// There is a single status line, and each call replaces the previous text.
    /// </summary>
    void Durum(string metin) => _durumCubugu.Text = metin;

    void Hata(Exception ex)
    {
        // Shows only the exception message, with no type or stack, in a modal error box owned by
        // this window.
        MessageBox.Show(this, ex.Message, "EvleBex", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Passes the prompt to Sorgu.Metin with the given default text. AnahtarGir treats a null
    /// result as a cancelled prompt.
    /// </summary>
    internal static string? Soru(string baslik, string mesaj, string varsayilan = "") =>
        Sorgu.Metin(baslik, mesaj, varsayilan);
}
