/*
 * Turns check items into an inline-styled HTML table for reports, with helpers that tell whether
 * any item is missing or carries a warning. Html sorts rows by severity, colours and labels each
 * row by status, and passes all item text through AjanHtml.E before appending it.
 */
namespace Erp.Ajan.Kontrol;

/// <summary>HTML metin encode'u.</summary>
public static class AjanHtml
{
    /// <summary>
    /// A null input becomes an empty string. "&amp;" is replaced first so the entities added by the
    /// later replacements are not encoded twice; for example "&lt;a&amp;b&gt;" becomes
    /// "&amp;lt;a&amp;amp;b&amp;gt;".
    /// </summary>
    public static string E(string? s) => (s ?? "")
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
        .Replace("\"", "&quot;").Replace("'", "&#39;");
}

public record KontrolMaddesi(string Kod, string Baslik, KontrolDurumu Durum, string Aciklama, DateOnly? Tarih = null);

public static class KontrolRaporu
{
    public static bool EksikVar(IEnumerable<KontrolMaddesi> m) => m.Any(x => x.Durum == KontrolDurumu.Eksik);
    /// <summary>
    /// Eksik also counts, so this is true whenever EksikVar is.
    /// </summary>
    public static bool UyariVar(IEnumerable<KontrolMaddesi> m) => m.Any(x => x.Durum is KontrolDurumu.Eksik or KontrolDurumu.Uyari);

    public static string Html(IReadOnlyList<KontrolMaddesi> maddeler, string baslik)
    {
        // An empty list yields an empty string, so no heading or empty table is emitted.
        if (maddeler.Count == 0) return "";
        var sb = new System.Text.StringBuilder();
        sb.Append("<h3 style=\"font:600 15px system-ui,Segoe UI,sans-serif;margin:20px 0 8px\">")
          .Append(E(baslik)).Append("</h3>")
          .Append("<table style=\"border-collapse:collapse;width:100%;font:13px system-ui,Segoe UI,sans-serif\">");
        // OrderByDescending is a stable sort, so items with the same status keep their input
        // order.
        foreach (var m in maddeler.OrderByDescending(x => Sira(x.Durum)))
        {
            var (renk, etiket) = m.Durum switch
            {
                KontrolDurumu.Eksik  => ("#dc2626", "Eksik"),
                KontrolDurumu.Uyari  => ("#d97706", "Uyarı"),
                KontrolDurumu.Tamam  => ("#16a34a", "Tamam"),
                _ => ("#64748b", "Bilgi"),
            };
            sb.Append("<tr>")
              .Append("<td style=\"padding:6px 8px;border-bottom:1px solid #e5e7eb;width:4px;background:")
              .Append(renk).Append("\"></td>")
              .Append("<td style=\"padding:6px 8px;border-bottom:1px solid #e5e7eb;white-space:nowrap;color:")
              .Append(renk).Append(";font-weight:600\">").Append(etiket).Append("</td>")
              .Append("<td style=\"padding:6px 8px;border-bottom:1px solid #e5e7eb\"><b>")
              .Append(E(m.Baslik)).Append("</b> <span style=\"color:#64748b\">").Append(E(m.Kod)).Append("</span><br>")
              .Append(E(m.Aciklama)).Append("</td></tr>");
        }
        return sb.Append("</table>").ToString();
    }

    /// <summary>
    /// Higher ranks sort first: Eksik, then Uyari, then Tamam, then any other status.
    /// </summary>
    private static int Sira(KontrolDurumu d) => d switch
    {
        KontrolDurumu.Eksik => 3, KontrolDurumu.Uyari => 2, KontrolDurumu.Tamam => 1, _ => 0,
    };

    private static string E(string? s) => AjanHtml.E(s);
}
