using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace EvleBex.Core.Rapor;

/// <summary>
/// .xlsx üretir — bir Excel kütüphanesi gelmesin diye elle. .xlsx aslında bir zip
/// dosyası: içinde tabloyu anlatan birkaç XML.
///
/// Biçimlendirme yok (koyu başlık, renk, sütun genişliği). Sayı gibi görünen hücreler
/// sayı olarak yazılır, geri kalanı metin.
/// </summary>
public static class ExcelYazici
{
    /// <summary>Bir sayfanın adı + hücreleri. Satır satır (ilk satır başlıklar).</summary>
    public sealed record Sayfa(string Ad, IReadOnlyList<string[]> Satirlar);

    /// <summary>
    /// Writes an .xlsx at the path, overwriting any existing file. Sheet i (0-based) becomes part
    /// sheet{i+1}.xml with relationship rId{i+1}, so the content types, workbook and relationship
    /// loops must all count the same way.
    /// </summary>
    public static void Yaz(string yol, IReadOnlyList<Sayfa> sayfalar)
    {
        // A workbook with no sheets is not a valid package, so refuse it before the file is
        // created.
        if (sayfalar.Count == 0) throw new ArgumentException("En az bir sayfa gerekli.", nameof(sayfalar));

        using var dosya = File.Create(yol);
        // The archive must be disposed before the file stream, which the reverse order of the
        // using declarations ensures; otherwise the zip central directory is never written.
        using var zip = new ZipArchive(dosya, ZipArchiveMode.Create);

        Ekle(zip, "[Content_Types].xml", IcerikTurleri(sayfalar.Count));
        Ekle(zip, "_rels/.rels", KokIliski());
        Ekle(zip, "xl/workbook.xml", Kitap(sayfalar));
        Ekle(zip, "xl/_rels/workbook.xml.rels", KitapIliski(sayfalar.Count));
        for (var i = 0; i < sayfalar.Count; i++)
            Ekle(zip, $"xl/worksheets/sheet{i + 1}.xml", SayfaXml(sayfalar[i]));
    }

    private static void Ekle(ZipArchive zip, string ad, string icerik)
    {
        using var akis = zip.CreateEntry(ad, CompressionLevel.Optimal).Open();
        // No byte order mark, because the XML declarations already state UTF-8.
        using var yaz = new StreamWriter(akis, new UTF8Encoding(false)); // BOM yok
        yaz.Write(icerik);
    }

    // ---- paket iskeleti (Open XML paketinin istediği parçalar) ----

    private static string IcerikTurleri(int sayfaAdedi)
    {
        var s = new StringBuilder(
            """
            <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
            <Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">
            <Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>
            <Default Extension="xml" ContentType="application/xml"/>
            <Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/>
            """);
        // Each worksheet part needs its own Override; without one the part has no content type and
        // the package does not open.
        for (var i = 1; i <= sayfaAdedi; i++)
            s.Append($"""<Override PartName="/xl/worksheets/sheet{i}.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/>""");
        s.Append("</Types>");
        return s.ToString();
    }

    private static string KokIliski() => """
        <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
        <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
        <Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="xl/workbook.xml"/>
        </Relationships>
        """;

    private static string Kitap(IReadOnlyList<Sayfa> sayfalar)
    {
        var s = new StringBuilder("""
            <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
            <workbook xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"
                      xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships">
            <sheets>
            """);
        for (var i = 0; i < sayfalar.Count; i++)
            s.Append($"""<sheet name="{Kac(SayfaAdi(sayfalar[i].Ad))}" sheetId="{i + 1}" r:id="rId{i + 1}"/>""");
        s.Append("</sheets></workbook>");
        return s.ToString();
    }

    private static string KitapIliski(int sayfaAdedi)
    {
        var s = new StringBuilder("""
            <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
            <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
            """);
        // Ids rId1..rIdN here must match the r:id values written in the workbook.
        for (var i = 1; i <= sayfaAdedi; i++)
            s.Append($"""<Relationship Id="rId{i}" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet" Target="worksheets/sheet{i}.xml"/>""");
        s.Append("</Relationships>");
        return s.ToString();
    }

    // ---- asıl iş ----

    private static string SayfaXml(Sayfa sayfa)
    {
        var s = new StringBuilder("""
            <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
            <worksheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"><sheetData>
            """);
        for (var r = 0; r < sayfa.Satirlar.Count; r++)
        {
            var satir = sayfa.Satirlar[r];
            // Row and cell references are 1-based: r = 0, c = 2 gives "C1".
            s.Append($"<row r=\"{r + 1}\">");
            for (var c = 0; c < satir.Length; c++)
            {
                // A null cell is written as empty text.
                var metin = satir[c] ?? "";
                var refr = Sutun(c) + (r + 1);
                // Sayı gibi görünüyorsa sayı yaz — Excel onu toplayıp işler. Başlık satırı
                // hep metin kalsın diye ilk satırda bakmıyoruz. Binlik ayırıcı ve parantez sayı
                // sayılmaz: "12,5" 125, "(5)" -5 olurdu; onlar metin kalır.
                if (r > 0 && double.TryParse(metin, NumberStyles.Float, CultureInfo.InvariantCulture, out var sayi))
                    s.Append($"<c r=\"{refr}\"><v>{sayi.ToString(CultureInfo.InvariantCulture)}</v></c>");
                else
                    // inlineStr: ayrı bir sharedStrings dosyası yok, yazının kendisi içeride.
                    s.Append($"<c r=\"{refr}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{Kac(metin)}</t></is></c>");
            }
            s.Append("</row>");
        }
        s.Append("</sheetData></worksheet>");
        return s.ToString();
    }

    /// <summary>0 → A, 25 → Z, 26 → AA …</summary>
    private static string Sutun(int sira)
    {
        // This is bijective base-26 with no zero digit. The decrement before each step makes 26
        // become "AA" rather than "BA". Example: 27 → 28 → 27 gives 'B', 1 → 0 gives 'A', so the
        // result is "AB".
        var ad = "";
        sira++;
        while (sira > 0)
        {
            sira--;
            ad = (char)('A' + sira % 26) + ad;
            sira /= 26;
        }
        return ad;
    }

    /// <summary>Excel sayfa adına şunları kabul etmiyor: [ ] : * ? / \ — ve en fazla 31 karakter.</summary>
    private static string SayfaAdi(string ad)
    {
        // Sheet names are not made unique here. Two names that become the same after trimming give
        // a workbook Excel rejects. An all-invalid name becomes empty.
        var temiz = new string(ad.Where(c => "[]:*?/\\".Contains(c) == false).ToArray());
        return temiz.Length <= 31 ? temiz : temiz[..31];
    }

    /// <summary>
    /// Metni XML'e yazmadan önce kaçır: &amp; &lt; &gt; " ' varlıklara çevrilir. XML 1.0'ın
    /// izin vermediği denetim karakterleri (sekme ve satır sonları dışında) atlanır.
    /// </summary>
    private static string Kac(string metin)
    {
        var s = new StringBuilder(metin.Length);
        foreach (var c in metin)
        {
            // Surrogate pairs pass through unchanged, one char at a time, so characters outside
            // the BMP are kept.
            if (c < 0x20 && c is not ('\t' or '\n' or '\r')) continue; // XML 1.0'da geçersiz, atla
            s.Append(c switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&apos;",
                _ => c.ToString(),
            });
        }
        return s.ToString();
    }
}
