using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects.Mapping;

/// <summary>
/// Fatura satırı yaması kuralları: satırın muhasebe hesabı (ACCOUNT), masraf merkezi (CENTER) ve
/// proje (PROJECT) kodları; alan adları, karşılaştırma ve COM satırlarının SQL satırlarıyla eşleşmesi.
/// </summary>
internal static class LobjectsInvoiceLinePatch
{
    /// <summary>Faturanın başlığı (INVOICE) ve satır sayısı.</summary>
    internal sealed record InvoiceState(long Ref, string? Number, int TrCode, bool Cancelled, int Accounted, long AccFicheRef,
        decimal Net, decimal Vat, decimal Gross, string? Guid, int LineCount, string? Project);

    /// <summary>Bir fatura satırı (STLINE) ve kodları.</summary>
    internal sealed record LineState(long Ref, int LineNo, int LineType, string? Account, string? Center, string? Project,
        decimal VatMatrah, decimal VatAmount, decimal Total);

    /// <summary>Bir alanın COM adları ve satırdaki referans kolonu.</summary>
    internal sealed record FieldSpec(string[] XmlNames, string RefColumn);

    /// <summary>Yamalanabilen alanlar.</summary>
    public static readonly IReadOnlyDictionary<string, FieldSpec> Fields = new Dictionary<string, FieldSpec>(StringComparer.OrdinalIgnoreCase)
    {
        ["ACCOUNT"] = new(["GL_CODE1", "ACCOUNT_CODE"], "ACCOUNTREF"),
        ["CENTER"] = new(["OHP_CODE1", "CENTER_CODE"], "CENTERREF"),
        ["PROJECT"] = new(["PROJECT_CODE"], "PROJECTREF"),
    };

    /// <summary>İstemcinin alan adını (ACCOUNT/ACC, CENTER/CTR, PROJECT/PRJ, büyük/küçük harf duyarsız) alan anahtarına çevirir; tanınmayan ad null.</summary>
    public static string? FieldKey(string? name) => (name ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "ACCOUNT" or "ACC" or "ACCOUNT_CODE" => "ACCOUNT",
        "CENTER" or "CTR" or "CENTER_CODE" => "CENTER",
        "PROJECT" or "PRJ" or "PROJECT_CODE" => "PROJECT",
        _ => null,
    };

    /// <summary>Kod değeri: boş/boşluk null, diğerleri kırpılmış.</summary>
    public static string? Norm(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Satırın alan değeri.</summary>
    public static string? Get(LineState line, string field) => FieldKey(field) switch
    {
        "ACCOUNT" => line.Account,
        "CENTER" => line.Center,
        "PROJECT" => line.Project,
        _ => null,
    };

    /// <summary>
    /// İstenen her satır/alan için değişiklik: satır faturada yoksa, alan tanınmıyorsa, kod Logo'da
    /// yok/pasifse ya da beklenen eski değer tutmuyorsa "rejected"; değer aynıysa "unchanged"; aksi
    /// halde "changed". Kodlar büyük/küçük harf duyarsız karşılaştırılır.
    /// </summary>
    public static List<InvoiceLineFieldChange> Diff(
        IReadOnlyList<InvoiceLinePatch> lines,
        IReadOnlyDictionary<long, LineState> current,
        Func<string, string, string?> problem)
    {
        var changes = new List<InvoiceLineFieldChange>();
        foreach (var patch in lines)
        {
            current.TryGetValue(patch.LineRef, out var state);
            foreach (var (name, value) in patch.Fields)
            {
                var key = FieldKey(name);
                var wanted = Norm(value);
                var old = state is null || key is null ? null : Get(state, key);
                string? reason = state is null ? "Satir bu faturada yok."
                    : key is null ? $"Bilinmeyen alan: {name}."
                    : patch.Expected is not null && patch.Expected.TryGetValue(name, out var exp) && !Same(Norm(exp), old)
                        ? $"Logo'daki deger degismis: '{old}' (beklenen '{Norm(exp)}')."
                    : wanted is not null && !Same(wanted, old) ? problem(key, wanted)
                    : null;
                string status = reason is not null ? "rejected" : Same(wanted, old) ? "unchanged" : "changed";
                changes.Add(new InvoiceLineFieldChange { LineRef = patch.LineRef, Field = key ?? name, Old = old, New = wanted, Status = status, Reason = reason });
            }
        }
        return changes;
    }

    /// <summary>İki kod aynı mı (boş/null eşit, büyük/küçük harf duyarsız).</summary>
    public static bool Same(string? a, string? b) => string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// COM satırlarını (INTERNAL_REFERENCE, TYPE) SQL satırlarına eşler: önce INTERNAL_REFERENCE =
    /// LOGICALREF, olmazsa satır sayısı ve sırayla TYPE = LINETYPE tutuyorsa sırayla. Dönüş: SQL
    /// LOGICALREF → COM satır indeksi, eşleşme biçimi; eşleşmezse null ve nedeni.
    /// </summary>
    public static (Dictionary<long, int>? Found, string? How, string? Why) MatchLines(
        IReadOnlyList<(long? IntRef, int? Type)> captured, IReadOnlyList<LineState> lines)
    {
        var found = new Dictionary<long, int>();
        foreach (var line in lines)
        {
            for (int i = 0; i < captured.Count; i++)
            {
                if (captured[i].IntRef == line.Ref) { found[line.Ref] = i; break; }
            }
        }
        if (found.Count == lines.Count) return (found, "INTERNAL_REFERENCE", null);

        if (captured.Count == lines.Count && lines.Select((l, i) => captured[i].Type == l.LineType).All(x => x))
            return (lines.Select((l, i) => (l.Ref, i)).ToDictionary(x => x.Ref, x => x.i), "sira+TYPE", null);

        return (null, null,
            $"{lines.Count - found.Count} satir INTERNAL_REFERENCE ile bulunamadi; satir sayisi/turleri de tutmuyor (Logo {captured.Count}, SQL {lines.Count}).");
    }

    /// <summary>Logo'nun "proje kodu zorunlu" hatası mı (Türkçe ya da İngilizce ileti).</summary>
    public static bool IsProjectRequired(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        var m = message.ToLowerInvariant().Replace('ı', 'i').Replace('İ', 'i');
        return (m.Contains("proje") || m.Contains("project"))
            && (m.Contains("zorunlu") || m.Contains("gerekli") || m.Contains("bos olamaz") || m.Contains("boş olamaz") || m.Contains("required") || m.Contains("mandatory"));
    }
}
