/*
 * Reads single item rows from the firm's LOGO item table, looked up either by code or by logical
 * reference, and resolves a characteristic code and value pair to its row references. Both item
 * readers take the same path: a disposal check, input validation, EnsureSqlHelper, a probe for the
 * AUXIL_CODE column, a parameterized SELECT built by LobjectsItemMapper, and mapping of the first
 * returned row. A lookup that finds no row returns a failed result, not an exception. Every query
 * goes through the session's shared _logoSql helper and uses the current Firm.Number.
 */
using System.Data;
using System.Globalization;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using Microsoft.Data.SqlClient;

namespace ERP.Providers.Lobjects;

/// <summary>
/// LOGO Object (MSSQL) provider oturumu.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    public async Task<ErpResult<ErpItem>> GetItemByCodeAsync(
        string code,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // A null or blank code throws here. A non-positive logical reference in the sibling method
        // returns a failure result instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);

        EnsureSqlHelper();

        // The result of the column probe decides the select list, so the same query also works for
        // firms whose item table has no AUXIL_CODE column.
        bool hasAuxilCode = await ItemsHaveAuxilCodeAsync(Firm.Number, cancellationToken).ConfigureAwait(false);

        string sql =
            "SELECT " + LobjectsItemMapper.SqlSelectColumns(hasAuxilCode) +
            " " + LobjectsItemMapper.SqlFromClause(Firm.Number) +
            " WHERE ITM.CODE = @code";

        var parameters = new ErpSqlParameter[]
        {
            ErpSqlParameter.Of("@code", code, DbType.AnsiString),
        };

        var provenance = LobjectsItemMapper.BuildProvenance(_capabilities);

        // The loop returns on its first row, so at most one row is ever mapped and any later rows
        // are not read.
        await foreach (var row in _logoSql.QueryAsync(sql, parameters, 15, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            var item = LobjectsItemMapper.FromRow(row, provenance);
            return ErpResult<ErpItem>.Ok(item);
        }

        // This line is reached only when the query returns no rows. The message carries both the
        // code and the firm number for diagnosis.
        return ErpResult<ErpItem>.Fail(
            $"Item bulunamadi: code='{code}' firm={Firm.Number}");
    }

    /// <summary>
    /// LOGO <c>LG_{firm}_ITEMS.LOGICALREF</c> (BIGINT) alanina gore tek ITEMS
    /// satiri getirir. <c>logicalRef &lt;= 0</c> argumentu
    /// <see cref="ErpResult{T}.Fail(string, IReadOnlyList{ErpValidationError}?)"/>
    /// ile siniflandirilmis sekilde reddedilir (provider exception firlatilmaz).
    /// Parametrize <see cref="SqlCommand"/> read-only. Kesif zamani
    /// <c>AUXIL_CODE</c> kolon varligi dinamik degerlendirilir.
    /// </summary>
    public async Task<ErpResult<ErpItem>> GetItemByLogicalRefAsync(
        long logicalRef,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Zero and negative references are rejected before EnsureSqlHelper or any database call.
        if (logicalRef <= 0)
        {
            return ErpResult<ErpItem>.Fail(
                $"Gecersiz LOGICALREF: {logicalRef} (pozitif olmali).");
        }

        EnsureSqlHelper();

        bool hasAuxilCode = await ItemsHaveAuxilCodeAsync(Firm.Number, cancellationToken).ConfigureAwait(false);

        string sql =
            "SELECT " + LobjectsItemMapper.SqlSelectColumns(hasAuxilCode) +
            " " + LobjectsItemMapper.SqlFromClause(Firm.Number) +
            " WHERE ITM.LOGICALREF = @ref";

        var parameters = new ErpSqlParameter[]
        {
            ErpSqlParameter.Of("@ref", logicalRef, DbType.Int64),
        };

        var provenance = LobjectsItemMapper.BuildProvenance(_capabilities);

        await foreach (var row in _logoSql.QueryAsync(sql, parameters, 15, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            var item = LobjectsItemMapper.FromRow(row, provenance);
            return ErpResult<ErpItem>.Ok(item);
        }

        return ErpResult<ErpItem>.Fail(
            $"Item bulunamadi: logicalRef={logicalRef} firm={Firm.Number}");
    }

    /// <summary>
    /// Ozellik kodu (CHARCODE) ve deger (CHARVAL, kod veya ad) ciftini LOGICALREF
    /// karsiliklarina cozer; kod eslesmesi ad eslesmesine tercih edilir.
    /// Bulunamazsa <c>null</c> doner.
    /// </summary>
    private async Task<(long CharCodeRef, long CharValueRef, string CharCode, string ValueCode)?> ResolveCharValueAsync(
        string charCode,
        string value,
        CancellationToken ct)
    {
        // The ORDER BY ranks a CODE match 0 and a NAME match 1, so TOP 1 prefers a code match. For
        // example, if @v is 'RED', one value row has CODE 'RED' and another has NAME 'RED', the
        // row with CODE 'RED' is returned.
        string sql =
            $"SELECT TOP 1 C.LOGICALREF AS CR, V.LOGICALREF AS VR, C.CODE AS CC, V.CODE AS VC FROM {LobjectsTableNames.CharCode(Firm.Number)} C " +
            $"JOIN {LobjectsTableNames.CharVal(Firm.Number)} V ON V.CHARCODEREF = C.LOGICALREF " +
            "WHERE C.CODE = @c AND (V.CODE = @v OR V.NAME = @v) ORDER BY CASE WHEN V.CODE = @v THEN 0 ELSE 1 END";

        var parameters = new ErpSqlParameter[]
        {
            ErpSqlParameter.Of("@c", charCode.Trim(), DbType.AnsiString),
            ErpSqlParameter.Of("@v", value.Trim(), DbType.AnsiString),
        };

        await foreach (var row in _logoSql.QueryAsync(sql, parameters, 10, cancellationToken: ct).ConfigureAwait(false))
        {
            long charCodeRef = Convert.ToInt64(row["CR"], CultureInfo.InvariantCulture);
            long charValueRef = Convert.ToInt64(row["VR"], CultureInfo.InvariantCulture);
            // Database codes are returned, so a value found by its NAME comes back as its CODE. A
            // null column becomes an empty string.
            string resolvedCharCode = Convert.ToString(row["CC"], CultureInfo.InvariantCulture) ?? "";
            string resolvedValueCode = Convert.ToString(row["VC"], CultureInfo.InvariantCulture) ?? "";
            return (charCodeRef, charValueRef, resolvedCharCode, resolvedValueCode);
        }

        // A null result means no value row under this characteristic code matched the value by
        // code or by name.
        return null;
    }
}
