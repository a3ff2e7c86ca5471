using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;

namespace EvleBex.Core.Rapor;

/// <summary>
/// Dönem + kullanıcı bazında toplam bağlantı ve çalışma süresi Excel'e — satırlar
/// <see cref="KullaniciDeposu.Oturumlar"/>'tan gelir. Denetim için .xlsx üretiyoruz
/// (biçimlendirme yok).
/// </summary>
public sealed class KullanimRaporu
{
    private readonly Ayarlar _ayar;
    private readonly KullaniciDeposu _depo;

    public KullanimRaporu(Ayarlar ayar, KullaniciDeposu depo)
    {
        _ayar = ayar;
        _depo = depo;
    }

    /// <summary>Kullanıcı toplamı + oturumlar + günlük döküm Excel'e; oturum sayısını döner.</summary>
    public int ExcelYaz(string yol, DateTimeOffset baslangic, DateTimeOffset bitis)
    {
        // The count returned is this list's count, the same rows that make up the connection
        // sheet.
        var oturumlar = _depo.Oturumlar(baslangic, bitis);

        var hedef = _ayar.GunlukHedefDakika;

        // Birinci sayfa — kullanıcı başına toplamlar.
        var ozet = new List<string[]>
        {
            new[] { "Kullanıcı", "İlk giriş", "Son çıkış", "Bağlı (dk)", "Çalışma (dk)", "Boşta (dk)", "Kopuk (dk)", "Oturum", "Verim %", "Gün", "Hedef (dk)", "Fark (dk)" },
        };
        // Groups are ordered by the default string comparer for the current culture.
        foreach (var kullanici in oturumlar.GroupBy(o => o.Kullanici).OrderBy(g => g.Key))
        {
            var bagli = kullanici.Sum(o => o.BagliDakika);
            var calisma = kullanici.Sum(o => o.Calisma);
            var bosta = kullanici.Sum(o => o.Bosta);
            // Days are counted by the calendar date of each session's start, so a session that
            // passes midnight counts only for its start day.
            var gunSayisi = kullanici.Select(o => o.Baslangic.Date).Distinct().Count();
            ozet.Add(new[]
            {
                kullanici.Key,
                kullanici.Min(o => o.Baslangic).ToString("dd.MM.yyyy HH:mm"),
                kullanici.Max(o => o.Bitis ?? o.Baslangic).ToString("dd.MM.yyyy HH:mm"),
                bagli.ToString(),
                calisma.ToString(),
                bosta.ToString(),
                kullanici.Sum(o => o.Kopuk).ToString(),
                kullanici.Count().ToString(),
                // Verim = çalışma + boşta süresinin ne kadarı çalışma.
                (calisma + bosta > 0 ? calisma * 100 / (calisma + bosta) : 0).ToString(),
                gunSayisi.ToString(),
                // Hedef: gün sayısı × günlük hedef; fark: çalışmanın hedefe göre artısı/eksisi.
                hedef > 0 ? (gunSayisi * hedef).ToString() : "",
                hedef > 0 ? (calisma - gunSayisi * hedef).ToString() : "",
            });
        }

        // İkinci sayfa — her bağlantı ayrı satır.
        var sayfa = new List<string[]>
        {
            new[] { "Kullanıcı", "Giriş", "Çıkış", "Bağlı (dk)", "Çalışma (dk)", "Boşta (dk)", "Kopuk (dk)" },
        };
        foreach (var o in oturumlar)
            sayfa.Add(new[]
            {
                o.Kullanici,
                o.Baslangic.ToString("dd.MM.yyyy HH:mm"),
                o.Bitis?.ToString("dd.MM.yyyy HH:mm") ?? "(açık)",
                o.BagliDakika.ToString(),
                o.Calisma.ToString(),
                o.Bosta.ToString(),
                o.Kopuk.ToString(),
            });

        // This reads the same setting as hedef above. The summary and daily sheets always use the
        // same target only as long as the setting is not changed during the call.
        var gunlukHedef = _ayar.GunlukHedefDakika;

        // Üçüncü sayfa — gün × kullanıcı; hedef tanımlıysa hedef, fark ve durum sütunları eklenir.
        var gunluk = new List<string[]>
        {
            gunlukHedef > 0
                ? new[] { "Gün", "Kullanıcı", "Çalışma (dk)", "Boşta (dk)", "Kopuk (dk)", "Hedef (dk)", "Fark (dk)", "Durum" }
                : new[] { "Gün", "Kullanıcı", "Çalışma (dk)", "Boşta (dk)", "Kopuk (dk)" },
        };
        // Daily rows come from a separate store query, so their totals need not match the session
        // rows for the same period.
        foreach (var g in _depo.EtkinlikGunluk(baslangic, bitis))
        {
            // Every data row has as many columns as the header chosen above.
            var satir = new List<string> { g.Gun, g.Kullanici, g.Calisma.ToString(), g.Bosta.ToString(), g.Kopuk.ToString() };
            if (gunlukHedef > 0)
            {
                satir.Add(gunlukHedef.ToString());
                satir.Add(g.Fark(gunlukHedef).ToString());
                satir.Add(g.Eksik(gunlukHedef) ? "eksik" : "tamam");
            }
            gunluk.Add(satir.ToArray());
        }

        // Birinci sayfa en önde, çünkü dosya açılınca denetçi ilk burayı görür.
        ExcelYazici.Yaz(yol,
        [
            new ExcelYazici.Sayfa("Özet", ozet),
            new ExcelYazici.Sayfa("Günlük", gunluk),
            new ExcelYazici.Sayfa("Bağlantılar", sayfa),
        ]);
        // Only the number of sessions is returned; daily and summary rows are not counted.
        return oturumlar.Count;
    }

    /// <summary>Dosya adı (sunucu adının harfleri + dönem).</summary>
    public string DosyaAdi(DateTimeOffset baslangic, DateTimeOffset bitis)
    {
        // Characters such as '.' or '-' are dropped from the server name, so the file name stays
        // valid. A name with no letters or digits gives a name starting with "-kullanim".
        var gecerli = new string(_ayar.SunucuAdi.Where(char.IsLetterOrDigit).ToArray());
        // A single day's report carries one date; otherwise the name shows both ends of the
        // period.
        return baslangic.Date == bitis.Date
            ? $"{gecerli}-kullanim-{baslangic:yyyy-MM-dd}.xlsx"
            : $"{gecerli}-kullanim-{baslangic:yyyy-MM-dd}_{bitis:yyyy-MM-dd}.xlsx";
    }
}
