using System.Globalization;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects.Mapping;

/// <summary>
/// Cari ("customer", CLCARD, veri nesnesi 30) ve malzeme ("material", ITEMS, veri nesnesi 0) kartı
/// yaması kuralları: yamalanabilen kolonlar ve COM adları, eski/yeni değer karşılaştırması.
/// </summary>
internal static class LobjectsCardPatch
{
    /// <summary>Bir kolonun COM'daki aday adları ve sayısal olup olmadığı.</summary>
    internal sealed record FieldSpec(string[] XmlCandidates, bool Numeric = false);

    private static readonly Dictionary<string, FieldSpec> CustomerFields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DEFINITION_"] = new(["TITLE", "DEFINITION_"]),
        ["TAXNR"] = new(["TaxNr", "TAX_ID"]),
        ["TAXOFFICE"] = new(["TaxOffice", "TAX_OFFICE"]),
        ["TCKNO"] = new(["NatIdentNo", "TCKNO"]),
        ["ADDR1"] = new(["Address1", "ADDR1", "ADDRESS1"]),
        ["ADDR2"] = new(["Address2", "ADDR2", "ADDRESS2"]),
        ["CITY"] = new(["City", "CITY"]),
        ["TOWN"] = new(["Town", "TOWN"]),
        ["DISTRICT"] = new(["DISTRICT"]),
        ["POSTCODE"] = new(["PostCode", "POSTCODE", "POSTAL_CODE"]),
        ["COUNTRY"] = new(["Country", "COUNTRY"]),
        ["TELNRS1"] = new(["TelNrs1", "TELNRS1", "TELEPHONE1"]),
        ["TELNRS2"] = new(["TelNrs2", "TELNRS2", "TELEPHONE2"]),
        ["EMAILADDR"] = new(["EMailAddr", "EMAILADDR", "E_MAIL"]),
        ["SPECODE"] = new(["SpeCode", "SPECODE", "AUXIL_CODE"]),
        ["ISPERSCOMP"] = new(["PersComp", "ISPERSCOMP", "PERSCOMPANY"], Numeric: true),
    };

    private static readonly Dictionary<string, FieldSpec> MaterialFields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["NAME"] = new(["Name", "NAME"]),
        ["NAME2"] = new(["Name2", "NAME2"]),
        ["SPECODE"] = new(["Specode", "SPECODE"]),
        ["GTIPCODE"] = new(["GTIPCODE"]),
        ["PRODUCERCODE"] = new(["PRODUCERCODE"]),
        ["VAT"] = new(["Vat", "VAT"], Numeric: true),
    };

    /// <summary>Kart türünü doğrular ve küçük harfe indirir; tanınmayan tür <see cref="ArgumentException"/>.</summary>
    public static string Kind(string? kind)
    {
        var k = (kind ?? string.Empty).Trim().ToLowerInvariant();
        return k is "customer" or "material"
            ? k
            : throw new ArgumentException($"Bilinmeyen kart turu: '{kind}' (customer | material).", nameof(kind));
    }

    public static string Table(string kind, int firmNumber) =>
        kind == "customer" ? LobjectsTableNames.ClCards(firmNumber) : LobjectsTableNames.Items(firmNumber);

    public static int DataObjectType(string kind) => kind == "customer" ? 30 : 0;

    /// <summary>Türün yamalanabilen kolonları (büyük harf kolon adı → COM adayları).</summary>
    public static IReadOnlyDictionary<string, FieldSpec> Fields(string kind) =>
        kind == "customer" ? CustomerFields : MaterialFields;

    /// <summary>
    /// İstenen her bilinen kolon için bir değişiklik satırı: değer aynıysa "unchanged", istemcinin
    /// beklediği eski değer Logo'dakiyle tutmuyorsa "rejected", aksi halde "changed".
    /// </summary>
    public static IEnumerable<CardFieldChange> Diff(
        string kind,
        IReadOnlyDictionary<string, string?> before,
        IReadOnlyDictionary<string, string?> requested,
        IReadOnlyDictionary<string, string?>? expected)
    {
        var map = Fields(kind);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in requested)
        {
            var col = (key ?? string.Empty).Trim().ToUpperInvariant();
            if (!map.TryGetValue(col, out var spec) || !seen.Add(col)) continue;
            before.TryGetValue(col, out var old);
            var wanted = Norm(value);
            if (expected is not null && TryGetIgnoreCase(expected, col, out var exp) && !Same(spec, old, Norm(exp)))
            {
                yield return new CardFieldChange { Field = col, Old = old, New = wanted, Status = "rejected", Reason = $"Logo'daki deger degismis: '{old}' (beklenen '{Norm(exp)}')." };
                continue;
            }
            yield return new CardFieldChange { Field = col, Old = old, New = wanted, Status = Same(spec, old, wanted) ? "unchanged" : "changed" };
        }
    }

    /// <summary>Yazılacak değer: sayısal kolonda sayı (boş → 0), metin kolonda metin (null → boş).</summary>
    public static object ComValue(FieldSpec field, string? value) =>
        field.Numeric
            ? decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? (double)d : 0d
            : value ?? string.Empty;

    /// <summary>İki değer aynı mı: boş ve null eşittir, metin sondaki boşluklar atılarak, sayı değer olarak karşılaştırılır.</summary>
    public static bool Same(FieldSpec field, string? a, string? b)
    {
        a = Norm(a);
        b = Norm(b);
        if (field.Numeric)
            return (decimal.TryParse(a ?? "0", NumberStyles.Number, CultureInfo.InvariantCulture, out var x)
                    & decimal.TryParse(b ?? "0", NumberStyles.Number, CultureInfo.InvariantCulture, out var y))
                ? x == y
                : string.Equals(a, b, StringComparison.Ordinal);
        return string.Equals(a, b, StringComparison.Ordinal);
    }

    /// <summary>SQL değerini metne çevirir (DBNull → null, sayılar değişmez kültürde, sağdaki boşluk atılır).</summary>
    public static string? SqlText(object? value) => value switch
    {
        null or DBNull => null,
        string s => s.TrimEnd(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    private static string? Norm(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.TrimEnd();

    private static bool TryGetIgnoreCase(IReadOnlyDictionary<string, string?> map, string key, out string? value)
    {
        foreach (var (k, v) in map)
        {
            if (string.Equals((k ?? string.Empty).Trim(), key, StringComparison.OrdinalIgnoreCase)) { value = v; return true; }
        }
        value = null;
        return false;
    }
}
