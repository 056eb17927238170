namespace BorcTakip.Core.Isler;

/// <summary>HTML metin ve öznitelik içeriği için kaçış; null boş metin olur.</summary>
internal static class HtmlKacis
{
    /// <summary>
    /// The ampersand is replaced first; doing it later would re-escape the entities produced by the
    /// other replacements.
    /// </summary>
    public static string E(string? s) =>
        (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
            .Replace("\"", "&quot;").Replace("'", "&#39;");
}
