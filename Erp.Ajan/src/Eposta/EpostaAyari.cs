namespace Erp.Ajan.Eposta;

/// <summary>Bir işin e-posta raporu ayarı (<c>Is.&lt;kod&gt;.Eposta</c> anahtarında JSON).</summary>
public sealed record EpostaAyari(
    bool Aktif,
    IReadOnlyList<string>? Gruplar,
    string KonuSablonu,
    bool YalnizSorunda,
    bool HtmlEk,
    bool ExcelEk)
{
    /// <summary>Varsayılan konu şablonu.</summary>
    public const string VarsayilanKonu = "[{urun}] {is} — {durum} · {tarih}";

    public IReadOnlyList<string> GruplarVeyaBos => Gruplar ?? [];
}
