using System.Globalization;
using ERP.Core.Contracts;
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Providers.Lobjects.Mapping;

/// <summary>
/// Hesap planı (LG_xxx_EMUHACC) satırı &lt;-&gt; canonical <see cref="ErpGlAccount"/>
/// dönüştürücü.
/// </summary>
internal static class LobjectsGlAccountMapper
{
    /// <summary>
    /// EMUHACC'ta para birimi kodunu tutabilecek aday sütun adları
    /// (sıra: önce <c>CURRENCY</c>).
    /// </summary>
    public static readonly string[] CurrencyColumnCandidates = ["CURRENCY", "CCURRENCY"];

    /// <summary>
    /// <see cref="FromRow"/>'un beklediği ham adlarla alias'lanmış seçim kolonları.
    /// <paramref name="currencyColumn"/> null ise para birimi kolonu null döndürülür.
    /// </summary>
    public static string SqlSelectColumns(string? currencyColumn = null)
    {
        const string alias = "ACC";

        // Every column is aliased to the raw name FromRow looks up; renaming an alias here means
        // renaming the matching lookup key.
        return
            $"{alias}.LOGICALREF AS LOGICALREF, " +
            $"{alias}.CODE AS CODE, " +
            $"{alias}.DEFINITION_ AS DEFINITION_, " +
            $"{alias}.ACCTYPE AS ACCTYPE, " +
            $"{alias}.SPECODE AS SPECODE, " +
            $"{alias}.CYPHCODE AS CYPHCODE, " +
            $"{SqlProjection.ColumnOrNull(alias, currencyColumn, "CURRENCY", "VARCHAR(10)")}, " +
            $"{alias}.ACTIVE AS ACTIVE";
    }

    /// <summary>
    /// Hesap planı tablosuna (<c>LG_{firm:000}_EMUHACC</c>) giden <c>FROM</c>
    /// kısmı (takma adlı — üstteki <see cref="SqlSelectColumns"/> ile uyum).
    /// </summary>
    public static string SqlFromClause(int firmNumber) =>
        $"FROM {LobjectsTableNames.EMuhAcc(firmNumber)} ACC";

    /// <summary>
    /// Fields missing from the row do not throw: strings become null or empty, the type becomes
    /// Unspecified and the status Inactive.
    /// </summary>
    public static ErpGlAccount FromRow(ErpRow row, ErpProvenance provenance)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(provenance);

        // An absent code becomes an empty string, and Level and ParentCode are derived from that
        // same trimmed value.
        var code = AsString(row, "CODE") ?? string.Empty;
        var account = new ErpGlAccount
        {
            Code = code,
            Name = AsString(row, "DEFINITION_") ?? string.Empty,
            AccountType = ParseAccountType(row),
            Level = ErpGlAccountCode.LevelOf(code),
            ParentCode = ErpGlAccountCode.ParentOf(code),
            SpecodeDefault = AsString(row, "SPECODE"),
            CyphCode = AsString(row, "CYPHCODE"),
            CurrencyCode = AsString(row, "CURRENCY"),
            Status = ParseStatus(row),
            Provenance = provenance,
        };

        // Provider-spesifik birincil anahtar canonical modele karışmasın diye
        // Extensions'a yazılır.
        var logicalRef = AsLong(row, "LOGICALREF");
        // A missing or unparsable LOGICALREF adds no extension entry, so readers must not assume
        // the key exists.
        if (logicalRef is not null)
        {
            account.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
            {
                Name = "LOGICALREF",
                Kind = ErpFieldKind.Int64,
                Origin = ErpFieldOrigin.BackendSystem,
                Value = logicalRef.Value,
            };
        }

        return account;
    }

    public static ErpProvenance BuildProvenance(IErpCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);

        // CapturedAt is the UTC time this method runs, so each call stamps a fresh moment even for
        // identical capabilities.
        return new ErpProvenance
        {
            ProviderName = capabilities.ProviderName,
            ProviderVersion = capabilities.ProviderVersion,
            BackendVersion = capabilities.BackendVersion,
            SchemaFingerprint = capabilities.SchemaFingerprint,
            CapturedAt = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>
    /// Canonical <see cref="ErpGlAccount"/>'ı LOGO'nun <c>DataObject</c> çalışma
    /// nesnesine uygular. Alan aktarımı aday alan adı zincirleriyle
    /// (<see cref="LobjectsDataAccess"/> üzerinden) yapılır.
    /// </summary>
    public static void ApplyToLogo(dynamic dataObj, ErpGlAccount account)
    {
        ArgumentNullException.ThrowIfNull(dataObj);
        ArgumentNullException.ThrowIfNull(account);

        LobjectsDataAccess.SetShorthand(dataObj, "Code", account.Code);
        LobjectsDataAccess.SetFirst(dataObj, account.Name, "DESCRIPTION", "DEFINITION_");
        LobjectsDataAccess.SetFirst(dataObj, MapAccountType(account.AccountType), "AccountType", "ACCOUNT_TYPE", "ACCTYPE");

        // Empty special, cypher and currency codes are skipped rather than written, so an existing
        // value on the data object is left unchanged.
        if (!string.IsNullOrEmpty(account.SpecodeDefault))
        {
            LobjectsDataAccess.SetShorthand(dataObj, "SpeCode", account.SpecodeDefault);
        }

        if (!string.IsNullOrEmpty(account.CyphCode))
        {
            LobjectsDataAccess.SetShorthand(dataObj, "CyphCode", account.CyphCode);
        }

        if (!string.IsNullOrEmpty(account.CurrencyCode))
        {
            LobjectsDataAccess.SetFirst(dataObj, account.CurrencyCode, "Currency", "CCURRENCY");
        }

        // Status is written back as 0 for Active and 1 for every other status, matching the rule
        // that only 0 reads back as active.
        LobjectsDataAccess.SetShorthand(dataObj, "Active", account.Status == ErpRecordStatus.Active ? 0 : 1);
    }

    /// <summary>
    /// Canonical kategoriden LOGO'nun ham <c>ACCTYPE</c> tamsayısına
    /// dönüşüm: 1 Aktif, 2 Pasif, Belirsiz/Ana grup 3.
    /// </summary>
    public static int MapAccountType(ErpGlAccountType type) => type switch
    {
        ErpGlAccountType.Active => 1,
        ErpGlAccountType.Passive => 2,
        _ => 3,
    };

    private static ErpGlAccountType ParseAccountType(ErpRow row)
    {
        var value = AsLong(row, "ACCTYPE");
        if (value is null)
        {
            return ErpGlAccountType.Unspecified;
        }

        // ACCTYPE 1, 2 and 3 map to Active, Passive and Main; any other value, like a missing
        // column, becomes Unspecified, so reading never fails on an unknown code.
        return value.Value switch
        {
            1 => ErpGlAccountType.Active,
            2 => ErpGlAccountType.Passive,
            3 => ErpGlAccountType.Main,
            _ => ErpGlAccountType.Unspecified,
        };
    }

    /// <summary>
    /// Only an ACTIVE value of exactly 0 counts as active; null, a missing column, 1 or any other
    /// number all read as Inactive.
    /// </summary>
    private static ErpRecordStatus ParseStatus(ErpRow row)
        => AsLong(row, "ACTIVE") == 0 ? ErpRecordStatus.Active : ErpRecordStatus.Inactive;

    private static string? AsString(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var value) || value is null or DBNull)
        {
            return null;
        }

        // CHAR(n) sabit uzunluklu — sondaki boşluklar atılır.
        var text = value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        // A whitespace-only value trims to an empty string rather than null; only a null or empty
        // raw text yields null, so padded CHAR columns keep their content without trailing blanks.
        return string.IsNullOrEmpty(text) ? null : text.TrimEnd();
    }

    private static long? AsLong(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var value) || value is null or DBNull)
        {
            return null;
        }

        // Decimal and double are truncated toward zero, so 2.9 becomes 2; any other type goes
        // through invariant-culture integer parsing, and unparsable text yields null instead of
        // throwing.
        return value switch
        {
            long longValue => longValue,
            int intValue => intValue,
            short shortValue => shortValue,
            byte byteValue => byteValue,
            decimal decimalValue => (long)decimalValue,
            double doubleValue => (long)doubleValue,
            _ => long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null,
        };
    }
}
