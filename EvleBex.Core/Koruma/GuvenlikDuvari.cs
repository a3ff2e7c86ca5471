/*
 * Keeps one inbound block rule in Windows Firewall, found by its fixed name, in step with a list
 * of blocked addresses, and can read that rule's addresses back. Every change goes through netsh,
 * and failures are reported to the supplied log callback.
 */
using System.Net;

namespace EvleBex.Core.Koruma;

/// <summary>Engellenen kaynaklar için Windows Güvenlik Duvarı kuralı.</summary>
public class GuvenlikDuvari(Action<string> gunluk)
{
    public const string KuralAdi = "EvleBex - engellenen adresler";

    private readonly Action<string> _gunluk = gunluk;

    /// <summary>
    /// Engelli kaynakları yazar. Liste boşsa kuralı söker.
    /// </summary>
    public virtual bool Esitle(IReadOnlyList<string> adresler)
    {
        // An empty list removes the rule rather than writing one with no remote addresses, and the
        // method returns true whether or not the delete worked.
        if (adresler.Count == 0)
        {
            Sil();
            return true;
        }

        // Only strings that parse as IP addresses are joined, comma-separated, into the remoteip
        // value; other entries are dropped without notice.
        var hedefler = string.Join(",", adresler.Where(a => IPAddress.TryParse(a, out _)));
        // Önce güncellemeyi dene; kural henüz yoksa ekle.
        if (Calistir($"advfirewall firewall set rule name=\"{KuralAdi}\" new remoteip={hedefler}"))
            return true;
        // Reached when the update fails, as it does when no rule with this name exists yet; the
        // add creates an inbound block rule with the same name and addresses.
        var ok = Calistir($"advfirewall firewall add rule name=\"{KuralAdi}\" dir=in action=block " +
                          $"remoteip={hedefler} description=\"EvleBex kaba kuvvet korumasi\"");
        if (!ok)
            _gunluk("Guvenlik duvari kurali yazilamadi; engel listesi uygulanamadi.");
        return ok;
    }

    public virtual void Sil() =>
        Calistir($"advfirewall firewall delete rule name=\"{KuralAdi}\"");

    /// <summary>Kuralın mevcut içeriğini okur.</summary>
    public IReadOnlyList<string> Okunanlar()
    {
        var cikti = CiktiAl($"advfirewall firewall show rule name=\"{KuralAdi}\"");
        var sonuc = new List<string>();
        foreach (var satir in cikti.Split('\n'))
        {
            var s = satir.Trim();
            var ikiNokta = s.IndexOf(':');
            if (ikiNokta > 0 && s.Contains("IP", StringComparison.OrdinalIgnoreCase))
                foreach (var parca in s[(ikiNokta + 1)..].Split(',').Select(p => p.Trim()))
                {
                    var adres = parca.Replace("/32", "").Trim();
                    // Keeps only pieces that contain both a digit and a dot, so words without an
                    // IPv4 shape are skipped.
                    if (adres.Length > 0 && adres.Any(char.IsDigit) && adres.Contains('.'))
                        sonuc.Add(adres);
                }
        }
        return sonuc;
    }

    private bool Calistir(string arguman) => Netsh.Calistir(arguman, _gunluk);

    private string CiktiAl(string arguman) => Netsh.CiktiAl(arguman, _gunluk);
}
