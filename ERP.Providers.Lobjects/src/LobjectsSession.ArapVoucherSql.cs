/*
 * Reads ARAP voucher data from the Logo SQL database for this session's firm and period.
 * ReadArapVoucherLinesAsync resolves an ArapSchema and fetches the lines of one header by
 * reference. BuildArapVoucherQuerySql turns a filter and an ArapSchema supplied by its caller into
 * a paged header query with parameters. ResolveArpIdentityColumnAsync probes the CL_CARD table for
 * an identity column and keeps the answer in two session fields.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;

namespace ERP.Providers.Lobjects;

/// <summary>
/// SQL Server implementation of <see cref="IErpSession"/> for Logo v3 (Lobjects).
/// Uses <see cref="ErpSqlHelper"/> for read-only data access.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    private async Task<IReadOnlyList<ErpArapVoucherLine>> ReadArapVoucherLinesAsync(long ficheRef, CancellationToken cancellationToken)
    {
        // A zero or negative reference returns an empty list without touching the database.
        if (ficheRef <= 0)
        {
            return Array.Empty<ErpArapVoucherLine>();
        }

        var schema = await ResolveArapSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(schema.LineParentRef))
        {
            // No known line→header link column in this schema → no lines to fetch.
            return Array.Empty<ErpArapVoucherLine>();
        }

        // Only when lines link through SOURCEFREF are matches restricted to rows whose MODULENR
        // equals the mapper's CariModuleNr; other link columns get no extra predicate. The number
        // is written into the SQL text, not passed as a parameter.
        var extraPredicate = string.Equals(schema.LineParentRef, "SOURCEFREF", StringComparison.OrdinalIgnoreCase)
            ? $" AND L.MODULENR = {LobjectsArapVoucherMapper.CariModuleNr}"
            : string.Empty;

        // Without a line-number column, lines are ordered by LOGICALREF, so the result order is
        // still fixed.
        var orderBy = string.IsNullOrWhiteSpace(schema.LineNo)
            ? "L.LOGICALREF"
            : $"L.[{schema.LineNo}]";

        var sql =
            $"SELECT {LobjectsArapVoucherMapper.LineSelectColumns(schema.LineParentRef, schema.LineNo, schema.LineAuxCode, schema.LineDebit)} " +
            $"{LobjectsArapVoucherMapper.LineFromClause(Firm.Number, Period.Number)} " +
            $"WHERE L.[{schema.LineParentRef}] = @fRef{extraPredicate} " +
            $"ORDER BY {orderBy}";

        var lines = new List<ErpArapVoucherLine>(4);
        await foreach (var row in _logoSql.QueryAsync(
                           sql,
                           new[] { ErpSqlParameter.Of("@fRef", ficheRef, System.Data.DbType.Int64) },
                           15,
                           null,
                           cancellationToken).ConfigureAwait(false))
        {
            // Rows are mapped in the order the query returns them, so the list keeps the ORDER BY
            // sequence.
            lines.Add(LobjectsArapVoucherMapper.FromLineRow(row));
        }

        return lines;
    }

    private static (string Sql, IReadOnlyCollection<ErpSqlParameter> Parameters) BuildArapVoucherQuerySql(
        int firmNumber,
        int periodNumber,
        ErpArapVoucherFilter filter,
        ArapSchema schema)
    {
        var whereClauses = new List<string>(5);
        var parameters = new List<ErpSqlParameter>(5);

        if (!string.IsNullOrWhiteSpace(filter.NumberPrefix))
        {
            // The prefix gets a trailing %, so "AB" matches every FICHENO starting with AB; any %
            // or _ inside the prefix also act as LIKE wildcards.
            whereClauses.Add("F.FICHENO LIKE @numberPrefix");
            parameters.Add(ErpSqlParameter.Of("@numberPrefix", filter.NumberPrefix + "%", System.Data.DbType.AnsiString));
        }

        if (filter.DateFrom is { } dateFrom)
        {
            // Both date bounds are inclusive; each filter set adds one clause and one parameter,
            // and all clauses are joined with AND.
            whereClauses.Add("F.DATE_ >= @dateFrom");
            parameters.Add(ErpSqlParameter.Of("@dateFrom", dateFrom.ToDateTime(TimeOnly.MinValue), System.Data.DbType.Date));
        }

        if (filter.DateTo is { } dateTo)
        {
            whereClauses.Add("F.DATE_ <= @dateTo");
            parameters.Add(ErpSqlParameter.Of("@dateTo", dateTo.ToDateTime(TimeOnly.MaxValue), System.Data.DbType.Date));
        }

        if (filter.Type is { } type)
        {
            var trcodes = LobjectsArapVoucherMapper.MapTypeToTrcodes(type);
            // One code is sent as a parameter; several are written inline, e.g. codes 1 and 2 give
            // "F.TRCODE IN (1,2)".
            if (trcodes.Length == 1)
            {
                whereClauses.Add("F.TRCODE = @trcode");
                parameters.Add(ErpSqlParameter.Of("@trcode", trcodes[0], System.Data.DbType.Int32));
            }
            else
            {
                whereClauses.Add($"F.TRCODE IN ({string.Join(",", trcodes)})");
            }
        }

        var whereSql = whereClauses.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", whereClauses);
        // A Take of zero or less becomes 100 and a negative Skip becomes 0, so Take 0, Skip -5
        // yields OFFSET 0 ROWS FETCH NEXT 100 ROWS ONLY.
        var take = filter.Take <= 0 ? 100 : filter.Take;
        var skip = filter.Skip < 0 ? 0 : filter.Skip;

        var sql =
            $"SELECT {LobjectsArapVoucherMapper.HeaderSelectColumns(schema.HeaderTime, schema.HeaderGenExp)} " +
            $"{LobjectsArapVoucherMapper.HeaderFromClause(firmNumber, periodNumber)}{whereSql} " +
            "ORDER BY F.DATE_ DESC, F.FICHENO DESC " +
            $"OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY";

        return (sql, parameters);
    }

    /// <summary>
    /// Returns the name of the identity column (<c>NATIDENTNO</c> or <c>TCKNO</c>) that the
    /// <c>CL_CARD</c> table of this database actually has, or <see langword="null"/> if neither
    /// exists. The result is cached for the lifetime of the session.
    /// </summary>
    private async Task<string?> ResolveArpIdentityColumnAsync(int firmNumber, CancellationToken cancellationToken)
    {
        // The flag, not the column value, marks the cache, so a null result is also remembered.
        if (_arpIdentityResolved)
        {
            return _arpIdentityColumn;
        }

        EnsureSqlHelper();

        // COL_LENGTH yields NULL for a column that does not exist, so a non-null value means the
        // column is present.
        const string probeSql = "SELECT COL_LENGTH(@t, 'NATIDENTNO') AS NAT, COL_LENGTH(@t, 'TCKNO') AS TCK";

        string? resolved = null;
        await foreach (var row in _logoSql!.QueryAsync(
                           probeSql,
                           new[] { ErpSqlParameter.Of("@t", LobjectsTableNames.ClCards(firmNumber), System.Data.DbType.AnsiString) },
                           10,
                           null,
                           cancellationToken).ConfigureAwait(false))
        {
            // NATIDENTNO wins when both columns exist.
            if (row.TryGetValue("NAT", out var nat) && nat is not null && nat is not System.DBNull)
            {
                resolved = "NATIDENTNO";
            }
            else if (row.TryGetValue("TCK", out var tck) && tck is not null && tck is not System.DBNull)
            {
                resolved = "TCKNO";
            }

            // The probe returns a single row; only the first row is read.
            break;
        }

        // The cache is filled only after the query succeeds, so an exception leaves it empty and
        // the next call probes again.
        _arpIdentityColumn = resolved;
        _arpIdentityResolved = true;
        return resolved;
    }
}
