using System.IO.Compression;
using System.Xml.Linq;
using EvleBex.Core.Rapor;
using Xunit;

namespace EvleBex.Tests;

public class RaporTestleri
{
    [Fact]
    public void ExcelDosyasiZipOlarakOkunur()
    {
        var yol = Path.Combine(Gecici.Klasor(), "rapor.xlsx");
        // There are 28 columns, so the second sheet's letters run past Z to AA and AB. Skip(25)
        // starts at the 26th cell, Z1.
        var genis = Enumerable.Range(0, 28).Select(i => i.ToString()).ToArray();
        // The first sheet name loses the characters Excel forbids in sheet names, and the
        // 40-character name is cut to Excel's 31-character limit (checked below).
        ExcelYazici.Yaz(yol,
        [
            new("Ozet/2024:[1]", [["2024", "Ad"], ["42.5", "a<b & 'c\" \u0001x"], [null!, "-3"], ["12,5", "(5)"]]),
            new(new string('u', 40), [genis]),
        ]);

        using var zip = new ZipArchive(File.OpenRead(yol));
        XDocument Oku(string ad) { using var s = zip.GetEntry(ad)!.Open(); return XDocument.Load(s); }
        Assert.Equal(["[Content_Types].xml", "_rels/.rels", "xl/workbook.xml", "xl/_rels/workbook.xml.rels", "xl/worksheets/sheet1.xml", "xl/worksheets/sheet2.xml"],
            zip.Entries.Select(e => e.FullName));
        XNamespace m = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        Assert.Equal(2, Oku("[Content_Types].xml").Root!.Elements().Count(e => (string?)e.Attribute("PartName") is { } p && p.StartsWith("/xl/worksheets/")));
        Assert.Equal(["Ozet20241", new string('u', 31)], Oku("xl/workbook.xml").Descendants(m + "sheet").Select(s => (string)s.Attribute("name")!));
        Assert.Equal(2, Oku("xl/_rels/workbook.xml.rels").Root!.Elements().Count());

        var hucreler = Oku("xl/worksheets/sheet1.xml").Descendants(m + "c")
            .ToDictionary(c => (string)c.Attribute("r")!, c => ((string?)c.Attribute("t"), c.Value));
        Assert.Equal(("inlineStr", "2024"), hucreler["A1"]);
        Assert.Equal((null, "42.5"), hucreler["A2"]);
        // U+0001 is not allowed in XML 1.0, so it is dropped rather than escaped. The markup
        // characters come back unchanged after the XML round trip.
        Assert.Equal(("inlineStr", "a<b & 'c\" x"), hucreler["B2"]);
        // A null cell is still written, as an empty inline string.
        Assert.Equal(("inlineStr", ""), hucreler["A3"]);
        Assert.Equal((null, "-3"), hucreler["B3"]);
        // Virgullu ondalik ve parantez sayiya cevrilmez (125 ya da -5 olurdu), metin kalir.
        Assert.Equal([("inlineStr", "12,5"), ("inlineStr", "(5)")], [hucreler["A4"], hucreler["B4"]]);
        var ikinci = Oku("xl/worksheets/sheet2.xml").Descendants(m + "c").Select(c => (string)c.Attribute("r")!).ToList();
        Assert.Equal(["Z1", "AA1", "AB1"], ikinci.Skip(25));

        // A workbook with no sheets is refused.
        Assert.Throws<ArgumentException>(() => ExcelYazici.Yaz(yol, []));
        Directory.Delete(Path.GetDirectoryName(yol)!, true);
    }
}
