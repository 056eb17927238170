/*
 * Builds self-contained HTML fragments with inline styles for a closing-run report and for an undo
 * result. Both public builders start with Bas, which opens an outer div holding an escaped title
 * and subtitle. They then append tables that share the style constants and end with Bitir, which
 * adds the footer and closes that div, so Bas must come first and Bitir last. Free text passes
 * through HtmlKacis.E, money and dates are formatted with tr-TR, and unvan columns go through
 * UnvanMaskesi.Uygula.
 */
using System.Globalization;
using System.Text;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Tanimlar;
using Erp.BorcKapama;

namespace BorcTakip.Core.Isler;

/// <summary>
/// Çalışma sonucunu ve geri alma sonucunu HTML tablo olarak çizer.
/// Para ve tarih tr-TR kültürüyle yazılır; makine kültüründen bağımsızdır.
/// </summary>
public static class KapamaRaporHtml
{
    /// <summary>
    /// A fixed culture keeps the output the same on every machine: Para(1234.5m) gives "1.234,50",
    /// with "." as the group separator and "," as the decimal separator.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>İşlemler tablosunda gösterilen en çok satır.</summary>
    public const int IslemSiniri = 300;

    /// <summary>Sorumluluk ibaresi bilerek sabit ve görünür.</summary>
    public const string SorumlulukIbaresi =
        "Kapama tanımınıza ve onayınıza göre Logo'nun kendi işleviyle yapılmıştır; geri alınabilir. "
        + "Muhasebe ve vergi açısından değerlendirmesi firmanızın muhasebesine ve mali müşavirinize aittir.";

    private const string Tablo = "border-collapse:collapse;width:100%;font-size:13px;margin:8px 0 18px";
    private const string Th = "text-align:left;padding:6px 8px;border-bottom:2px solid #d0d5dd;background:#f5f6f8;font-weight:600";
    /// <summary>
    /// The later text-align:right overrides the left alignment inherited from Th, because in an
    /// inline style the last declaration wins.
    /// </summary>
    private const string ThSag = Th + ";text-align:right";
    private const string Td = "padding:5px 8px;border-bottom:1px solid #eaecf0";
    /// <summary>
    /// tabular-nums gives digits equal width, so amounts line up vertically in right-aligned
    /// columns.
    /// </summary>
    private const string TdSag = Td + ";text-align:right;font-variant-numeric:tabular-nums";

    /// <summary>
    /// The text is rebuilt on each access, and the constant is escaped so its apostrophes render as
    /// &amp;#39;.
    /// </summary>
    private static string Ibare =>
        "<p style=\"color:#667085;font-size:12px;border-top:1px solid #eaecf0;padding-top:8px;margin-top:18px\">"
        + HtmlKacis.E(SorumlulukIbaresi) + "</p>";

    /// <summary>
    /// Renders either a preview or a real run depending on r.Onizleme. That flag changes the verb
    /// in the summary, two column headers and one section title, and it decides whether the
    /// responsibility notice appears.
    /// </summary>
    public static string Olustur(
        KapamaTanimi t, KapamaCalismasi c, KapamaRaporu r, string baslik, string? not)
    {
        // Firma 5 with "000" becomes "005", and Donem 3 with "00" becomes "03". The creation time
        // is converted to local time before it is formatted.
        var sb = Bas(baslik, $"{t.Ad} · firma {t.Firma:000} / dönem {t.Donem:00} · "
            + $"{c.Olusturma.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr)}");

        // The highlighted note box is skipped only for null, so an empty string still produces an
        // empty box.
        if (not != null)
            sb.Append($"<p style=\"padding:10px 12px;background:#fff7e6;border-left:4px solid #f59e0b;"
                + $"margin:0 0 14px\">{HtmlKacis.E(not)}</p>");

        // Durum metni mod aynasıdır — "kapatıldı" önizlemeye çıkmaz.
        var durum = r.Onizleme ? "kapanacak" : "kapatıldı";
        // The count is the number of summary rows, not a distinct count of cari codes. The
        // paragraph stays open so that the problem count can be added before ".</p>" closes it.
        sb.Append($"<p style=\"margin:0 0 14px\"><b>{r.CariOzetleri.Count}</b> caride "
            + $"<b>{Para(r.ToplamKapatilan)}</b> {durum}");
        if (r.Sorunlar.Count > 0)
            sb.Append($" · <b style=\"color:#b42318\">{r.Sorunlar.Count}</b> satır kapanmadı");
        sb.Append(".</p>");

        // A stop reason is shown in red right after the summary, above every table.
        if (r.DurmaNedeni != null)
            sb.Append($"<p style=\"color:#b42318;margin:0 0 14px\"><b>Çalışma durdu:</b> "
                + $"{HtmlKacis.E(r.DurmaNedeni)}</p>");

        sb.Append("<h3 style=\"font-size:15px;margin:18px 0 4px\">Cari özeti</h3>");
        sb.Append($"<table style=\"{Tablo}\"><tr><th style=\"{Th}\">Cari kodu</th>"
            + $"<th style=\"{Th}\">Ünvan</th><th style=\"{Th}\">Döviz</th>"
            + $"<th style=\"{ThSag}\">İşlem</th><th style=\"{ThSag}\">"
            + $"{(r.Onizleme ? "Kapanacak" : "Kapatılan")}</th>"
            + $"<th style=\"{ThSag}\">Kalan açık borç</th>"
            + $"<th style=\"{ThSag}\">Kalan açık alacak</th></tr>");
        // Each summary row masks the unvan only when the definition's UnvanMaskele setting is on.
        foreach (var c2 in r.CariOzetleri)
            sb.Append($"<tr><td style=\"{Td}\">{HtmlKacis.E(c2.CariKodu)}</td>"
                + $"<td style=\"{Td}\">{HtmlKacis.E(UnvanMaskesi.Uygula(c2.CariUnvan, t.UnvanMaskele))}</td>"
                + $"<td style=\"{Td}\">{Doviz(c2.Doviz)}</td>"
                + $"<td style=\"{TdSag}\">{c2.IslemSayisi}</td>"
                + $"<td style=\"{TdSag}\">{Para(c2.KapatilanToplam)}</td>"
                + $"<td style=\"{TdSag}\">{Para(c2.KalanAcikBorc)}</td>"
                + $"<td style=\"{TdSag}\">{Para(c2.KalanAcikAlacak)}</td></tr>");
        sb.Append("</table>");

        // The whole section, heading included, is left out when there are no problem rows.
        if (r.Sorunlar.Count > 0)
        {
            sb.Append("<h3 style=\"font-size:15px;margin:18px 0 4px;color:#b42318\">"
                + "Kapanmayan satırlar</h3>");
            sb.Append($"<table style=\"{Tablo}\"><tr><th style=\"{Th}\">Cari kodu</th>"
                + $"<th style=\"{Th}\">Ünvan</th><th style=\"{Th}\">Alacak satırı</th>"
                + $"<th style=\"{Th}\">Durum</th><th style=\"{Th}\">Neden</th></tr>");
            foreach (var s in r.Sorunlar)
                sb.Append($"<tr><td style=\"{Td}\">{HtmlKacis.E(s.CariKodu)}</td>"
                    + $"<td style=\"{Td}\">{HtmlKacis.E(UnvanMaskesi.Uygula(s.CariUnvan, t.UnvanMaskele))}</td>"
                    + $"<td style=\"{Td}\">{s.AlacakRef}</td>"
                    + $"<td style=\"{Td}\">{DurumMetni(s.Durum)}</td>"
                    + $"<td style=\"{Td}\">{HtmlKacis.E(s.Aciklama)}</td></tr>");
            sb.Append("</table>");
        }

        sb.Append($"<h3 style=\"font-size:15px;margin:18px 0 4px\">"
            + $"{(r.Onizleme ? "Kapanacak" : "Kapatılan")} işlemler</h3>");
        sb.Append($"<table style=\"{Tablo}\"><tr><th style=\"{Th}\">Cari kodu</th>"
            + $"<th style=\"{Th}\">Yön</th><th style=\"{Th}\">İşlem tarihi</th>"
            + $"<th style=\"{Th}\">Vade</th><th style=\"{ThSag}\">Tutar</th>"
            + $"<th style=\"{ThSag}\">{(r.Onizleme ? "Kapanacak" : "Kapanan")}</th>"
            + $"<th style=\"{ThSag}\">Kalan</th></tr>");
        // Take caps the table at IslemSiniri rows. With 450 operations, 300 rows are listed and
        // the note below reports the full 450.
        foreach (var i in r.Islemler.Take(IslemSiniri))
            sb.Append($"<tr><td style=\"{Td}\">{HtmlKacis.E(i.CariKodu)}</td>"
                + $"<td style=\"{Td}\">{HtmlKacis.E(i.Yon)}{(i.PlanDisi ? " ⚠" : "")}</td>"
                + $"<td style=\"{Td}\">{Tarih(i.IslemTarihi)}</td>"
                + $"<td style=\"{Td}\">{Tarih(i.Vade)}</td>"
                + $"<td style=\"{TdSag}\">{(i.Toplam.HasValue ? Para(i.Toplam.Value) : "")}</td>"
                + $"<td style=\"{TdSag}\">{Para(i.KapananTutar)}</td>"
                + $"<td style=\"{TdSag}\">{(i.KalanAcik.HasValue ? Para(i.KalanAcik.Value) : "")}</td></tr>");
        sb.Append("</table>");
        if (r.Islemler.Count > IslemSiniri)
            sb.Append($"<p style=\"color:#667085\">İlk {IslemSiniri} işlem gösterildi; "
                + $"tamamı ({r.Islemler.Count}) Excel ekinde.</p>");

        // Any() makes the warning appear once, however many rows are flagged.
        if (r.Islemler.Any(i => i.PlanDisi))
            sb.Append("<p style=\"color:#b42318\">⚠ Logo planda olmayan bir satırı değiştirdi; "
                + "Logo'da inceleyin.</p>");

        // Sorumluluk ibaresi yalnız gerçek çalışmada çıkar, önizlemede çıkmaz.
        if (!r.Onizleme)
            sb.Append(Ibare);
        return Bitir(sb);
    }

    /// <summary>
    /// Masking comes from the caller and is off by default, because this method has no closing
    /// definition to read the setting from. The responsibility notice is always appended here.
    /// </summary>
    public static string GeriAlma(KapamaCalismasi c, GeriAlmaSonucu g, bool maskele = false)
    {
        var sb = Bas("Kapama geri alındı", $"{c.TanimAdi} · firma {c.Firma:000} / dönem "
            + $"{c.Donem:00} · çalışma {c.Olusturma.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr)}");

        if (g.DurmaNedeni != null)
            sb.Append($"<p style=\"color:#b42318\"><b>Geri alma durdu:</b> "
                + $"{HtmlKacis.E(g.DurmaNedeni)}</p>");

        sb.Append($"<table style=\"{Tablo}\"><tr><th style=\"{Th}\">Cari kodu</th>"
            + $"<th style=\"{Th}\">Ünvan</th><th style=\"{Th}\">Sonuç</th>"
            + $"<th style=\"{ThSag}\">Geri alınan</th><th style=\"{Th}\">Açıklama</th></tr>");
        foreach (var r in g.Cariler)
            sb.Append($"<tr><td style=\"{Td}\">{HtmlKacis.E(r.Cari.CariKodu)}</td>"
                + $"<td style=\"{Td}\">{HtmlKacis.E(UnvanMaskesi.Uygula(r.Cari.CariUnvan, maskele))}</td>"
                + $"<td style=\"{Td}\">{GeriAlmaMetni(r.Durum)}</td>"
                + $"<td style=\"{TdSag}\">{r.GeriAlinanSatir}</td>"
                + $"<td style=\"{Td}\">{HtmlKacis.E(r.Aciklama)}</td></tr>");
        sb.Append("</table>");
        // The fixed caveat goes through the same escaping as data, so its parentheses and
        // apostrophes are safe in HTML.
        sb.Append($"<p style=\"color:#667085;font-size:12px\">{HtmlKacis.E("Geri alma tutarları ve satırları eski hâline döndürür; Logo kapama tarihini (MATCHDATE) ve geçmiş (HISTORY) kaydını silmez. Bölünüp birleşen satırların Logo ref numarası değişebilir.")}</p>");
        sb.Append(Ibare);
        return Bitir(sb);
    }

    /// <summary>
    /// Any value not listed, including a later enum member, falls back to "Atlandı".
    /// </summary>
    public static string DurumMetni(SatirDurumu d) => d switch
    {
        SatirDurumu.Kapandi => "Kapandı",
        SatirDurumu.Degismedi => "Kapanmadı (eşleşecek hareket yok)",
        SatirDurumu.Atlandi => "Atlandı (Logo'da değişmiş)",
        SatirDurumu.Beklenmeyen => "Beklenmeyen Logo sonucu",
        SatirDurumu.Basarisiz => "Hata",
        _ => "Atlandı",
    };

    /// <summary>
    /// As with DurumMetni, unlisted undo states fall back to "Atlandı".
    /// </summary>
    public static string GeriAlmaMetni(GeriAlmaDurumu d) => d switch
    {
        GeriAlmaDurumu.GeriAlindi => "Geri alındı",
        GeriAlmaDurumu.DogrulamaFarki => "Doğrulama farkı",
        GeriAlmaDurumu.Basarisiz => "Hata",
        _ => "Atlandı",
    };

    private static StringBuilder Bas(string baslik, string alt) => new StringBuilder()
        .Append("<div style=\"font-family:Segoe UI,Arial,sans-serif;color:#101828;max-width:1100px\">")
        .Append($"<h2 style=\"font-size:18px;margin:0 0 2px\">{HtmlKacis.E(baslik)}</h2>")
        .Append($"<div style=\"color:#667085;font-size:13px;margin:0 0 14px\">{HtmlKacis.E(alt)}</div>");

    /// <summary>
    /// This closes the div opened in Bas, so it must be the final append.
    /// </summary>
    private static string Bitir(StringBuilder sb) =>
        sb.Append("<p style=\"color:#98a2b3;font-size:11px;margin-top:20px\">"
            + "Borç Takip · ERP</p></div>").ToString();

    private static string Para(decimal d) => d.ToString("#,##0.00", Tr);

    /// <summary>
    /// Both null and DateTime.MinValue count as no date and give an empty cell.
    /// </summary>
    private static string Tarih(DateTime? t) =>
        t.HasValue && t.Value > DateTime.MinValue ? t.Value.ToString("dd.MM.yyyy", Tr) : "";

    /// <summary>
    /// Null gives an empty cell, a code recognised by DovizKodu.TlMi prints "TL", and any other
    /// code is printed as its plain number.
    /// </summary>
    private static string Doviz(int? d) =>
        d is null ? "" : DovizKodu.TlMi(d.Value) ? "TL" : d.Value.ToString(CultureInfo.InvariantCulture);
}
