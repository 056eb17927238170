/*
 * Reads dispatch and invoice records from firm- and period-specific Logo tables and maps the rows
 * into result objects. Each method builds table names from Firm.Number and Period.Number, composes
 * SQL whose values are passed as parameters, and streams rows through _logoSql.QueryAsync. The
 * dispatch read handles a batch of ids. The invoice and payment reads use only the first row and
 * fall back to a default or null when nothing matches.
 */
using System.Data;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Models;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects;

/// <summary>Logo (MSSQL) oturumu. <see cref="IErpSession"/>'ı doldurur.</summary>
internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    private async Task<IReadOnlyList<DispatchInfo>> ReadDispatchesAsync(IReadOnlyList<long> refs, CancellationToken ct)
    {
        // Non-positive refs are dropped and duplicates removed, and then at most 500 distinct ids
        // are queried; for example [5, 5, 0, 7] becomes [5, 7]. An empty result returns before any
        // SQL is sent, so an empty IN () list is never built.
        var list = refs.Where(r => r > 0).Distinct().Take(500).ToList();
        if (list.Count == 0)
            return Array.Empty<DispatchInfo>();

        var f = LobjectsTableNames.StFiche(Firm.Number, Period.Number);
        var l = LobjectsTableNames.StLine(Firm.Number, Period.Number);
        var c = LobjectsTableNames.ClCards(Firm.Number);
        var p = LobjectsTableNames.Project(Firm.Number);

        // Logo tarafında WHERE LOGICALREF IN (...) — tam kolon listesi (LINECNT + cari + proje + kalem).
        var parms = list.Select((id, i) => ErpSqlParameter.Of($"@p{i}", id, DbType.Int64)).ToArray();
        // Table names are interpolated, while ids reach SQL only as @p0, @p1, … parameters.
        // LINECNT counts every line of the fiche. ZEROPRICE counts only LINETYPE 0 lines whose
        // PRICE is null or 0. LINEPRJ takes the project code of the first line ordered by
        // STFICHELNNO, then LOGICALREF. The LEFT joins keep fiches that have no client or header
        // project, leaving those columns null.
        var sql = $@"SELECT F.LOGICALREF, F.FICHENO, F.DATE_, F.TRCODE, F.CLIENTREF, C.CODE AS ARPCODE, C.DEFINITION_ AS ARPTITLE,
       F.BILLED, F.INVOICEREF, F.CANCELLED, F.NETTOTAL, F.TOTALVAT, F.GROSSTOTAL,
       (SELECT COUNT(*) FROM {l} L WHERE L.STFICHEREF = F.LOGICALREF) AS LINECNT,
       (SELECT COUNT(*) FROM {l} L WHERE L.STFICHEREF = F.LOGICALREF AND L.LINETYPE = 0 AND ISNULL(L.PRICE, 0) = 0) AS ZEROPRICE,
       HP.CODE AS PRJ,
       (SELECT TOP 1 LP.CODE FROM {l} L INNER JOIN {p} LP ON LP.LOGICALREF = L.PROJECTREF
        WHERE L.STFICHEREF = F.LOGICALREF ORDER BY L.STFICHELNNO, L.LOGICALREF) AS LINEPRJ
FROM {f} F LEFT OUTER JOIN {c} C ON C.LOGICALREF = F.CLIENTREF
LEFT OUTER JOIN {p} HP ON HP.LOGICALREF = F.PROJECTREF
WHERE F.LOGICALREF IN ({string.Join(", ", parms.Select(p => p.Name))})";

        // Rows arrive in database order, not the order of refs; refs with no matching fiche are
        // simply absent from the result.
        var result = new List<DispatchInfo>(list.Count);
        await foreach (var r in _logoSql.QueryAsync(sql, parms, timeoutSeconds: 30, cancellationToken: ct).ConfigureAwait(false))
        {
            // Billed and Cancelled are true only when the column value is exactly 1.
            result.Add(new DispatchInfo
            {
                LogicalRef = L(r, "LOGICALREF"),
                Number = S(r, "FICHENO"),
                Date = r.TryGetValue("DATE_", out var d) && d is DateTime dt ? DateOnly.FromDateTime(dt) : null,
                TrCode = (int)L(r, "TRCODE"),
                ClientRef = L(r, "CLIENTREF"),
                ArpCode = S(r, "ARPCODE"),
                ArpTitle = S(r, "ARPTITLE"),
                Billed = L(r, "BILLED") == 1,
                InvoiceRef = L(r, "INVOICEREF"),
                Cancelled = L(r, "CANCELLED") == 1,
                NetTotal = M(r, "NETTOTAL"),
                VatTotal = M(r, "TOTALVAT"),
                GrossTotal = M(r, "GROSSTOTAL"),
                LineCount = (int)L(r, "LINECNT"),
                ZeroPriceLines = (int)L(r, "ZEROPRICE"),
                Project = S(r, "PRJ"),
                LineProject = S(r, "LINEPRJ"),
            });
        }
        return result;
    }

    /// <summary>
    /// Only the first returned row is used, with a 10 second timeout.
    /// </summary>
    private async Task<(string Number, decimal NetTotal, decimal VatTotal, decimal GrossTotal, string? Project)> GetInvoiceSummaryAsync(long invoiceRef, CancellationToken ct)
    {
        var inv = LobjectsTableNames.Invoice(Firm.Number, Period.Number);
        var p = LobjectsTableNames.Project(Firm.Number);
        var sql = $"SELECT I.FICHENO, I.NETTOTAL, I.TOTALVAT, I.GROSSTOTAL, P.CODE AS PRJ FROM {inv} I " +
                  $"LEFT OUTER JOIN {p} P ON P.LOGICALREF = I.PROJECTREF WHERE I.LOGICALREF = @r";
        await foreach (var r in _logoSql.QueryAsync(sql, new[] { ErpSqlParameter.Of("@r", invoiceRef, DbType.Int64) }, timeoutSeconds: 10, cancellationToken: ct).ConfigureAwait(false))
        {
            return (S(r, "FICHENO"), M(r, "NETTOTAL"), M(r, "TOTALVAT"), M(r, "GROSSTOTAL"), S(r, "PRJ"));
        }
        // When no invoice matches, Number is null despite its non-nullable type, and all totals
        // are zero.
        return (null!, 0m, 0m, 0m, null);
    }

    /// <summary>
    /// LINECNT counts lines linked through INVOICEREF, unlike the dispatch read, which links lines
    /// through STFICHEREF.
    /// </summary>
    private async Task<LobjectsInvoiceLinePatch.InvoiceState?> GetInvoiceStateAsync(long invoiceRef, CancellationToken ct)
    {
        var inv = LobjectsTableNames.Invoice(Firm.Number, Period.Number);
        var l = LobjectsTableNames.StLine(Firm.Number, Period.Number);
        var sql = $@"SELECT I.LOGICALREF, I.FICHENO, I.TRCODE, I.CANCELLED, I.ACCOUNTED, I.ACCFICHEREF, I.NETTOTAL, I.TOTALVAT, I.GROSSTOTAL, I.GUID,
       (SELECT COUNT(*) FROM {l} L WHERE L.INVOICEREF = I.LOGICALREF) AS LINECNT, P.CODE AS PRJ
FROM {inv} I
LEFT OUTER JOIN {LobjectsTableNames.Project(Firm.Number)} P ON P.LOGICALREF = I.PROJECTREF
WHERE I.LOGICALREF = @r";
        await foreach (var r in _logoSql.QueryAsync(sql, new[] { ErpSqlParameter.Of("@r", invoiceRef, DbType.Int64) }, timeoutSeconds: 15, cancellationToken: ct).ConfigureAwait(false))
        {
            // Cancelled here is true for any nonzero value, not only 1.
            return new LobjectsInvoiceLinePatch.InvoiceState(
                L(r, "LOGICALREF"),
                S(r, "FICHENO"),
                (int)L(r, "TRCODE"),
                L(r, "CANCELLED") != 0,
                (int)L(r, "ACCOUNTED"),
                L(r, "ACCFICHEREF"),
                M(r, "NETTOTAL"),
                M(r, "TOTALVAT"),
                M(r, "GROSSTOTAL"),
                S(r, "GUID"),
                (int)L(r, "LINECNT"),
                S(r, "PRJ"));
        }
        // No invoice with this ref exists in the current firm and period table.
        return null;
    }

    private async Task<PaytransState?> GetPaytransStateAsync(long transRef, CancellationToken ct)
    {
        var pay = LobjectsTableNames.PayTrans(Firm.Number, Period.Number);
        // The table name is concatenated into the SQL, and the ref is bound as @r; TOP 1 limits
        // the read to a single row.
        var sql = @"SELECT TOP 1 P.LOGICALREF, P.CARDREF, P.SIGN, P.TOTAL, P.PAID, P.CANCELLED, P.TRCURR
FROM " + pay + @" P
WHERE P.LOGICALREF = @r";
        // The first row is mapped by Satir and returned; if no row matches, the method returns
        // null.
        await foreach (var r in _logoSql.QueryAsync(sql, new[] { ErpSqlParameter.Of("@r", transRef, DbType.Int64) }, timeoutSeconds: 30, cancellationToken: ct).ConfigureAwait(false))
            return Satir(r);
        return null;
    }
}
