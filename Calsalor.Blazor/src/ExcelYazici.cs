using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SS = DocumentFormat.OpenXml.Spreadsheet;

namespace Calsalor.Blazor;

/// <summary>
/// Liste verisini xlsx olarak üretir. Dış bağımlılık (ClosedXML vb.) eklenmez,
/// OpenXml paketi kullanılır.
/// Biçimli raporda sayı hücresi inline string değil, sayısal hücre olarak yazılır; metin inline
/// string (sharedStrings.xml'siz, tek sayfalık kaba rapor dosyalarında yeterli).
/// </summary>
public static class ExcelYazici
{
    /// <summary>Başlık satırı + veri satırları — tek sayfa, adı <paramref name="sayfa"/>.</summary>
    public static byte[] Yaz(string sayfa, IReadOnlyList<string> basliklar,
                              IReadOnlyList<string[]> satirlar)
    {
        using var ms = new MemoryStream();
        using (var doc = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
        {
            WorkbookPart wbPart = doc.AddWorkbookPart();
            wbPart.Workbook = new Workbook();

            WorksheetPart wsPart = wbPart.AddNewPart<WorksheetPart>();
            var sheetData = new SheetData();
            wsPart.Worksheet = new Worksheet(sheetData);

            // Excel sayfa adı 31 karakteri geçemez.
            wbPart.Workbook.AppendChild(new Sheets()).Append(new SS.Sheet
            {
                Id = wbPart.GetIdOfPart(wsPart),
                SheetId = 1,
                Name = SayfaAdi(sayfa),
            });

            var baslikRow = new Row();
            foreach (string b in basliklar)
                baslikRow.Append(Hucre(b));
            sheetData.Append(baslikRow);

            foreach (string[] satir in satirlar)
            {
                var row = new Row();
                foreach (string hucre in satir)
                    row.Append(Hucre(hucre));
                sheetData.Append(row);
            }

            wbPart.Workbook.Save();
        }
        return ms.ToArray();
    }

    private static string SayfaAdi(string s)
        => s.Length <= 28 ? s : s[..28];

    private static Cell Hucre(string s)
        => new()
        {
            DataType = CellValues.InlineString,
            InlineString = new InlineString(new Text(s ?? "")),
        };

    /// <summary>Ekran raporu Excel'e biçimli aktarılır — grup başlığı, grup
    /// toplamı ve genel toplam satırları da basılır; sayısal değerler sayı hücresi
    /// olarak yazılır. Kolon başlıkları tepeye, kalın ve altı çizgili satır
    /// olarak.</summary>
    public static byte[] YazFormatli(string sayfa,
                                      IReadOnlyList<(string Ad, bool Sayisal)> kolonlar,
                                      IReadOnlyList<ExcelSatir> satirlar)
    {
        using var ms = new MemoryStream();
        using (var doc = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
        {
            WorkbookPart wbPart = doc.AddWorkbookPart();
            wbPart.Workbook = new Workbook();

            // Stiller — fontId / fillId / borderId indisleriyle biçim verilir:
            //   0 normal, 1 başlık, 2 grup başlığı, 3 sayısal, 4 grup toplamı,
            //   5 grup toplamının sayısalı, 6 genel toplam, 7 genel toplamın sayısalı,
            //   8 grup başlığının sayısalı.
            WorkbookStylesPart stilPart = wbPart.AddNewPart<WorkbookStylesPart>();
            stilPart.Stylesheet = StilTablosu();
            stilPart.Stylesheet.Save();

            WorksheetPart wsPart = wbPart.AddNewPart<WorksheetPart>();
            var sheetData = new SheetData();
            var ws = new Worksheet();

            var cols = new Columns();
            for (int i = 0; i < kolonlar.Count; i++)
                cols.Append(new SS.Column
                {
                    Min = (uint)(i + 1),
                    Max = (uint)(i + 1),
                    Width = i == 0 ? 34 : (kolonlar[i].Sayisal ? 14 : 24),
                    CustomWidth = true,
                });
            ws.Append(cols);
            ws.Append(sheetData);

            wsPart.Worksheet = ws;
            wbPart.Workbook.AppendChild(new Sheets()).Append(new SS.Sheet
            {
                Id = wbPart.GetIdOfPart(wsPart),
                SheetId = 1,
                Name = SayfaAdi(sayfa),
            });

            var baslikRow = new Row();
            foreach ((string ad, _) in kolonlar)
                baslikRow.Append(StilliMetin(ad, 1));
            sheetData.Append(baslikRow);

            foreach (ExcelSatir satir in satirlar)
            {
                (uint satirStil, uint sayisalStil) = satir.Tip switch
                {
                    ExcelSatirTipi.GrupBaslik => (2u, 8u),
                    ExcelSatirTipi.GrupToplam => (4u, 5u),
                    ExcelSatirTipi.GenelToplam => (6u, 7u),
                    _ => (0u, 3u),
                };

                var row = new Row();
                foreach (ExcelHucre h in satir.Hucreler)
                    row.Append(h.Sayi is { } sd
                        ? StilliSayi(sd, sayisalStil)
                        : StilliMetin(h.Metin, satirStil));
                sheetData.Append(row);
            }

            wbPart.Workbook.Save();
        }
        return ms.ToArray();
    }

    private static Cell StilliMetin(string s, uint stil)
        => new()
        {
            DataType = CellValues.InlineString,
            InlineString = new InlineString(new Text(s ?? "")),
            StyleIndex = stil,
        };

    private static Cell StilliSayi(decimal d, uint stil)
        => new()
        {
            CellValue = new CellValue(d.ToString(CultureInfo.InvariantCulture)),
            StyleIndex = stil,
        };

    private static Stylesheet StilTablosu()
        => new(
            new Fonts(new Font(), new Font(new Bold())) { Count = 2 },
            new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                new Fill(DuzDolgu("FFDCEEFB")),
                new Fill(DuzDolgu("FFF2F7FC"))) { Count = 4 },
            new Borders(
                new SS.Border(),
                new SS.Border(new BottomBorder { Style = BorderStyleValues.Thin }),
                new SS.Border(new TopBorder { Style = BorderStyleValues.Medium })) { Count = 3 },
            new CellFormats(
                // 0 normal
                new CellFormat(),
                // 1 başlık — bold + altına ince çizgi
                new CellFormat { FontId = 1, BorderId = 1, ApplyFont = true, ApplyBorder = true },
                // 2 grup başlığı — bold + mavi dolgu
                new CellFormat { FontId = 1, FillId = 2, ApplyFont = true, ApplyFill = true },
                // 3 sayısal
                new CellFormat { NumberFormatId = 4, ApplyNumberFormat = true },
                // 4 grup toplamı — bold + açık mavi dolgu
                new CellFormat { FontId = 1, FillId = 3, ApplyFont = true, ApplyFill = true },
                // 5 grup toplamının sayısalı
                new CellFormat { FontId = 1, FillId = 3, NumberFormatId = 4,
                    ApplyFont = true, ApplyFill = true, ApplyNumberFormat = true },
                // 6 genel toplam — bold + mavi dolgu + üste kalın çizgi
                new CellFormat { FontId = 1, FillId = 2, BorderId = 2,
                    ApplyFont = true, ApplyFill = true, ApplyBorder = true },
                // 7 genel toplamın sayısalı
                new CellFormat { FontId = 1, FillId = 2, BorderId = 2, NumberFormatId = 4,
                    ApplyFont = true, ApplyFill = true, ApplyBorder = true, ApplyNumberFormat = true },
                // 8 grup başlığının sayısalı
                new CellFormat { FontId = 1, FillId = 2, NumberFormatId = 4,
                    ApplyFont = true, ApplyFill = true, ApplyNumberFormat = true }){ Count = 9 });

    internal static PatternFill DuzDolgu(string rgb)
        => new(new ForegroundColor { Rgb = rgb }){ PatternType = PatternValues.Solid };

    /// <summary>Bir hücrenin metni ve sayısal değeri — <paramref name="Sayi"/> doluysa
    /// hücre metin yerine sayı hücresi olarak yazılır.</summary>
    public sealed record ExcelHucre(string Metin, decimal? Sayi);

    /// <summary>Satırın türü: veri satırı, grup başlığı/toplamı veya en
    /// alttaki genel toplam; hangi stillerle basılacağını belirler.</summary>
    public enum ExcelSatirTipi
    {
        Veri,
        GrupBaslik,
        GrupToplam,
        GenelToplam,
    }

    public sealed record ExcelSatir(ExcelSatirTipi Tip, int Seviye, IReadOnlyList<ExcelHucre> Hucreler);
}
