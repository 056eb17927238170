/*
 * Builds an .xlsx workbook in memory from a list of sheet descriptions and returns its bytes. Yaz
 * creates the package and attaches one stylesheet from Stiller. For each sheet it calls Sayfa to
 * build the worksheet and SayfaAdi to pick a unique, valid tab name. Sayfa writes a header row,
 * then one row per value array, and Deger turns each value into a numeric or inline-text cell with
 * a style index.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Erp.Ajan.Rapor;

/// <summary>OOXML Excel üretimi (DocumentFormat.OpenXml).
/// Inline metin (sharedStrings yok); sayı/tarih ham değer + sayı
/// biçimi; başlık bold + dondurulmuş + autofilter.</summary>
public static class ExcelKitabi
{
    /// <summary>
    /// These values are positions in the CellFormats list built by Stiller, so reordering that list
    /// changes how every cell is styled.
    /// </summary>
    private const uint StilBaslik = 1, StilTutar = 2, StilTarih = 3, StilSayi = 4;

    public static byte[] Yaz(IReadOnlyList<ExcelSayfasi> sayfalar)
    {
        ArgumentNullException.ThrowIfNull(sayfalar);
        if (sayfalar.Count == 0)
        {
            throw new ArgumentException("En az bir sayfa gerekli.", nameof(sayfalar));
        }

        using var ms = new MemoryStream();
        // The document must be disposed before ms.ToArray() so the package is fully written to the
        // stream, which is why this block closes before the return.
        using (var belge = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
        {
            var wb = belge.AddWorkbookPart();
            wb.Workbook = new Workbook();
            wb.AddNewPart<WorkbookStylesPart>().Stylesheet = Stiller();
            var sheets = wb.Workbook.AppendChild(new Sheets());
            // Shared across all sheets so that repeated names, compared case-insensitively, get
            // numeric suffixes.
            var kullanilan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            uint sayfaNo = 1;
            foreach (var s in sayfalar)
            {
                var sp = wb.AddNewPart<WorksheetPart>();
                sp.Worksheet = Sayfa(s);
                sheets.Append(new Sheet
                {
                    Id = wb.GetIdOfPart(sp),
                    SheetId = sayfaNo++,
                    Name = SayfaAdi(s.Ad, kullanilan),
                });
            }

            wb.Workbook.Save();
        }

        return ms.ToArray();
    }

    private static Worksheet Sayfa(ExcelSayfasi s)
    {
        var data = new SheetData();
        // Başlık (satır 1)
        var baslik = new Row { RowIndex = 1 };
        for (int k = 0; k < s.Kolonlar.Count; k++)
        {
            baslik.Append(Metin(Hucre(k, 1), s.Kolonlar[k].Baslik, StilBaslik));
        }

        data.Append(baslik);

        // Data starts under the header; after the loop satir is one past the last written row, and
        // the autofilter range uses that.
        uint satir = 2;
        foreach (var veri in s.Satirlar)
        {
            var row = new Row { RowIndex = satir };
            for (int k = 0; k < s.Kolonlar.Count; k++)
            {
                // Missing trailing values and nulls produce no cell, and values beyond the column
                // count are ignored.
                object? deger = k < veri.Length ? veri[k] : null;
                if (deger is null)
                {
                    continue;
                }

                row.Append(Deger(Hucre(k, satir), deger, s.Kolonlar[k].Tur));
            }

            data.Append(row);
            satir++;
        }

        // Min and Max are 1-based, so each Column covers exactly one sheet column with its own
        // fixed width.
        var kolonlar = new Columns(s.Kolonlar.Select((k, i) => new Column
        {
            Min = (uint)(i + 1), Max = (uint)(i + 1), Width = k.Genislik, CustomWidth = true,
        }));

        // Dondurulmuş başlık (1. satır)
        var sheetViews = new SheetViews(new SheetView(
            new Pane { VerticalSplit = 1, TopLeftCell = "A2", ActivePane = PaneValues.BottomLeft, State = PaneStateValues.Frozen })
        { WorkbookViewId = 0 });

        // Children are added in schema order (views, columns, data, then filter); Columns is left
        // out when there are no column definitions so the element is never empty.
        var ws = s.Kolonlar.Count > 0
            ? new Worksheet(sheetViews, kolonlar, data)
            : new Worksheet(sheetViews, data);

        // AutoFilter (kolon varsa veri aralığında)
        if (s.Kolonlar.Count > 0)
        {
            // Example: 3 columns and 5 data rows leave satir at 7, giving A1:C6; with no data rows
            // satir stays 2, giving A1:C1.
            ws.Append(new AutoFilter
            {
                Reference = $"A1:{KolonHarfi(s.Kolonlar.Count - 1)}{Math.Max(1u, satir - 1)}",
            });
        }

        return ws;
    }

    /// <summary>
    /// Only decimal and double use the column type to choose between the amount and whole-number
    /// styles. Dates become OLE Automation serial numbers with the date style, after a
    /// DateTimeOffset is converted to local time. Integers always use style 4, bools become
    /// Evet/Hayır text, and other values become invariant-culture text.
    /// </summary>
    private static Cell Deger(string adres, object deger, ExcelKolonTuru tur)
        => deger switch
        {
            DateTime d => Sayisal(adres, d.ToOADate(), StilTarih),
            DateTimeOffset d => Sayisal(adres, d.LocalDateTime.ToOADate(), StilTarih),
            DateOnly d => Sayisal(adres, d.ToDateTime(TimeOnly.MinValue).ToOADate(), StilTarih),
            decimal d => Sayisal(adres, (double)d, tur == ExcelKolonTuru.Sayi ? StilSayi : StilTutar),
            int or long or short => Sayisal(adres, Convert.ToDouble(deger, System.Globalization.CultureInfo.InvariantCulture), StilSayi),
            double d => Sayisal(adres, d, tur == ExcelKolonTuru.Sayi ? StilSayi : StilTutar),
            bool b => Metin(adres, b ? "Evet" : "Hayır", 0),
            _ => Metin(adres, Convert.ToString(deger, System.Globalization.CultureInfo.InvariantCulture) ?? "", 0),
        };

    /// <summary>
    /// The "R" format with invariant culture keeps a dot as the decimal separator and full
    /// precision on any machine locale, e.g. 1234.5 is written as "1234.5".
    /// </summary>
    private static Cell Sayisal(string adres, double d, uint stil) => new()
    {
        CellReference = adres,
        StyleIndex = stil,
        CellValue = new CellValue(d.ToString("R", System.Globalization.CultureInfo.InvariantCulture)),
    };

    /// <summary>
    /// Inline strings avoid a shared strings part, and Preserve keeps leading and trailing spaces.
    /// </summary>
    private static Cell Metin(string adres, string metin, uint stil) => new()
    {
        CellReference = adres,
        StyleIndex = stil,
        DataType = CellValues.InlineString,
        InlineString = new InlineString(new Text(Temiz(metin)) { Space = SpaceProcessingModeValues.Preserve }),
    };

    // XML geçersiz denetim karakterleri
    private static string Temiz(string s)
        => new(s.Where(c => c is '\t' or '\n' or '\r' || c >= 0x20).ToArray());

    /// <summary>
    /// Fills 0 and 1 are the two default entries. Custom number formats start at 164, and style 4
    /// uses built-in format 1.
    /// </summary>
    private static Stylesheet Stiller() => new(
        new NumberingFormats(
            new NumberingFormat { NumberFormatId = 164, FormatCode = "#,##0.00" },
            new NumberingFormat { NumberFormatId = 165, FormatCode = "dd.mm.yyyy" })
        { Count = 2 },
        // 0: normal, 1: bold
        new Fonts(new Font(), new Font(new Bold())) { Count = 2 },
        new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }),
                   new Fill(new PatternFill { PatternType = PatternValues.Gray125 })) { Count = 2 },
        new Borders(new Border()) { Count = 1 },
        new CellFormats(
            new CellFormat(),                                                     // 0 metin
            new CellFormat { FontId = 1, ApplyFont = true },                      // 1 başlık bold
            new CellFormat { NumberFormatId = 164, ApplyNumberFormat = true },    // 2 tutar
            new CellFormat { NumberFormatId = 165, ApplyNumberFormat = true },    // 3 tarih
            new CellFormat { NumberFormatId = 1, ApplyNumberFormat = true })      // 4 sayı (tam)
        { Count = 5 });

    /// <summary>Sayfa adı: :\/?*[] yasak; en fazla 31 karakter; çakışan adlar
    /// sonuna (2), (3) ile ayırt edilir.</summary>
    internal static string SayfaAdi(string ad, HashSet<string> kullanilan)
    {
        // Forbidden characters are removed before trimming, so a null name or one made only of
        // those characters becomes "Sayfa".
        var temiz = new string((ad ?? "").Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray()).Trim();
        if (temiz.Length == 0)
        {
            temiz = "Sayfa";
        }

        if (temiz.Length > 31)
        {
            temiz = temiz[..31];
        }

        var aday = temiz;
        int no = 2;
        // Add fails when the name is taken. The base is shortened so that base plus suffix fits
        // 31, e.g. a taken 31-character name becomes 27 characters + " (2)".
        while (!kullanilan.Add(aday))
        {
            var sonek = $" ({no})";
            aday = (temiz.Length + sonek.Length > 31 ? temiz[..(31 - sonek.Length)] : temiz) + sonek;
            no++;
        }

        return aday;
    }

    /// <summary>
    /// Combines the column letters with the 1-based row, e.g. (2, 5) gives "C5".
    /// </summary>
    private static string Hucre(int kolon, uint satir) => KolonHarfi(kolon) + satir.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts a 0-based index to bijective base-26 letters. Example: 26 becomes 27, giving r=0
    /// 'A' and then i=1, r=0 'A', so the result is "AA"; 25 gives "Z".
    /// </summary>
    internal static string KolonHarfi(int i)
    {
        string h = "";
        i++;
        while (i > 0)
        {
            var r = (i - 1) % 26;
            h = (char)('A' + r) + h;
            i = (i - 1) / 26;
        }

        return h;
    }
}
