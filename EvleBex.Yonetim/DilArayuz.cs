using EvleBex.Core;

namespace EvleBex.Yonetim;

/// <summary>
/// Yönetim penceresindeki yazıları seçili dile çevirir.
/// </summary>
internal static class DilArayuz
{
    public static void Cevir(Control kok)
    {
        if (!Dil.Cevrili) return; // Çeviri yoksa ağacı gezmeye gerek yok.
        Gez(kok);
    }

    /// <summary>
    /// Walks the whole control tree and replaces each visible text with its translation through
    /// Dil.Al. Run it once per form: a second pass would feed already translated text back in as
    /// the lookup key.
    /// </summary>
    private static void Gez(Control denetim)
    {
        // Sekme başlığı TabControl'üyle birlikte aşağıda çevrilir; ikinci kez çevrilmesin.
        if (!string.IsNullOrEmpty(denetim.Text) && denetim is not TabPage)
            denetim.Text = Dil.Al(denetim.Text);

        if (denetim is ListView lv)
        {
            foreach (ColumnHeader sutun in lv.Columns)
                sutun.Text = Dil.Al(sutun.Text);
            foreach (ListViewGroup grup in lv.Groups)
                grup.Header = Dil.Al(grup.Header!);
        }
        else if (denetim is ComboBox combo)
        {
            // Öğe metinleri çevrilirken seçim korunur.
            int secili = combo.SelectedIndex;
            // Assigning Items[i] can clear or shift the current selection, so the index saved
            // above is restored afterwards. Items that are not strings are left untouched.
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is string s)
                    combo.Items[i] = Dil.Al(s);
            }
            if (secili >= 0 && secili < combo.Items.Count)
                combo.SelectedIndex = secili;
        }
        else if (denetim is TabControl tabs)
        {
            foreach (TabPage sayfa in tabs.TabPages)
                sayfa.Text = Dil.Al(sayfa.Text);
        }

        // Recursion covers nested panels and the contents of tab pages, since a TabControl's pages
        // are also in its Controls.
        foreach (Control cocuk in denetim.Controls)
            Gez(cocuk);
    }
}
