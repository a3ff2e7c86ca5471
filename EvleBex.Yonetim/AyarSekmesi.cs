/*
 * Shows the service's settings file as an editable form and saves it back. The constructor builds
 * the layout first through Duzen, which stacks Kutu group boxes of Satir label-and-control rows,
 * and then Yukle fills the controls from Ayarlar.Oku, clamping each number into its control's
 * range. Clicking the save button runs Kaydet. It checks the reboot time, reads the file again,
 * copies every control into that object, writes it with Yaz, and reports through the status
 * callback and a message box. The settings path and callback passed in are the only outside state;
 * everything else lives in the controls.
 */
using EvleBex.Core.Ayar;

namespace EvleBex.Yonetim;

/// <summary>
/// Hizmetin ayar dosyasındaki oturum bakımı ayarları (boşta/kopuk zaman aşımı, kaynak sınırı,
/// planlı yeniden başlatma, kayıt, dil, kapı ekranı ve güncelleme).
/// </summary>
public sealed class AyarSekmesi : UserControl
{
    /// <summary>
    /// Settings file path, read in Yukle and read again and written on every save.
    /// </summary>
    private readonly string _ayarYolu;
    /// <summary>
    /// Status callback from the host, called only after a write succeeds.
    /// </summary>
    private readonly Action<string> _durum;

    /// <summary>
    /// Each Sayi range must match the Math.Clamp bounds in Yukle, because setting a NumericUpDown
    /// Value outside Minimum/Maximum throws ArgumentOutOfRangeException.
    /// </summary>
    private readonly NumericUpDown _bosta = Sayi(0, 1440);
    private readonly NumericUpDown _kopuk = Sayi(0, 1440);
    private readonly NumericUpDown _oturumUyari = Sayi(0, 120);
    private readonly CheckBox _etkinlikKaydi = new() { Text = "Çalışma / boşta sürelerini kaydet", AutoSize = true };
    private readonly NumericUpDown _gunlukHedef = Sayi(0, 1440);
    private readonly NumericUpDown _oturumCpu = Sayi(0, 100);
    private readonly NumericUpDown _oturumBellek = Sayi(0, 1048576);
    private readonly Label _kaynakNotu = new()
    {
        Text = "İşlemci sınırı yavaşlatır, uygulamayı kapatmaz. BELLEK sınırı serttir: tavanı aşan uygulama çöker — açmadan önce\r\nkullanıcıların gerçekte ne kadar tükettiğine bakın. Muaf hesaplar sınırlanmaz; sıfırlarsanız sınır bir dakika içinde kalkar.\r\nSınır yalnızca KULLANICI oturumlarına uygulanır; servisler (SQL Server, antivirüs, yedekleme) kapsam dışıdır.",
        ForeColor = Color.Gray, AutoSize = true,
    };
    /// <summary>
    /// Filled by CpuKarsiligiYaz and placed beside the CPU box, so it is refreshed on every value
    /// change.
    /// </summary>
    private readonly Label _cpuKarsilik = new()
    {
        ForeColor = Color.Gray, AutoSize = true, Margin = new Padding(8, 6, 0, 0),
    };
    private readonly TextBox _rebootSaat = new() { Width = 90 };
    private readonly TextBox _rebootGunler = new() { Width = 260 };
    private readonly NumericUpDown _rebootUyari = Sayi(0, 120);
    private readonly CheckBox _oturumVarsaBaslat = new() { Text = "Açık oturum olsa da başlat", AutoSize = true };
    private readonly CheckBox _oturumKaydi = new() { Text = "Her bağlantıyı ayrı kaydet (giriş-çıkış saatleri)", AutoSize = true };
    /// <summary>
    /// The minimum of 30 means a stored value below 30 is shown as 30 and is saved as 30 on the
    /// next save.
    /// </summary>
    private readonly NumericUpDown _oturumKaydiGun = Sayi(30, 1825);
    private readonly ComboBox _dil = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly Label _raporNotu = new()
    {
        Text = "Rapor e-postayla gönderilmez; Etkinlik sekmesinden Excel’e aktarılır.",
        ForeColor = Color.Gray,
        AutoSize = true,
    };
    private readonly NumericUpDown _bekleme = Sayi(30, 900);
    private readonly NumericUpDown _azamiDeneme = Sayi(1, 20);
    private readonly CheckBox _kapiZorunlu = new() { Text = "Kapı ekranı kapatılırsa oturumu kapat", AutoSize = true };
    private readonly Label _kapiNotu = new()
    {
        Text = "Kapalıyken Görev Yöneticisi’ni açabilen kullanıcı kapı ekranını sonlandırıp ikinci adımı atlayabilir.\r\nAçıkken servis kapıyı önce yeniden açar, yine kapatılırsa oturumu kapatır. Muaf hesaplar ve ikinci adım\r\nsorulmayan kullanıcılar bundan etkilenmez.",
        ForeColor = Color.Gray,
        AutoSize = true,
    };
    private readonly ComboBox _guncellemeKip = new() { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// From 1 hour to 168 hours, one week.
    /// </summary>
    private readonly NumericUpDown _guncellemeSaat = Sayi(1, 168);

    public AyarSekmesi(string ayarYolu, Action<string> durum)
    {
        _ayarYolu = ayarYolu;
        _durum = durum;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        AutoScroll = true;
        Padding = new Padding(16);
        // Duzen must run before Yukle: it adds the combo box items that Yukle selects, and it
        // hooks the CPU ValueChanged handler so the loaded value updates the label.
        Controls.Add(Duzen());
        Yukle();
    }

    private static NumericUpDown Sayi(int enAz, int enCok) => new() { Minimum = enAz, Maximum = enCok, Width = 90 };

    /// <summary>
    /// İşlemci yüzdesinin bu sunucuda kaç çekirdeğe denk geldiğini gösterir.
    /// </summary>
    private void CpuKarsiligiYaz()
    {
        // The cast drops any fraction; the box has the default zero decimal places, so the value
        // is already whole.
        int yuzde = (int)_oturumCpu.Value;
        int cekirdek = Environment.ProcessorCount;
        // Zero is the "unlimited" setting, so it shows the core count with no estimate.
        if (yuzde <= 0)
        {
            _cpuKarsilik.Text = $"sınırsız  ·  bu sunucuda {cekirdek} çekirdek var";
            return;
        }
        // Turns a whole-machine percentage into a core count. Example: 8 cores at 25% gives 8 * 25
        // / 100.0 = 2.0.
        double eder = cekirdek * yuzde / 100.0;
        // One core's share of the whole machine as a percentage: 100 / 8 = 12.5 on 8 cores. When
        // the cap is at or above this, a single-threaded program cannot reach it. So 25% on 8
        // cores adds the note, and 5% (0.4 cores) does not.
        double taban = 100.0 / cekirdek;
        _cpuKarsilik.Text = $"≈ {eder:0.0} çekirdek ({cekirdek} çekirdekli sunucuda)"
            + (yuzde >= taban
                ? $"  ·  tek çekirdek kullanan bir program %{taban:0.#}'i geçemez, " +
                  "bu tavan onu yavaşlatmaz"
                : "");
    }

    private Control Duzen()
    {
        var alan = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Dock = DockStyle.Top,
        };

        alan.Controls.Add(Kutu("Oturum bakımı",
            Satir("Boşta kalan oturumu kapat (dk, 0 = kapalı):", _bosta),
            Satir("Kopuk oturumu kapat (dk, 0 = kapalı):", _kopuk),
            Satir("Kapatmadan önce uyarı (dk):", _oturumUyari),
            Satir("", _etkinlikKaydi),
            Satir("Günlük çalışma hedefi (dk, 0 = hedef yok):", _gunlukHedef)));

        // Inner row that keeps the CPU box and its core estimate side by side inside one Satir
        // row.
        var cpuSatiri = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0),
        };
        cpuSatiri.Controls.AddRange(_oturumCpu, _cpuKarsilik);
        _oturumCpu.ValueChanged += (_, _) => CpuKarsiligiYaz();
        // Called once here so the label has text before any value change; Yukle changes the value
        // later and the handler updates it again.
        CpuKarsiligiYaz();

        alan.Controls.Add(Kutu("Oturum başına kaynak sınırı",
            Satir("En çok işlemci (%, 0 = sınırsız):", cpuSatiri),
            Satir("En çok bellek (MB, 0 = sınırsız):", _oturumBellek),
            Satir("", _kaynakNotu)));

        alan.Controls.Add(Kutu("Planlı yeniden başlatma",
            Satir("Saat (SS:DD, boş = kapalı):", _rebootSaat),
            Satir("Günler (boş = her gün):", _rebootGunler),
            Satir("Önceden uyarı (dk):", _rebootUyari),
            Satir("", _oturumVarsaBaslat)));

        alan.Controls.Add(Kutu("Kayıt ve rapor",
            Satir("", _oturumKaydi),
            Satir("Oturum kayıtları kaç gün saklansın:", _oturumKaydiGun),
            Satir("", _raporNotu)));

        // The item order is significant: Yukle and Kaydet both map index 1 to "tr", index 2 to
        // "en" and index 0 to "otomatik".
        _dil.Items.AddRange(["Otomatik (Windows diline göre)", "Türkçe", "English"]);
        alan.Controls.Add(Kutu("Görünüm",
            Satir("Arayüz dili:", _dil)));

        alan.Controls.Add(Kutu("Kapı ekranı",
            Satir("Kod girme süresi (sn):", _bekleme),
            Satir("Yanlış deneme hakkı:", _azamiDeneme),
            Satir("", _kapiZorunlu),
            Satir("", _kapiNotu)));

        // These strings are both the displayed items and the stored values; Yukle selects by them
        // and Kaydet writes SelectedItem as is.
        _guncellemeKip.Items.AddRange(["otomatik", "bildir", "kapali"]);
        alan.Controls.Add(Kutu("Güncelleme",
            Satir("Kip:", _guncellemeKip),
            Satir("Denetim aralığı (saat):", _guncellemeSaat)));

        var kaydet = new Button
        {
            Text = "Ayarları kaydet",
            Size = new Size(160, 32),
            FlatStyle = FlatStyle.System,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Margin = new Padding(0, 12, 0, 0),
        };
        kaydet.Click += (_, _) => Kaydet();
        alan.Controls.Add(kaydet);
        alan.Controls.Add(new Label
        {
            Text = "Değişiklikler kaydedildikten sonra servis en geç bir dakika içinde uygular; hemen olsun derseniz servisi yeniden başlatın.",
            ForeColor = Color.Gray, AutoSize = true, MaximumSize = new Size(620, 0), Margin = new Padding(0, 8, 0, 0),
        });
        return alan;
    }

    /// <summary>
    /// The 620-pixel minimum width keeps every group box the same width. The closing note's
    /// 620-pixel maximum width matches it.
    /// </summary>
    private static Control Kutu(string baslik, params Control[] satirlar)
    {
        var groupBox = new GroupBox
        {
            Text = baslik,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12, 8, 12, 12),
            Margin = new Padding(0, 0, 0, 12),
            MinimumSize = new Size(620, 0),
        };
        var ic = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Dock = DockStyle.Top,
        };
        ic.Controls.AddRange(satirlar);
        groupBox.Controls.Add(ic);
        return groupBox;
    }

    /// <summary>
    /// The fixed 300-pixel label lines up the inputs across rows. An empty label still takes that
    /// width, so checkboxes and notes are indented under the inputs.
    /// </summary>
    private static Control Satir(string etiket, Control denetim)
    {
        var satir = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 6),
        };
        satir.Controls.Add(new Label
        {
            Text = etiket,
            AutoSize = false,
            Size = new Size(300, 22),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 3, 8, 0),
        });
        // Replaces any Margin the caller set on the control, including cpuSatiri's zero margin.
        denetim.Margin = new Padding(0, 2, 0, 0);
        satir.Controls.Add(denetim);
        return satir;
    }

    /// <summary>
    /// Clamping guards against out-of-range values in the file. For example, a stored BostaDakika
    /// of 2000 shows as 1440, and saving then writes 1440.
    /// </summary>
    private void Yukle()
    {
        var ayarlar = Ayarlar.Oku(_ayarYolu);
        _bosta.Value = Math.Clamp(ayarlar.BostaDakika, 0, 1440);
        _kopuk.Value = Math.Clamp(ayarlar.KopukDakika, 0, 1440);
        _oturumUyari.Value = Math.Clamp(ayarlar.OturumUyariDakika, 0, 120);
        _etkinlikKaydi.Checked = ayarlar.EtkinlikKaydi;
        _gunlukHedef.Value = Math.Clamp(ayarlar.GunlukHedefDakika, 0, 1440);
        _oturumCpu.Value = Math.Clamp(ayarlar.OturumCpuYuzde, 0, 100);
        _oturumBellek.Value = Math.Clamp(ayarlar.OturumBellekMb, 0, 1048576);
        _rebootSaat.Text = ayarlar.YenidenBaslatSaat;
        // Joined with ", " so that Kaydet, which splits on commas or semicolons, reads the same
        // list back.
        _rebootGunler.Text = string.Join(", ", ayarlar.YenidenBaslatGunler);
        _rebootUyari.Value = Math.Clamp(ayarlar.YenidenBaslatUyariDakika, 0, 120);
        _oturumVarsaBaslat.Checked = ayarlar.OturumVarsaBaslat;
        _oturumKaydi.Checked = ayarlar.OturumKaydi;
        _oturumKaydiGun.Value = Math.Clamp(ayarlar.OturumKaydiGun, 30, 1825);
        // Any code other than "tr" or "en", including "otomatik", selects the automatic entry.
        _dil.SelectedIndex = ayarlar.DilKodu.Trim().ToLowerInvariant() switch
        {
            "tr" => 1,
            "en" => 2,
            _ => 0,
        };
        _bekleme.Value = Math.Clamp(ayarlar.BeklemeSaniye, 30, 900);
        _azamiDeneme.Value = Math.Clamp(ayarlar.AzamiDeneme, 1, 20);
        _kapiZorunlu.Checked = ayarlar.KapiZorunlu;
        // An unrecognised mode is shown as "otomatik", so saving without changing it writes
        // "otomatik".
        _guncellemeKip.SelectedItem = ayarlar.Guncelleme.Trim().ToLowerInvariant() switch
        {
            "bildir" => "bildir",
            "kapali" => "kapali",
            _ => "otomatik",
        };
        _guncellemeSaat.Value = Math.Clamp(ayarlar.GuncellemeSaat, 1, 168);
    }

    private void Kaydet()
    {
        // Boş bırakmak "planlı yeniden başlatma kapalı" demektir; doluysa doğru biçim olmalı
        string saat = _rebootSaat.Text.Trim();
        // An invalid time returns before the file is touched, so nothing is written.
        if (saat.Length > 0 && !Gecerli(saat))
        {
            MessageBox.Show(
                this,
                "Yeniden başlatma saati SS:DD biçiminde olmalı (örnek: 03:30).",
                "Ayarlar",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // Works on a fresh read of the file, not on the object loaded in Yukle. Only the
            // fields this tab shows are assigned.
            var ayarlar = Ayarlar.Oku(_ayarYolu);
            ayarlar.BostaDakika = (int)_bosta.Value;
            ayarlar.KopukDakika = (int)_kopuk.Value;
            ayarlar.OturumUyariDakika = (int)_oturumUyari.Value;
            ayarlar.EtkinlikKaydi = _etkinlikKaydi.Checked;
            ayarlar.GunlukHedefDakika = (int)_gunlukHedef.Value;
            ayarlar.OturumCpuYuzde = (int)_oturumCpu.Value;
            ayarlar.OturumBellekMb = (int)_oturumBellek.Value;
            ayarlar.YenidenBaslatSaat = saat;
            // Example: "Pazartesi; Cuma,," gives ["Pazartesi", "Cuma"], because blank pieces are
            // dropped. An empty box gives an empty array.
            ayarlar.YenidenBaslatGunler = _rebootGunler.Text
                .Split([',', ';']).Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            ayarlar.YenidenBaslatUyariDakika = (int)_rebootUyari.Value;
            ayarlar.OturumVarsaBaslat = _oturumVarsaBaslat.Checked;
            ayarlar.OturumKaydi = _oturumKaydi.Checked;
            ayarlar.OturumKaydiGun = (int)_oturumKaydiGun.Value;
            // Index 0 or no selection saves "otomatik".
            ayarlar.DilKodu = _dil.SelectedIndex switch
            {
                1 => "tr",
                2 => "en",
                _ => "otomatik",
            };
            ayarlar.BeklemeSaniye = (int)_bekleme.Value;
            ayarlar.AzamiDeneme = (int)_azamiDeneme.Value;
            ayarlar.KapiZorunlu = _kapiZorunlu.Checked;
            // Falls back to "otomatik" if nothing is selected, since the cast needs a string.
            ayarlar.Guncelleme = (string)(_guncellemeKip.SelectedItem ?? "otomatik");
            ayarlar.GuncellemeSaat = (int)_guncellemeSaat.Value;
            // Any exception from reading or writing lands in the catch below. In that case the
            // status callback is not called.
            ayarlar.Yaz(_ayarYolu);
            _durum("Ayarlar kaydedildi.");
            MessageBox.Show(
                this,
                "Ayarlar kaydedildi. Dil değişikliği pencere yeniden açılınca görünür.",
                "Ayarlar",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Kaydedilemedi: " + ex.Message, "Ayarlar",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Requires exactly two colon-separated integers in 0–23 and 0–59. "3:30" passes because one
    /// digit is accepted, while "24:00" fails and "03:30:00" fails with three parts.
    /// </summary>
    private static bool Gecerli(string saat)
    {
        string[] parca = saat.Split(':');
        return parca.Length == 2
            && int.TryParse(parca[0], out int saatDeger) && saatDeger is >= 0 and <= 23
            && int.TryParse(parca[1], out int dakikaDeger) && dakikaDeger is >= 0 and <= 59;
    }
}
