/*
 * Shows the brute-force protection state and lets the user manage it. A settings strip at the top
 * reads the settings file and writes it back, a list shows watched and blocked client addresses
 * from the user store, and a lower table shows the recorded attempts for the selected address.
 * Actions open their own KullaniciDeposu, often act through a SaldiriKalkani built over it, and
 * then call Yenile to rebuild both lists. The shared _ayar instance is the in-memory copy of the
 * settings, and saving copies the written values into it. Export and clean-up both write through
 * DosyayaYaz, and clean-up deletes only after that export succeeds.
 */
using EvleBex.Core;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Koruma;
using EvleBex.Core.Rapor;

namespace EvleBex.Yonetim;

/// <summary>
/// Saldırı koruması: hatalı giriş deneyen istemci adresleri,
/// engeller, engel kaldırma ve muaflar.
/// </summary>
public sealed class KorumaSekmesi : UserControl
{
    /// <summary>
    /// Settings file path; the save paths re-read this file before writing so that keys this tab
    /// does not edit keep what the file holds.
    /// </summary>
    private readonly string _ayarYolu;
    /// <summary>
    /// Settings instance passed in by the caller and mutated after a save, so every holder of the
    /// same object sees the new protection values; Yenile and DenemeleriYenile read their switches
    /// from it.
    /// </summary>
    private readonly Ayarlar _ayar;

    private readonly CheckBox _acik = new()
    {
        Text = "Koruma açık",
        AutoSize = true,
        Margin = new Padding(0, 6, 16, 0)
    };

    /// <summary>
    /// Editable combo box: the presets are only suggestions and any text can be typed, which is why
    /// AyarlariKaydet parses and validates it.
    /// </summary>
    private readonly ComboBox _esik = new()
    {
        Width = 70,
        Margin = new Padding(0, 3, 16, 0)
    };

    /// <summary>
    /// Counting window in minutes, 1 to 1440 (one day).
    /// </summary>
    private readonly NumericUpDown _pencere = new()
    {
        Minimum = 1,
        Maximum = 1440,
        Width = 60,
        Margin = new Padding(0, 3, 16, 0)
    };

    /// <summary>
    /// Block length in minutes, where 0 means permanent; the maximum of 10080 is 7 × 24 × 60, one
    /// week.
    /// </summary>
    private readonly NumericUpDown _sure = new()
    {
        Minimum = 0,
        Maximum = 10080,
        Width = 70,
        Margin = new Padding(0, 3, 16, 0)
    };

    private readonly CheckBox _yerelMuaf = new()
    {
        Text = "Yerel ağ muaf",
        AutoSize = true,
        Margin = new Padding(0, 6, 16, 0)
    };

    private readonly CheckBox _kayit = new()
    {
        Text = "Ayrıntılı kayıt",
        AutoSize = true,
        Margin = new Padding(0, 6, 16, 0)
    };
    /// <summary>
    /// Upper list of addresses; its first column is the address that SeciliAdres reads back.
    /// </summary>
    private readonly ListView _liste = new();
    private readonly ListView _denemeler = new();
    private readonly Label _ozet = new();
    private readonly Label _muaf = new();
    private readonly Label _denemeBaslik = new();
    /// <summary>
    /// Null until Kur builds it, so OnSizeChanged checks it before use.
    /// </summary>
    private SplitContainer? _bolunmus;

    /// <summary>
    /// Kur must run before Yenile, because Yenile fills controls that Kur creates and AyarSeridi
    /// (called from Kur) loads the current settings into the inputs.
    /// </summary>
    public KorumaSekmesi(string ayarYolu, Ayarlar ayar)
    {
        _ayarYolu = ayarYolu;
        _ayar = ayar;

        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Padding = new Padding(16);

        Kur();
        Yenile();
    }

    private void Kur()
    {
        // Üstte liste, altta seçilen adresin son denemeleri; pencere yükseklenince oran korunur.
        _liste.View = View.Details;
        _liste.FullRowSelect = true;
        _liste.MultiSelect = false;
        _liste.Dock = DockStyle.Fill;
        // The column order must match the string array built in Yenile.
        _liste.Columns.Add("Adres", 140);
        _liste.Columns.Add("Ülke", 150);
        _liste.Columns.Add("Durum", 100);
        _liste.Columns.Add("Deneme", 70);
        _liste.Columns.Add("Kalan", 70);
        _liste.Columns.Add("Son deneme", 140);
        _liste.Columns.Add("Denenen hesaplar", 260);

        var dugmeler = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 8, 0, 0)
        };
        // Each button runs one method of this class through Dugme.
        dugmeler.Controls.AddRange(new Control[]
        {
            Dugme("Engeli kaldır", 130, EngeliKaldir),
            Dugme("Kalıcı engelle", 130, KaliciEngelle),
            Dugme("Adres engelle", 130, ElleEngelle),
            Dugme("Muaf tut", 100, MuafYap),
            Dugme("Excel’e aktar", 130, ExceleAktar),
            Dugme("Temizle", 100, Temizle),
            Dugme("Yenile", 90, Yenile)
        });

        _ozet.Dock = DockStyle.Bottom;
        _ozet.Height = 24;
        _ozet.ForeColor = Color.DimGray;
        _ozet.TextAlign = ContentAlignment.MiddleLeft;

        _muaf.Dock = DockStyle.Bottom;
        _muaf.Height = 24;
        _muaf.ForeColor = Color.DimGray;
        _muaf.TextAlign = ContentAlignment.MiddleLeft;

        // Seçilen adrese tıklanınca altındaki tablo o adresin denemelerine döner.
        _liste.SelectedIndexChanged += (_, _) => DenemeleriYenile();

        _denemeler.View = View.Details;
        _denemeler.FullRowSelect = true;
        _denemeler.Dock = DockStyle.Fill;
        _denemeler.Columns.Add("Zaman", 140);
        _denemeler.Columns.Add("Adres", 130);
        _denemeler.Columns.Add("Ülke", 140);
        _denemeler.Columns.Add("Denenen hesap", 170);
        _denemeler.Columns.Add("Sebep", 190);
        _denemeler.Columns.Add("Tür", 120);
        _denemeler.Columns.Add("İstasyon", 140);

        _denemeBaslik.Dock = DockStyle.Top;
        _denemeBaslik.Height = 22;
        _denemeBaslik.Font = new Font(Font, FontStyle.Bold);
        _denemeBaslik.TextAlign = ContentAlignment.MiddleLeft;

        // Header and table share a panel: the Top-docked header is added last so it is laid out
        // first, and the Fill table takes the rest.
        var alt = new Panel { Dock = DockStyle.Fill };
        alt.Controls.Add(_denemeler);
        alt.Controls.Add(_denemeBaslik);

        _bolunmus = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal
        };
        _bolunmus.Panel1.Controls.Add(_liste);
        _bolunmus.Panel2.Controls.Add(alt);

        // WinForms docks in reverse order of adding, so the settings strip takes the top, the
        // buttons take the very bottom, the summary sits above them, the exempt line sits above
        // that, and the splitter fills what is left.
        Controls.Add(_bolunmus);
        Controls.Add(_muaf);
        Controls.Add(_ozet);
        Controls.Add(dugmeler);
        Controls.Add(AyarSeridi());
    }

    /// <summary>
    /// Keeps the upper list at about 35% of the height, with at least 110 px for it and 150 px for
    /// the attempts pane.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        var bolunmus = _bolunmus;
        // The height guard keeps the clamp bounds valid: at 260 px or less, 110 would not be below
        // Height − 150 and Math.Clamp would throw. Example: at 600 px the split is 210; at 300 px,
        // 105 is raised to 110 (the upper bound there is 150).
        if (bolunmus is not null && bolunmus.Height > 260)
        {
            bolunmus.SplitterDistance = Math.Clamp(bolunmus.Height * 35 / 100, 110, bolunmus.Height - 150);
        }
    }

    /// <summary>Koruma ayarlarını okunur biçimde gösterir ve Uygula'ya basıldığında kaydeder.</summary>
    private Control AyarSeridi()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(0, 0, 0, 10)
        };

        _esik.DropDownStyle = ComboBoxStyle.DropDown;
        // Suggested thresholds; typed values are accepted too.
        _esik.Items.AddRange(new object[] { "2", "3", "5", "10", "20" });

        var uygula = new Button
        {
            Text = "Uygula",
            Size = new Size(90, 26),
            FlatStyle = FlatStyle.System,
            Margin = new Padding(0, 3, 0, 0)
        };
        uygula.Click += (_, _) => AyarlariKaydet();

        panel.Controls.AddRange(new Control[]
        {
            _acik,
            Etiket("Kaç hatalı denemede engelle:"),
            _esik,
            Etiket("Şu kadar dakika içinde:"),
            _pencere,
            Etiket("Engel süresi (dk, 0 = kalıcı):"),
            _sure,
            _yerelMuaf,
            _kayit,
            uygula
        });

        // Loads the inputs only after they exist, from the shared settings rather than from the
        // file.
        AyarlariYukle();
        return panel;
    }

    private static Label Etiket(string metin) => new()
    {
        Text = metin,
        AutoSize = true,
        Margin = new Padding(0, 7, 6, 0)
    };

    private void AyarlariYukle()
    {
        _acik.Checked = _ayar.SaldiriKorumasi;
        // Clamps stored values into the input ranges, because setting NumericUpDown.Value outside
        // Minimum and Maximum throws; for example a stored EngelDakika of 20000 is shown as 10080
        // and would be saved as 10080.
        _esik.Text = Math.Clamp(_ayar.BasarisizEsik, 1, 1000).ToString();
        _pencere.Value = Math.Clamp(_ayar.SayimDakika, 1, 1440);
        _sure.Value = Math.Clamp(_ayar.EngelDakika, 0, 10080);
        _yerelMuaf.Checked = _ayar.YerelAgiMuafTut;
        _kayit.Checked = _ayar.DenemeKaydi;
    }

    private void AyarlariKaydet()
    {
        // Seçim kutusuna elle sayı yazılabilir; önce düzgün bir sayı olduğundan emin olunur.
        if (!int.TryParse(_esik.Text.Trim(), out var esik) || esik < 1)
        {
            Uyar("Hatalı deneme sayısı bir tam sayı olmalı (örnek: 3).");
            return;
        }

        // A threshold of 1 needs explicit confirmation; closing the box or answering No cancels
        // the save.
        if (esik == 1 && MessageBox.Show(
                this,
                "Tek bir hatalı denemede engellemek riskli: kendi kullanıcınız parolasını bir kez yanlış yazdığında adresi engellenir.\n\nYine de 1 olarak ayarlansın mı?",
                "Koruma",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            // Re-reads the file so only the six protection keys change, then copies the same six
            // into the shared instance so the Yenile that follows uses the saved values.
            var ayar = Ayarlar.Oku(_ayarYolu);
            ayar.SaldiriKorumasi = _acik.Checked;
            ayar.BasarisizEsik = esik;
            ayar.SayimDakika = (int)_pencere.Value;
            ayar.EngelDakika = (int)_sure.Value;
            ayar.YerelAgiMuafTut = _yerelMuaf.Checked;
            ayar.DenemeKaydi = _kayit.Checked;
            ayar.Yaz(_ayarYolu);

            _ayar.SaldiriKorumasi = ayar.SaldiriKorumasi;
            _ayar.BasarisizEsik = ayar.BasarisizEsik;
            _ayar.SayimDakika = ayar.SayimDakika;
            _ayar.EngelDakika = ayar.EngelDakika;
            _ayar.YerelAgiMuafTut = ayar.YerelAgiMuafTut;
            _ayar.DenemeKaydi = ayar.DenemeKaydi;

            Yenile();
            MessageBox.Show(
                this,
                $"Kaydedildi: {ayar.SayimDakika} dakika içinde {ayar.BasarisizEsik} hatalı deneme " +
                (ayar.EngelDakika > 0 ? $"→ {ayar.EngelDakika} dakika engel." : "→ kalıcı engel.") +
                "\n\nServis yeni ayarı en geç bir dakika içinde uygular.",
                "Koruma",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Uyar("Ayar yazılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// The given width is only a starting size; AutoSize with GrowAndShrink then fits the button to
    /// its text.
    /// </summary>
    private static Button Dugme(string metin, int genislik, Action eylem)
    {
        var dugme = new Button
        {
            Text = metin,
            Size = new Size(genislik, 26),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlatStyle = FlatStyle.System,
            Margin = new Padding(0, 3, 8, 0)
        };
        dugme.Click += (_, _) => eylem();
        return dugme;
    }

    /// <summary>
    /// Rebuilds the address list, the summary and the exempt line, then refreshes the attempts
    /// table; the list is cleared first so the disabled case leaves it empty.
    /// </summary>
    private void Yenile()
    {
        _liste.Items.Clear();

        if (!_ayar.SaldiriKorumasi)
        {
            _ozet.Text = "Saldırı koruması kapalı. Ayarlar sekmesinden açabilirsiniz.";
            _muaf.Text = "";
            return;
        }

        try
        {
            using var depo = KullaniciDeposu.Ac(_ayar);
            // At most 300 rows are shown.
            var satirlar = depo.Engeller(300);

            foreach (var satir in satirlar)
            {
                var oge = new ListViewItem(new[]
                {
                    satir.Adres,
                    UlkeBulucu.Metin(satir.Adres),
                    satir.Durum,
                    satir.Deneme.ToString(),
                    satir.KalanSure,
                    satir.SonDeneme.ToString("dd.MM.yyyy HH:mm"),
                    satir.Kullanicilar
                });
                // Permanent blocks are shown in red and timed blocks in orange; addresses that are
                // only watched keep the default colour.
                if (satir.Engelli)
                {
                    oge.ForeColor = satir.Kalici ? Color.Firebrick : Color.DarkOrange;
                }
                _liste.Items.Add(oge);
            }

            var engelli = satirlar.Count(s => s.Engelli);
            var son24 = depo.EngelSayisi(DateTimeOffset.Now.AddDays(-1));
            // Watched is the total minus the blocked rows: for example 12 rows with 4 blocked
            // reads "4 adres engelli, 8 adres izleniyor".
            _ozet.Text = satirlar.Count == 0
                ? "Henüz başarısız giriş denemesi görülmedi."
                : $"{engelli} adres engelli, {satirlar.Count - engelli} adres izleniyor.  " +
                  $"Son 24 saatte {son24} engel.  " +
                  $"Eşik: {_ayar.SayimDakika} dakikada {_ayar.BasarisizEsik} deneme.";
            _muaf.Text = "Muaf: " + string.Join(", ", MuafListesiniAl());
            // Clearing and refilling the list leaves nothing selected, so the attempts table falls
            // back to the latest attempts for all addresses.
            DenemeleriYenile();
        }
        catch (Exception ex)
        {
            // On failure the list stays empty and the error takes the summary's place.
            _ozet.Text = "Okunamadı: " + ex.Message;
        }
    }

    /// <summary>Seçilen adreste denenen hesaplar; hiçbiri seçili değilken en son denemeler.</summary>
    private void DenemeleriYenile()
    {
        // Runs on every selection change and at the end of Yenile; a null address means attempts
        // from every address.
        _denemeler.Items.Clear();

        if (!_ayar.DenemeKaydi)
        {
            _denemeBaslik.Text = "Deneme kaydı kapalı (Ayarlar sekmesinden açabilirsiniz).";
            return;
        }

        var adres = SeciliAdres();
        try
        {
            using var depo = KullaniciDeposu.Ac(_ayar);
            // At most 500 attempts are loaded for display.
            var satirlar = depo.Denemeler(adres, 500);
            foreach (var satir in satirlar)
            {
                _denemeler.Items.Add(new ListViewItem(new[]
                {
                    satir.Zaman.ToString("dd.MM.yyyy HH:mm:ss"),
                    satir.Adres,
                    UlkeBulucu.Metin(satir.Adres),
                    string.IsNullOrWhiteSpace(satir.Kullanici) ? "(boş)" : satir.Kullanici!,
                    Dil.Al(satir.Sebep),
                    satir.TurAdi,
                    string.IsNullOrWhiteSpace(satir.Istasyon) ? "-" : satir.Istasyon!
                }));
            }

            // The total counts every stored attempt, so the header can show a cap: for example a
            // total of 800 with 500 loaded adds "(son 500 tanesi)".
            var toplam = depo.DenemeKaydiSayisi(adres);
            _denemeBaslik.Text = adres is null
                ? $"Son denemeler — toplam {toplam} kayıt  " +
                  "(bir adres seçerseniz yalnız onunkiler görünür)"
                : $"{adres} — {toplam} deneme" +
                  (satirlar.Count < toplam ? $" (son {satirlar.Count} tanesi)" : "");
        }
        catch (Exception ex)
        {
            _denemeBaslik.Text = "Okunamadı: " + ex.Message;
        }
    }

    /// <summary>Engelleri ve denemeleri Excel dosyasına yazar; isterse açar.</summary>
    private void ExceleAktar()
    {
        var adres = SeciliAdres();
        var yol = KaydetmeYeri("koruma" + (adres is null ? "" : "-" + adres));
        // Stops when the dialog was cancelled or DosyayaYaz failed; DosyayaYaz has already shown a
        // warning in that case.
        if (yol is null || DosyayaYaz(yol, adres) is not { } sayi)
        {
            return;
        }

        if (MessageBox.Show(
                this,
                $"{sayi.Adres} adres, {sayi.Deneme} deneme yazıldı.\n\n{yol}\n\nDosya açılsın mı?",
                "Koruma",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information) == DialogResult.Yes)
        {
            Ac(yol);
        }
    }

    /// <summary>
    /// Engelleri ve geçmiş denemeleri Excel’e yazar, ardından siler. Yürürlükteki engellerin de
    /// kaldırılıp kaldırılmayacağı ayrıca sorulur.
    /// </summary>
    private void Temizle()
    {
        // Counts active blocks first, reading up to 5000 rows, so the user can decide about them
        // before anything is deleted.
        int yururluk;
        try
        {
            using var depo = KullaniciDeposu.Ac(_ayar);
            yururluk = depo.Engeller(5000).Count(e => e.Engelli);
        }
        catch (Exception ex)
        {
            Uyar(ex.Message);
            return;
        }

        var engelleriKaldir = false;
        // The three-way question appears only when blocks are active; Cancel aborts and Yes marks
        // them for removal.
        if (yururluk > 0)
        {
            var cevap = MessageBox.Show(
                this,
                $"Şu an yürürlükte {yururluk} engel var.\n\n" +
                "EVET: engeller de kaldırılsın — güvenlik duvarı kuralı silinir ve bu adresler yeniden bağlanabilir. " +
                "Deneme amaçlı koyduğunuz engelleri temizlemek için bunu seçin.\n\n" +
                "HAYIR: yalnızca geçmiş kayıtlar silinsin, engeller yerinde kalsın.",
                "Yürürlükteki engeller ne olsun?",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning);

            if (cevap == DialogResult.Cancel)
            {
                return;
            }

            engelleriKaldir = cevap == DialogResult.Yes;
        }

        var ozet =
            "Koruma kayıtları temizlenecek: geçmiş denemeler ve artık engelli olmayan adresler silinir.\n\n" +
            (yururluk > 0
                ? engelleriKaldir
                    ? $"Yürürlükteki {yururluk} engel de KALDIRILACAK.\n\n"
                    : $"Yürürlükteki {yururluk} engel korunacak.\n\n"
                : "") +
            "Silmeden önce kayıtlar bir Excel dosyasına yazılacak.\n\nDevam edilsin mi?";

        // A final confirmation that restates what will be kept and what will be removed.
        if (MessageBox.Show(this, ozet, "Koruma kayıtlarını temizle", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
            != DialogResult.Yes)
        {
            return;
        }

        // The archive always holds every attempt, whatever is selected, and deletion goes ahead
        // only if this export succeeded.
        var yol = KaydetmeYeri("koruma-arsiv");
        if (yol is null || DosyayaYaz(yol, null) is not { } sayi)
        {
            return;
        }

        try
        {
            // The same timestamp is passed to both the clean-up and the shield restart, so both
            // work from one moment.
            var simdi = DateTimeOffset.Now;
            using var depo = KullaniciDeposu.Ac(_ayar);

            // Denemeler arşivlendi; yürürlükteki engeller yalnız istenirse silinir.
            var (silinenDeneme, silinenEngel) = depo.KorumaTemizle(simdi, engelleriKaldir);

            // Engeller kaldırıldıysa güvenlik duvarı kuralını da güncelle; yoksa kuralda silinen
            // adres kalır ve adres bir daha hiç bağlanamaz hale gelirdi.
            new SaldiriKalkani(_ayar, depo, _ => { }).Baslarken(simdi);

            // Refreshes the lists before the report so they show the cleaned state.
            Yenile();
            MessageBox.Show(
                this,
                $"{sayi.Adres} adres ve {sayi.Deneme} deneme şuraya yazıldı:\n{yol}\n\n" +
                $"Temizlenen: {silinenEngel} adres, {silinenDeneme} deneme kaydı." +
                (yururluk > 0
                    ? engelleriKaldir
                        ? $"\n{yururluk} engel kaldırıldı; güvenlik duvarı kuralı güncellendi."
                        : $"\nKorunan: {yururluk} yürürlükteki engel."
                    : ""),
                "Koruma",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Uyar("Temizlenemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks for an .xlsx path on the desktop and returns null on cancel.
    /// </summary>
    private string? KaydetmeYeri(string ad)
    {
        // Keeps only letters and digits of the server name, so "SRV-01.local" becomes "SRV01local"
        // in the file name.
        var sunucu = new string(_ayar.SunucuAdi.Where(char.IsLetterOrDigit).ToArray());
        using var kutu = new SaveFileDialog
        {
            Title = "Koruma kayıtlarını kaydet",
            Filter = "Excel çalışma kitabı (*.xlsx)|*.xlsx",
            FileName = $"{sunucu}-{ad}-{DateTime.Now:yyyy-MM-dd-HHmm}.xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            OverwritePrompt = true
        };
        return kutu.ShowDialog(this) == DialogResult.OK ? kutu.FileName : null;
    }

    /// <summary>
    /// UseShellExecute makes the operating system open the file with its associated application.
    /// </summary>
    private static void Ac(string yol)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = yol,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Engelleri ve denemeleri Excel'e yazar. <paramref name="adres"/> verilirse yalnız o adresin
    /// denemeleri; verilmezse tüm denemeler. Hata olursa uyarıp boş döner.
    /// </summary>
    private (int Adres, int Deneme)? DosyayaYaz(string yol, string? adres)
    {
        try
        {
            // Reads up to 5000 addresses and 50000 attempts; each sheet starts with a header row,
            // and the returned counts do not include those rows.
            using var depo = KullaniciDeposu.Ac(_ayar);
            var engeller = depo.Engeller(5000);
            var denemeler = depo.Denemeler(adres, 50000);

            var adresler = new List<string[]> { new[] { "Adres", "Ülke", "Durum", "Deneme", "İlk deneme", "Son deneme", "Denenen hesaplar" } };
            foreach (var s in engeller)
            {
                adresler.Add(new[]
                {
                    s.Adres, UlkeBulucu.Metin(s.Adres), s.Durum, s.Deneme.ToString(),
                    s.IlkDeneme.ToString("dd.MM.yyyy HH:mm"), s.SonDeneme.ToString("dd.MM.yyyy HH:mm"), s.Kullanicilar
                });
            }

            var liste = new List<string[]> { new[] { "Zaman", "Adres", "Ülke", "Denenen hesap", "Sebep", "Tür", "İstasyon" } };
            foreach (var s in denemeler)
            {
                liste.Add(new[]
                {
                    s.Zaman.ToString("dd.MM.yyyy HH:mm:ss"), s.Adres, UlkeBulucu.Metin(s.Adres),
                    s.Kullanici ?? "", Dil.Al(s.Sebep), s.TurAdi, s.Istasyon ?? ""
                });
            }

            ExcelYazici.Yaz(yol, new List<ExcelYazici.Sayfa>
            {
                new("Adresler", adresler),
                new("Denemeler", liste)
            });
            return (engeller.Count, denemeler.Count);
        }
        catch (Exception ex)
        {
            Uyar("Aktarılamadı: " + ex.Message);
            return null;
        }
    }

    private IReadOnlyList<string> MuafListesiniAl()
    {
        // Combines the configured exempt entries with the local-network switch and returns the
        // resulting entry list for display.
        return new MuafListesi(_ayar.MuafAdresler, _ayar.YerelAgiMuafTut).Girdiler;
    }

    /// <summary>Listede tam olarak bir adres seçiliyse onu, değilse null döner.</summary>
    private string? SeciliAdres()
    {
        // MultiSelect is off, so at most one item can be selected; the item Text is its first
        // column, the address.
        return _liste.SelectedItems.Count == 1 ? _liste.SelectedItems[0].Text : null;
    }

    private void EngeliKaldir()
    {
        var adres = SeciliAdres();
        if (adres is null)
        {
            Uyar("Listeden bir adres seçin.");
            return;
        }

        // Works only on the selected row; the removal goes through the shield so the store and its
        // state are updated together.
        Uygula(kalkan => kalkan.EngeliKaldir(adres, DateTimeOffset.Now), $"{adres} için engel kaldırıldı.");
    }

    private void KaliciEngelle()
    {
        var adres = SeciliAdres();
        if (adres is null)
        {
            Uyar("Listeden bir adres seçin.");
            return;
        }

        // Turns the selected address, whether watched or already on a timed block, into a
        // permanent block.
        Uygula(kalkan => kalkan.ElleEngelle(adres, DateTimeOffset.Now, kalici: true), $"{adres} kalıcı olarak engellendi.");
    }

    private void ElleEngelle()
    {
        // The typed address is not checked here; it goes to ElleEngelle exactly as entered, once
        // trimmed.
        var adres = Sor("Engellenecek IP adresi:");
        if (adres is null)
        {
            return;
        }

        Uygula(kalkan => kalkan.ElleEngelle(adres, DateTimeOffset.Now, kalici: true), $"{adres} engellendi.");
    }

    private void MuafYap()
    {
        // The selected row wins; the prompt appears only when nothing is selected, and it also
        // accepts a CIDR block.
        var adres = SeciliAdres() ?? Sor("Muaf tutulacak IP ya da blok (10.0.0.0/8):");
        if (adres is null)
        {
            return;
        }

        try
        {
            // Addresses are compared case-insensitively so the same entry is not added twice. The
            // file is read again and written only when the list actually changes, so every other
            // key keeps what the file holds.
            var ayar = Ayarlar.Oku(_ayarYolu);
            if (!ayar.MuafAdresler.Contains(adres, StringComparer.OrdinalIgnoreCase))
            {
                ayar.MuafAdresler = [.. ayar.MuafAdresler, adres];
                ayar.Yaz(_ayarYolu);
            }
            // The shared copy is updated even when the entry already existed, so memory matches
            // the file.
            _ayar.MuafAdresler = ayar.MuafAdresler;

            // The block is lifted only after the exempt list has been saved.
            Uygula(kalkan => kalkan.EngeliKaldir(adres, DateTimeOffset.Now), $"{adres} muaf listesine eklendi ve engeli kaldırıldı.\n\nServis yeni listeyi bir sonraki açılışında okuyacak.");
        }
        catch (Exception ex)
        {
            Uyar("Ayar yazılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens a store, runs one shield operation with a callback that does nothing, refreshes and
    /// confirms; any exception becomes a warning and skips the refresh.
    /// </summary>
    private void Uygula(Action<SaldiriKalkani> islem, string mesaj)
    {
        try
        {
            using var depo = KullaniciDeposu.Ac(_ayar);
            islem(new SaldiriKalkani(_ayar, depo, _ => { }));
            Yenile();
            MessageBox.Show(this, mesaj, "Koruma", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Uyar(ex.Message);
        }
    }

    /// <summary>
    /// Small modal input box: Enter acts as Tamam and Esc as Vazgeç, and blank or cancelled input
    /// returns null.
    /// </summary>
    private string? Sor(string soru)
    {
        using var form = new Form
        {
            Text = "Koruma",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(360, 120),
            MinimizeBox = false,
            MaximizeBox = false
        };

        var etiket = new Label { Text = soru, AutoSize = true, Location = new Point(16, 16) };
        var giris = new TextBox { Location = new Point(16, 42), Width = 320 };
        var tamam = new Button { Text = "Tamam", DialogResult = DialogResult.OK, Location = new Point(176, 78), Size = new Size(80, 26) };
        var iptal = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Location = new Point(262, 78), Size = new Size(80, 26) };

        form.Controls.AddRange(new Control[] { etiket, giris, tamam, iptal });
        form.AcceptButton = tamam;
        form.CancelButton = iptal;

        // Whitespace is trimmed, so input that is only spaces counts as no answer.
        return form.ShowDialog(this) == DialogResult.OK && giris.Text.Trim().Length > 0
            ? giris.Text.Trim()
            : null;
    }

    /// <summary>
    /// Shared warning box, owned by this control so it opens in front of it.
    /// </summary>
    private void Uyar(string mesaj)
    {
        MessageBox.Show(this, mesaj, "Koruma", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
