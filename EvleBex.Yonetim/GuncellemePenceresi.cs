/*
 * Shows a fixed dialog with no close box, containing a version heading, a stage label and a
 * progress bar, and updates them from GuncellemeIlerleme reports. The constructor stacks the
 * controls in a one-column TableLayoutPanel and translates them once they are all in place. Bildir
 * may be called from any thread: it re-posts itself to the UI thread, shows the report's text, and
 * uses a percentage bar only for the "indiriliyor" stage, with an indeterminate marquee for every
 * other stage.
 */
using EvleBex.Core;
using EvleBex.Core.Guncelleme;

namespace EvleBex.Yonetim;

/// <summary>
/// İndirme ve kurulum ilerlemesini gösterir.
///
/// İlerleme çubuğu indirme dışındaki aşamalarda marquee'ye döner.
/// </summary>
public sealed class GuncellemePenceresi : Form
{
    private readonly ProgressBar _cubuk = new();
    private readonly Label _asama = new();
    private readonly Label _bilgi = new();

    public GuncellemePenceresi(string surum)
    {
        Text = "Güncelleme";
        ClientSize = new Size(440, 150);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ControlBox = false;          // indirme ortasında kapatılmasın
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;

        var duzen = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(18),
        };

        _bilgi.Text = Dil.Al("Sürüm {0} kuruluyor.", surum);
        _bilgi.AutoSize = true;
        _bilgi.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        _bilgi.Margin = new Padding(0, 0, 0, 12);

        _asama.Text = "Başlatılıyor…";
        _asama.AutoSize = true;
        // Width 400 with height 0 lets the auto-sized label wrap at 400 px and grow downward as
        // long stage texts arrive.
        _asama.MaximumSize = new Size(400, 0);
        _asama.Margin = new Padding(0, 0, 0, 8);

        _cubuk.Width = 400;
        _cubuk.Height = 22;
        _cubuk.Minimum = 0;
        _cubuk.Maximum = 100;
        _cubuk.Style = ProgressBarStyle.Continuous;
        _cubuk.Margin = new Padding(0, 0, 0, 10);

        var not = new Label
        {
            Text = "Kurulum sırasında servis kısa süre durur; kullanıcı kayıtları ve ayarlar korunur.",
            ForeColor = Color.Gray,
            AutoSize = true,
            MaximumSize = new Size(400, 0),
        };

        duzen.Controls.Add(_bilgi);
        duzen.Controls.Add(_asama);
        duzen.Controls.Add(_cubuk);
        duzen.Controls.Add(not);
        Controls.Add(duzen);

        // Must run after every control is added, because translation walks only the controls
        // present at that moment; stage texts that Bildir assigns later are shown as given.
        DilArayuz.Cevir(this);
    }

    /// <summary>
    /// Bildirimler arka iş parçacığından gelebilir; çizim arayüz iş parçacığında yapılır.
    /// </summary>
    public void Bildir(GuncellemeIlerleme ilerleme)
    {
        if (InvokeRequired)
        {
            // BeginInvoke queues the call without waiting, so the reporting thread is not blocked;
            // on the UI thread InvokeRequired is false and the update runs.
            BeginInvoke(new Action(() => Bildir(ilerleme)));
            return;
        }

        _asama.Text = ilerleme.Metin;

        if (ilerleme.Asama == "indiriliyor")
        {
            _cubuk.Style = ProgressBarStyle.Continuous;
            // Assigning a value outside Minimum..Maximum throws, so the percentage is clamped: 105
            // becomes 100 and -3 becomes 0.
            _cubuk.Value = Math.Clamp(ilerleme.Yuzde, 0, 100);
        }
        else
        {
            // Marquee ignores Value and just scrolls; a lower MarqueeAnimationSpeed scrolls
            // faster.
            _cubuk.Style = ProgressBarStyle.Marquee;
            _cubuk.MarqueeAnimationSpeed = 30;
        }
    }
}
