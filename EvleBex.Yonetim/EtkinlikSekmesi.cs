/*
 * Shows per-user activity totals for a chosen period in a grid, and lets an administrator export
 * that period to Excel or close users' open server sessions. Yenile reads the activity report for
 * the range from Donem, merges it with the live session list, and stores each row's user name and
 * open-session flag in the row's Tag. Cell painting, the per-row button, the selection handler and
 * the toolbar close button all read that Tag, so it reflects state only as of the last refresh.
 * Closing goes through OturumlariKapat, which re-reads live sessions, asks Onayla for
 * confirmation, then lets Kapat close them and schedule a delayed refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Oturumlar;
using EvleBex.Core.Rapor;

namespace EvleBex.Yonetim;

/// <summary>
/// Etkinlik sekmesi: Çalışma/Boşta/Kopuk dilimleri, % yüzde, gün, hedef
/// farkı, dönem filtresi ve Excel'e aktarma.
///
/// Oturum kapatma: seçili satırlardaki açık oturumlar kapatılır (birden çok seçilebilir);
/// kendi oturumu da seçildiyse ayrıca onay istenir. Sayı, kapatma sonuçlarından sonra basılır.
/// </summary>
public sealed class EtkinlikSekmesi : UserControl
{
    /// <summary>
    /// Settings passed to every KullaniciDeposu.Ac call and to the Excel report; Yenile also reads
    /// the daily target in minutes from it.
    /// </summary>
    private readonly Ayarlar _ayar;

    /// <summary>Kapat sütununun sabit adı.</summary>
    private const string KapatSutunu = "kapat";

    /// <summary>Hedef yoksa ya da açık oturum yoksa gösterilen metin.</summary>
    private const string YokMetni = "—";

    public EtkinlikSekmesi(Ayarlar ayar)
    {
        _ayar = ayar;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Padding = new Padding(16);
        // Setting the date pickers' values inside Kur already raises their ValueChanged, so Yenile
        // can run before this constructor reaches its own call.
        Kur();
        // Index 1 is not the custom range, so this leaves the pickers and dash hidden.
        OzelGorunurluk();
        Yenile();
    }

    private void Kur()
    {
        _tablo.Dock = DockStyle.Fill;
        _tablo.BackgroundColor = Color.White;
        _tablo.BorderStyle = BorderStyle.None;
        _tablo.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _tablo.RowHeadersVisible = false;
        _tablo.AllowUserToAddRows = false;
        _tablo.AllowUserToDeleteRows = false;
        _tablo.AllowUserToResizeRows = false;
        _tablo.ReadOnly = true;
        // ReadOnly together with programmatic edit mode keeps every cell from being edited by the
        // user.
        _tablo.EditMode = DataGridViewEditMode.EditProgrammatically;
        _tablo.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _tablo.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        // Çoklu seçim: Kapat düğmesi seçili tüm satırları okur.
        _tablo.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _tablo.MultiSelect = true;
        // Keeps the toolbar close button in step with the selection, including the clearing done
        // at the end of Yenile.
        _tablo.SelectionChanged += (_, _) => KapatDugmesiniTazele();
        _tablo.CellClick += HucreyeTiklandi;
        _tablo.CellPainting += HucreCiziliyor;

        // Yenile fills rows positionally, so the order of these ten text columns must match the
        // order of values passed to Rows.Add; the button column after them takes its text from
        // UseColumnTextForButtonValue.
        Sutun("ad", "Kullanıcı", 190);
        Sutun("suan", "Şu an", 90);
        Sutun("calisma", "Çalışma", 100);
        Sutun("bosta", "Boşta", 95);
        Sutun("kopuk", "Kopuk", 95);
        Sutun("verim", "Verim", 65);
        Sutun("gun", "Gün", 50);
        Sutun("hedef", "Hedef", 95);
        Sutun("fark", "Fark", 95);
        Sutun("doluluk", "Doluluk", 70);
        // Oturumu kapat: açık oturumu olmayan satırda hücre boş çizilir ve tıklama bir şey yapmaz.
        _tablo.Columns.Add(new DataGridViewButtonColumn
        {
            Name = KapatSutunu,
            HeaderText = "",
            Text = "Oturumu kapat",
            UseColumnTextForButtonValue = true,
            Width = 130,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            FlatStyle = FlatStyle.Flat
        });

        var ust = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 40,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        ust.Controls.Add(new Label { Text = "Dönem:", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 6, 8, 0) });
        _aralik.DropDownStyle = ComboBoxStyle.DropDownList;
        _aralik.Width = 160;
        _aralik.Items.AddRange(new object[] { "Bugün", "Son 7 gün", "Son 30 gün", "Son 90 gün", "Özel aralık" });
        // Donem and OzelGorunurluk refer to these items by index (0, 2, 3 and 4 = custom), so
        // reordering Items changes their meaning; the handler is attached only after this line, so
        // setting the default does not refresh.
        _aralik.SelectedIndex = 1;
        _aralik.Margin = new Padding(0, 3, 12, 0);
        _aralik.SelectedIndexChanged += (_, _) => { OzelGorunurluk(); Yenile(); };

        // Any change to either picker triggers a refresh, even while they are hidden.
        foreach (var dt in new[] { _bas, _bit })
        {
            dt.Format = DateTimePickerFormat.Short;
            dt.Width = 110;
            dt.Margin = new Padding(0, 3, 0, 0);
            dt.Visible = false;
            dt.ValueChanged += (_, _) => Yenile();
        }
        // Default custom range covers 30 calendar days including today.
        _bas.Value = DateTime.Today.AddDays(-29);
        _bit.Value = DateTime.Today;
        _arasi.Text = "–";
        _arasi.AutoSize = true;
        _arasi.Visible = false;
        _arasi.Margin = new Padding(6, 7, 6, 0);

        var yenile = new Button { Text = "Yenile", Size = new Size(90, 26), FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 3, 0, 0) };
        yenile.Click += (_, _) => Yenile();
        var excel = new Button { Text = "Excel’e aktar", Size = new Size(150, 26), FlatStyle = FlatStyle.Flat,
            Margin = new Padding(12, 3, 0, 0) };
        excel.Click += (_, _) => ExceleAktar();
        _kapat.Text = "Oturumu kapat";
        _kapat.Size = new Size(150, 26);
        _kapat.FlatStyle = FlatStyle.Flat;
        _kapat.Margin = new Padding(12, 3, 0, 0);
        // Starts disabled; KapatDugmesiniTazele enables it once the selection holds a row with an
        // open session.
        _kapat.Enabled = false;
        _kapat.Click += (_, _) => SeciliOturumlariKapat();
        ust.Controls.AddRange(new Control[] { _aralik, _bas, _arasi, _bit, yenile, excel, _kapat });

        _ozet.Dock = DockStyle.Bottom;
        _ozet.Height = 40;
        _ozet.ForeColor = Color.DimGray;
        _ozet.TextAlign = ContentAlignment.MiddleLeft;

        // Adding the Fill grid first and the docked bars afterwards lets the top bar and summary
        // claim their edges before the grid fills the remaining space.
        Controls.Add(_tablo);
        Controls.Add(_ozet);
        Controls.Add(ust);
    }

    /// <summary>
    /// Text columns sort automatically; sorting moves rows together with their Tag, so the close
    /// logic still finds the right user.
    /// </summary>
    private void Sutun(string ad, string baslik, int genislik) =>
        _tablo.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = ad,
            HeaderText = baslik,
            Width = genislik,
            SortMode = DataGridViewColumnSortMode.Automatic
        });

    /// <summary>
    /// Exports the same period the grid shows; cancelling the save dialog returns with nothing
    /// changed, and any exception, including from opening the store, goes to both the summary label
    /// and an error box.
    /// </summary>
    private void ExceleAktar()
    {
        var (bas, bit) = Donem();
        try
        {
            using var depo = KullaniciDeposu.Ac(_ayar);
            var rapor = new KullanimRaporu(_ayar, depo);
            using var kaydet = new SaveFileDialog
            {
                Title = "Kullanım raporunu kaydet",
                Filter = "Excel çalışma kitabı (*.xlsx)|*.xlsx",
                FileName = rapor.DosyaAdi(bas, bit),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                OverwritePrompt = true
            };
            if (kaydet.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            // ExcelYaz returns the number of connection records written, used in both messages.
            var satir = rapor.ExcelYaz(kaydet.FileName, bas, bit);
            _ozet.Text = $"{satir} bağlantı kaydı aktarıldı: {kaydet.FileName}";
            if (MessageBox.Show(this, $"{satir} bağlantı kaydı yazıldı.\n\n{kaydet.FileName}\n\nDosya açılsın mı?",
                    "Excel'e aktar", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // Shell execution opens the workbook with whatever program is associated with
                // .xlsx.
                Process.Start(new ProcessStartInfo { FileName = kaydet.FileName, UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            _ozet.Text = $"Aktarılamadı: {ex.Message}";
            MessageBox.Show(this, ex.Message, "Excel'e aktar", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OzelGorunurluk()
    {
        // Index 4 is "Özel aralık"; only then are the pickers shown.
        var ozel = _aralik.SelectedIndex == 4;
        _bas.Visible = ozel;
        _bit.Visible = ozel;
        _arasi.Visible = ozel;
    }

    /// <summary>
    /// Seçili dönem. Hazır aralıklarda bitiş şimdiki andır;
    /// özel aralıkta bitiş seçilen günün sonuna kadar dahildir.
    /// </summary>
    private (DateTimeOffset Bas, DateTimeOffset Bit) Donem()
    {
        // Custom range: the earlier date becomes the start, so picking dates in reverse still
        // works; e.g. start 10th, end 3rd gives 3rd 00:00 up to the last tick of the 10th.
        if (_aralik.SelectedIndex == 4)
        {
            var bas = (_bas.Value.Date <= _bit.Value.Date ? _bas.Value : _bit.Value).Date;
            var bit = (_bas.Value.Date <= _bit.Value.Date ? _bit.Value : _bas.Value).Date;
            return (new DateTimeOffset(bas), new DateTimeOffset(bit.AddDays(1).AddTicks(-1)));
        }
        // Days subtracted from today's midnight; index 1 and anything unexpected fall to 6. On the
        // 15th, "Son 7 gün" gives the 9th 00:00 up to now, i.e. seven calendar days including
        // today.
        var gun = _aralik.SelectedIndex switch { 0 => 0, 2 => 29, 3 => 89, _ => 6 };
        var simdi = DateTimeOffset.Now;
        return (new DateTimeOffset(DateTime.Today.AddDays(-gun)), simdi);
    }

    private void Yenile()
    {
        var (bas, bit) = Donem();
        // Rows are cleared before reading, so on failure the grid stays empty and only the error
        // text remains.
        _tablo.Rows.Clear();
        try
        {
            using var depo = KullaniciDeposu.Ac(_ayar);
            var satirlar = depo.EtkinlikRaporu(bas, bit);
            var hedef = _ayar.GunlukHedefDakika;
            // Live sessions are read once per refresh; if the server cannot be read this is empty
            // and every row shows the dash.
            var acik = AcikOturumlar();
            foreach (var s in satirlar)
            {
                var durum = DurumMetni(acik, s.Kullanici);
                // A target of zero or less blanks the Hedef, Fark and Doluluk columns with the
                // dash.
                var satir = _tablo.Rows.Add(
                    s.Kullanici,
                    durum,
                    s.CalismaMetni,
                    s.BostaMetni,
                    s.KopukMetni,
                    "%" + s.Yuzde,
                    s.Gun.ToString(),
                    hedef > 0 ? KullaniciDeposu.EtkinlikSatiri.SureMetni(s.Hedef(hedef)) : YokMetni,
                    hedef > 0 ? KullaniciDeposu.EtkinlikSatiri.SureMetni(s.Fark(hedef)) : YokMetni,
                    hedef > 0 ? "%" + s.Doluluk(hedef) : YokMetni);
                // Satırın Tag'i kullanıcı adını ve açık oturumu olup olmadığını tutar; kapat
                // sütunu çizimi ve tıklaması bunu okur.
                _tablo.Rows[satir].Tag = new SatirBilgisi(s.Kullanici, AcikOturumVar: durum != YokMetni);
                // Fark satırlarını görünür uyar.
                if (hedef > 0 && s.Fark(hedef) < 0)
                {
                    // Rows whose difference from the target is negative are drawn in red.
                    _tablo.Rows[satir].DefaultCellStyle.ForeColor = Color.Firebrick;
                }
            }
            // İlk satır kendiliğinden seçili kalmasın diye seçimi temizle.
            _tablo.ClearSelection();
            // Called explicitly so the close button matches the now empty selection.
            KapatDugmesiniTazele();

            var toplamCalisma = satirlar.Sum(s => s.Calisma);
            var toplamBosta = satirlar.Sum(s => s.Bosta);
            var hedefinAltinda = satirlar.Count(s => s.Fark(hedef) < 0);
            // Totals are divided by 60 to show hours; the target is split into hours and minutes,
            // e.g. 450 minutes shows as 7 sa 30 dk.
            _ozet.Text = satirlar.Count == 0
                ? "Bu dönemde kayıt yok. Servis dakikada bir örnek alıyor; yeni kurulumda birikmesi biraz zaman alır."
                : $"{satirlar.Count} kullanıcı  ·  toplam çalışma {toplamCalisma / 60} sa, " +
                  $"boşta {toplamBosta / 60} sa" +
                  (hedef > 0 ? $"  ·  günlük hedef {hedef / 60} sa {hedef % 60} dk, {hedefinAltinda} kullanıcı hedefin altında" : "") +
                  $"  ·  {OturumBekcisiEsigi()} dakikadan uzun hareketsizlik 'boşta' sayılır.";
        }
        catch (Exception ex)
        {
            // Reached when the store cannot be opened or the report cannot be read.
            _ozet.Text = $"Okunamadı: {ex.Message}";
        }
    }

    /// <summary>Boşta sayılma eşiği, dakika.</summary>
    private static int OturumBekcisiEsigi() => OturumBekcisi.CalismaEsigiDakika;

    /// <summary>Sunucudaki açık kullanıcı oturumları (aktif + kopuk), kullanıcı anahtarına göre.</summary>
    private static ILookup<string, OturumBilgisi> AcikOturumlar()
    {
        // Keeps only user sessions and keys them through KullaniciDeposu.Anahtarla, so every
        // lookup must pass names through the same function; a missing key yields an empty
        // sequence.
        try
        {
            return OturumServisi.Listele()
                .Where(o => o.KullaniciOturumu)
                .ToLookup(o => KullaniciDeposu.Anahtarla(o.Kullanici));
        }
        catch (Exception)
        {
            // Sunucu okunamadıysa boş say, asıl okuma (EtkinlikRaporu) ayrı uyarır.
            return Array.Empty<OturumBilgisi>().ToLookup(_ => "");
        }
    }

    /// <summary>Satırın oturum durumu: Açık / Kopuk / aynı anda ikisi de.</summary>
    private static string DurumMetni(ILookup<string, OturumBilgisi> acik, string kullanici)
    {
        // Every state other than Aktif counts as disconnected; e.g. two active and one other gives
        // "Açık (2) + Kopuk", a single other gives "Kopuk".
        var oturumlar = acik[KullaniciDeposu.Anahtarla(kullanici)].ToList();
        if (oturumlar.Count == 0)
        {
            return YokMetni;
        }
        var aktif = oturumlar.Count(o => o.Durum == OturumDurumu.Aktif);
        var kopuk = oturumlar.Count - aktif;
        var metin = aktif > 0 ? (aktif > 1 ? $"Açık ({aktif})" : "Açık") : "";
        if (kopuk > 0)
        {
            metin += (metin.Length > 0 ? " + " : "") + (kopuk > 1 ? $"Kopuk ({kopuk})" : "Kopuk");
        }
        return metin;
    }

    /// <summary>
    /// These controls are created by field initializers, which run before the constructor body, so
    /// Kur can configure them.
    /// </summary>
    private readonly Button _kapat = new();
    private readonly Label _ozet = new();
    private readonly Label _arasi = new();
    private readonly DateTimePicker _bit = new();
    private readonly DateTimePicker _bas = new();
    private readonly ComboBox _aralik = new();
    private readonly DataGridView _tablo = new();

    private void KapatDugmesiniTazele()
    {
        _kapat.Enabled = SeciliAcikOlanlar().Count > 0;
    }

    /// <summary>
    /// Reads the Tag snapshot from the last refresh, not live state, and removes duplicate names;
    /// OturumlariKapat re-checks against the server.
    /// </summary>
    private List<string> SeciliAcikOlanlar() => _tablo.SelectedRows.Cast<DataGridViewRow>()
        .Select(r => r.Tag as SatirBilgisi)
        .Where(s => s is not null && s.AcikOturumVar)
        .Select(s => s!.Ad)
        .Distinct()
        .ToList();

    /// <summary>Açık oturumu olmayan satırda kapat hücresini boş çiz.</summary>
    private void HucreCiziliyor(object? kaynak, DataGridViewCellPaintingEventArgs e)
    {
        // RowIndex is -1 for the header row; cells of other columns are painted normally.
        if (e.RowIndex < 0 || e.ColumnIndex != _tablo.Columns[KapatSutunu]!.Index)
        {
            return;
        }
        if (_tablo.Rows[e.RowIndex].Tag is not SatirBilgisi satir || !satir.AcikOturumVar)
        {
            // Painting only the background and marking the event handled suppresses the button, so
            // rows without an open session show an empty cell.
            e.PaintBackground(e.CellBounds, true);
            e.Handled = true;
        }
    }

    private void HucreyeTiklandi(object? kaynak, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex != _tablo.Columns[KapatSutunu]!.Index)
        {
            return;
        }
        if (_tablo.Rows[e.RowIndex].Tag is not SatirBilgisi satir || !satir.AcikOturumVar)
        {
            return;
        }
        // The per-row button acts on that row's user alone, regardless of which other rows are
        // selected.
        OturumlariKapat([satir.Ad]);
    }

    private void SeciliOturumlariKapat() => OturumlariKapat(SeciliAcikOlanlar());

    /// <summary>
    /// Verilen kullanıcıların o an açık oturumlarının tamamını, onay alındıktan sonra kapatır.
    /// Açık oturumu olmayanlar atlanır.
    /// </summary>
    private void OturumlariKapat(IReadOnlyList<string> adlar)
    {
        // Blank names are dropped and duplicates removed; an empty result returns silently with no
        // dialog.
        var secili = adlar.Where(ad => !string.IsNullOrWhiteSpace(ad)).Distinct().ToList();
        if (secili.Count == 0)
        {
            return;
        }
        // Sessions are re-read because row Tags may be stale; users whose sessions ended since the
        // last refresh are collected as skipped.
        var acik = AcikOturumlar();
        var hedefler = new List<(string Ad, OturumBilgisi Oturum)>();
        var acikOlmayan = new List<string>();
        foreach (var ad in secili)
        {
            var oturumlar = acik[KullaniciDeposu.Anahtarla(ad)].ToList();
            if (oturumlar.Count == 0)
            {
                acikOlmayan.Add(ad);
                continue;
            }
            // Each open session of the user, active or disconnected, becomes a separate target.
            hedefler.AddRange(oturumlar.Select(o => (ad, o)));
        }
        if (hedefler.Count == 0)
        {
            MessageBox.Show("Seçili kullanıcıların şu an açık oturumu yok.\r\n\r\n" +
                            string.Join(", ", acikOlmayan),
                "Oturumu kapat", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Refreshes so the grid stops showing sessions that are no longer open.
            Yenile();
            return;
        }
        if (!Onayla(hedefler, acikOlmayan))
        {
            return;
        }
        Kapat(hedefler);
    }

    /// <summary>Onay ister; kendi oturumu da seçildiyse ikinci bir onay ister.</summary>
    private bool Onayla(List<(string Ad, OturumBilgisi Oturum)> hedefler, List<string> oturumsuz)
    {
        // Lists each target session with its id and whether it is active or disconnected.
        var satirlar = string.Join("\r\n", hedefler.Select(
            h => $"   • {h.Ad}  (oturum {h.Oturum.Kimlik}, {(h.Oturum.Durum == OturumDurumu.Aktif ? "açık" : "kopuk")})"));
        var metin = $"{hedefler.Count} oturum kapatılacak:\r\n\r\n{satirlar}\r\n\r\n" +
                    "Kullanıcıların kaydedilmemiş çalışmaları kaybolur.";
        if (oturumsuz.Count > 0)
        {
            metin += "\r\n\r\nAçık oturumu olmayanlar atlanacak: " + string.Join(", ", oturumsuz);
        }
        // The default button is No, so pressing Enter cancels.
        if (MessageBox.Show(metin + "\r\n\r\nDevam edilsin mi?", "Oturumu kapat",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) !=
            DialogResult.Yes)
        {
            return false;
        }
        var kendi = BuOturum();
        // Compares session ids with this process's Windows session; the second prompt appears only
        // when that session is among the targets, and an unreadable id skips it.
        return kendi is null || !hedefler.Any(h => h.Oturum.Kimlik == kendi.Value) ||
               MessageBox.Show(
                   "Seçimde KENDİ oturumunuz da var; onaylarsanız bu ekran kapanır ve sunucudan çıkarsınız.\r\n\r\nDevam edilsin mi?",
                   "Kendi oturumunuz", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                   MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    private void Kapat(List<(string Ad, OturumBilgisi Oturum)> hedefler)
    {
        var kapatilan = 0;
        var sorunlar = new List<string>();
        var kendi = BuOturum();
        // Kendi oturumumuz en sona bırakılır; önce diğerleri kapatılır.
        foreach (var (ad, oturum) in hedefler.OrderBy(h => h.Oturum.Kimlik == kendi ? 1 : 0).ToList())
        {
            try
            {
                // A false result and an exception are both recorded per session, and the loop
                // continues with the rest.
                if (OturumServisi.Kapat(oturum.Kimlik))
                {
                    kapatilan++;
                    // Only successful closes are written to the event log.
                    OlayYaz(ad, oturum.Kimlik);
                }
                else
                {
                    sorunlar.Add($"{ad} (oturum {oturum.Kimlik})");
                }
            }
            catch (Exception ex)
            {
                sorunlar.Add($"{ad}: {ex.Message}");
            }
        }
        // Sonucu bildir, ardından kısa bir gecikmeyle tabloyu yenile.
        var baslik = $"{kapatilan} oturum kapatıldı.";
        if (sorunlar.Count > 0)
        {
            baslik += "\r\n\r\nKapatılamayanlar:\r\n   " + string.Join("\r\n   ", sorunlar);
        }
        MessageBox.Show(baslik, "Oturumu kapat", MessageBoxButtons.OK,
            sorunlar.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

        // The 1.5 second delay gives the server time to reflect the closes; the handler stops and
        // disposes the timer so it fires once, and skips the refresh if this control was disposed
        // meanwhile.
        var gecikme = new System.Windows.Forms.Timer { Interval = 1500 };
        gecikme.Tick += (_, _) => { gecikme.Stop(); gecikme.Dispose(); if (!IsDisposed) { Yenile(); } };
        gecikme.Start();
    }

    /// <summary>Kapatılan oturumu olay günlüğüne yazar; hata olursa yutulur.</summary>
    private void OlayYaz(string kullanici, uint oturum)
    {
        try
        {
            using var depo = KullaniciDeposu.Ac(_ayar);
            // Writes the event under the "engellendi" type with the closed session id in the
            // message text.
            depo.OlayYaz(kullanici, null, "engellendi", $"Yonetim ekranindan oturum kapatildi (oturum {oturum}).");
        }
        catch (Exception)
        {
            // Günlük kaydı eksik kalabilir; kapatma zaten yapıldı.
        }
    }

    /// <summary>Bu işlemin Windows oturum kimliği; okunamazsa null.</summary>
    private static uint? BuOturum()
    {
        try
        {
            using var islem = Process.GetCurrentProcess();
            // SessionId of the current process, cast to match the session ids used by
            // OturumServisi.
            return (uint)islem.SessionId;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Stored in each grid row's Tag by Yenile and read by the painting, click and selection
    /// handlers.
    /// </summary>
    private sealed record SatirBilgisi(string Ad, bool AcikOturumVar);
}
