/*
 * Builds the report workbook for a debt-closing run as a byte array, and a file name for it.
 * Olustur turns the run's report into a list of sheets and passes it to ExcelKitabi.Yaz. The
 * customer summary and transaction sheets are always included, the unclosed-rows and
 * skipped-customers sheets only when they have entries, and the info sheet comes last. The
 * report's preview flag switches the wording between "to be closed" and "closed".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Isler;
using BorcTakip.Core.Tanimlar;
using Erp.Ajan.Rapor;
using Erp.BorcKapama;

namespace BorcTakip.Core.Rapor;

/// <summary>
/// In DosyaAdi the firm number is padded to three digits and the invariant culture keeps the name
/// ASCII on any machine culture. For example, firm 5 created at 14:30 local time gives
/// "borc-kapama-005-&lt;yyyyMMdd&gt;-1430.xlsx".
/// </summary>
public static class KapamaRaporExcel
{
    /// <summary>Dosya adı yalnız ASCII.</summary>
    public static string DosyaAdi(KapamaCalismasi c) =>
        string.Create(CultureInfo.InvariantCulture, $"borc-kapama-{c.Firma:000}-{c.Olusturma.ToLocalTime():yyyyMMdd-HHmm}.xlsx");

    /// <summary>
    /// Rapor sayfaları: cari özeti, işlem dökümü, kapanmayanlar (varsa), atlanan cariler (varsa), çalışma bilgisi.
    /// Ünvanlar tanımın maskeleme ayarına göre yazılır.
    /// </summary>
    public static byte[] Olustur(KapamaTanimi t, KapamaCalismasi c, KapamaRaporu r, IReadOnlyList<AtlananCari>? atlanan = null)
    {
        // This one label heads the closed-amount columns, names the second sheet and prefixes the
        // total row in the info sheet, so a preview never reads as a finished closing.
        string kapatildi = r.Onizleme ? "Kapanacak" : "Kapatılan";
        // Every title written to any sheet passes through here, so masking depends only on the
        // definition's UnvanMaskele setting.
        string Unvan(string unvan) => UnvanMaskesi.Uygula(unvan, t.UnvanMaskele);
        // In the Not column the out-of-plan warning wins when a row has both PlanDisi and Bolunme,
        // and a row with neither gets a null cell. Dates go through Tarih, so DateTime.MinValue
        // shows as an empty cell.
        var sayfalar = new List<ExcelSayfasi>
        {
            new("Cari özeti",
                [
                    new("Cari kodu", ExcelKolonTuru.Metin, 18), new("Ünvan", ExcelKolonTuru.Metin, 40), new("Döviz", ExcelKolonTuru.Metin, 8),
                    new("İşlem", ExcelKolonTuru.Tamsayi, 8), new(kapatildi, ExcelKolonTuru.Tutar, 16),
                    new("Kalan açık borç", ExcelKolonTuru.Tutar, 16), new("Kalan açık alacak", ExcelKolonTuru.Tutar, 16),
                ],
                r.CariOzetleri.Select(o => new object[] { o.CariKodu, Unvan(o.CariUnvan), Doviz(o.Doviz), o.IslemSayisi, o.KapatilanToplam, o.KalanAcikBorc, o.KalanAcikAlacak }).ToList()),
            new(kapatildi + " işlemler",
            [
                new("Cari kodu", ExcelKolonTuru.Metin, 18), new("Ünvan", ExcelKolonTuru.Metin, 34), new("Yön", ExcelKolonTuru.Metin, 8),
                new("İşlem tarihi", ExcelKolonTuru.Tarih, 12), new("Vade", ExcelKolonTuru.Tarih, 12), new("Modül", ExcelKolonTuru.Tamsayi, 8),
                new("Fiş ref", ExcelKolonTuru.Tamsayi, 10), new("Hareket ref", ExcelKolonTuru.Tamsayi, 12),
                new("Döviz", ExcelKolonTuru.Metin, 8), new("Tutar", ExcelKolonTuru.Tutar, 16), new(kapatildi, ExcelKolonTuru.Tutar, 16),
                new("Kalan", ExcelKolonTuru.Tutar, 16), new("Not", ExcelKolonTuru.Metin, 30),
            ],
            r.Islemler.Select(i => new object[] { i.CariKodu, Unvan(i.CariUnvan), i.Yon, Tarih(i.IslemTarihi), Tarih(i.Vade), i.ModulNo, i.FisRef, i.Ref,
                Doviz(i.Doviz), i.Toplam, i.KapananTutar, i.KalanAcik, i.PlanDisi ? "Plan dışı: Logo planda olmayan satırı değiştirdi — inceleyin"
                        : i.Bolunme ? "Logo satırı böldü (kalan tutar yeni satırda)" : null }).ToList()),
        };
        // The status text comes from KapamaRaporHtml.DurumMetni, so its wording matches the HTML
        // report.
        if (r.Sorunlar.Count > 0) {
            sayfalar.Add(new("Kapanmayan satırlar",
                [
                    new("Cari kodu", ExcelKolonTuru.Metin, 18), new("Ünvan", ExcelKolonTuru.Metin, 34), new("Alacak ref", ExcelKolonTuru.Tamsayi, 12),
                    new("Durum", ExcelKolonTuru.Metin, 30), new("Neden", ExcelKolonTuru.Metin, 60),
                ],
                r.Sorunlar.Select(s => new object[] { s.CariKodu, Unvan(s.CariUnvan), s.AlacakRef, KapamaRaporHtml.DurumMetni(s.Durum), s.Aciklama }).ToList()));
        }
        // A null or empty skipped list adds no sheet.
        if (atlanan is { Count: > 0 }) {
            sayfalar.Add(new("Atlanan cariler",
                [new("Cari kodu", ExcelKolonTuru.Metin, 18), new("Döviz", ExcelKolonTuru.Metin, 8), new("Neden", ExcelKolonTuru.Metin, 60)],
                atlanan.Select(a => new object[] { a.CariKodu, Doviz(a.Doviz), a.Neden }).ToList()));
        }
        // The info sheet is added after the optional sheets, so it is always last. Its values mix
        // text, numbers and a DateTime, with the run time converted to local clock time.
        sayfalar.Add(new("Bilgi", [new("Alan", ExcelKolonTuru.Metin, 24), new("Değer", ExcelKolonTuru.Metin, 60)],
        [
            ["Tanım", t.Ad],
            ["Firma / dönem", string.Create(CultureInfo.InvariantCulture, $"{t.Firma:000} / {t.Donem:00}")],
            ["Rapor", r.Onizleme ? "Önizleme (kapanacak — Logo'ya dokunulmadı)" : "Sonuç (Logo'da kapatılan)"],
            ["Uygulama kipi", c.Kip.ToString()],
            ["Tetik", c.Tetik],
            ["Çalışma zamanı", c.Olusturma.LocalDateTime],
            ["Cari sayısı", r.CariOzetleri.Count],
            [$"{kapatildi} toplam", r.ToplamKapatilan],
            ["Kapanmayan satır", r.Sorunlar.Count],
            ["Durma nedeni", r.DurmaNedeni],
            ["Çalışma kimliği", c.Id.ToString()],
        ]));
        return ExcelKitabi.Yaz(sayfalar);
    }

    /// <summary>TL kodları "TL", diğerleri sayı; boşsa boş metin.</summary>
    static string Doviz(int? d) => d is null ? ""
        : DovizKodu.TlMi(d.Value) ? "TL" : d.Value.ToString(CultureInfo.InvariantCulture);

    /// <summary><see cref="DateTime.MinValue"/> tarih sayılmaz.</summary>
    static DateTime? Tarih(DateTime? t) => t > DateTime.MinValue ? t : null;
}
