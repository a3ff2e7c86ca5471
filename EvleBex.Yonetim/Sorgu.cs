/*
 * Builds a modal one-field input dialog on the spot and returns the trimmed entry. It returns null
 * when the user cancels or enters only whitespace. The form is disposed when the method returns,
 * after the text has been read.
 */
namespace EvleBex.Yonetim;

/// <summary>
/// Form üzerine tek alanlı küçük sorgu.
/// </summary>
public static class Sorgu
{
    public static string? Metin(string baslik, string mesaj, string varsayilan = "", bool buyukHarf = false)
    {
        using var f = new Form
        {
            Text = baslik,
            ClientSize = new Size(460, 140),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            BackColor = Color.White,
            Font = new Font("Segoe UI", 9.5f),
        };

        var etiket = new Label { Text = mesaj, AutoSize = true, Location = new Point(14, 16) };
        var kutu = new TextBox
        {
            Text = varsayilan,
            Location = new Point(14, 48),
            Width = 430,
            CharacterCasing = buyukHarf ? CharacterCasing.Upper : CharacterCasing.Normal,
        };
        var tamam = new Button
        {
            Text = "Tamam", DialogResult = DialogResult.OK,
            Location = new Point(264, 92), Width = 90, FlatStyle = FlatStyle.Flat,
        };
        var vazgec = new Button
        {
            Text = "Vazgeç", DialogResult = DialogResult.Cancel,
            Location = new Point(360, 92), Width = 90, FlatStyle = FlatStyle.Flat,
        };

        f.Controls.AddRange(new Control[] { etiket, kutu, tamam, vazgec });
        f.AcceptButton = tamam;
        f.CancelButton = vazgec;

        // Trimming happens before the check, so "  ab " returns "ab", while "   " returns null
        // even after OK.
        return f.ShowDialog() == DialogResult.OK && kutu.Text.Trim().Length > 0
            ? kutu.Text.Trim()
            : null;
    }
}
