/*
 * Reads payment-transaction rows from the PAYTRANS table for the current firm and period, and maps
 * each row to a PaytransState. It also routes every data-object inspection overload into one
 * five-argument worker, which either streams lines to a callback or collects them into a list.
 * SonHataKodu returns the unity object's last error code, or null if that code cannot be read.
 */
using System.Globalization;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Models;
using ERP.Providers.Lobjects.Mapping;
using System.Data;
using Microsoft.Extensions.Logging;

#pragma warning disable CA1416

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    private int? SonHataKodu()
    {
        // A failure while reading the code is logged at debug level and becomes null, so callers
        // see "no code" rather than a second exception.
        try { return (int)_unity.GetLastError(); } catch (Exception ex) { _logger.LogDebug(ex, "GetLastError okunamadi"); return null; }
    }

    // PAYTRANS satırını Ref ile okur
    private async Task<Shared.Contracts.Ipc.PaytransState?> ReadPaytransAsync(long transRef, CancellationToken ct)
    {
        var tablo = LobjectsTableNames.PayTrans(Firm.Number, Period.Number);
        // Returns on the first row it gets. When no row has that reference, the loop ends and null
        // is returned.
        await foreach (var row in _logoSql!.QueryAsync(
            $"SELECT LOGICALREF, CARDREF, SIGN, TOTAL, PAID, CANCELLED, TRCURR FROM {tablo} WHERE LOGICALREF = @ref", [ErpSqlParameter.Of("@ref", transRef)], ct: ct))
            return Satir(row);
        return null;
    }

    // Carinin aynı döviz ailesindeki tüm PAYTRANS satırları
    private async Task<IReadOnlyList<Shared.Contracts.Ipc.PaytransState>> ReadCardPaytransAsync(Shared.Contracts.Ipc.PaytransState target, CancellationToken ct)
    {
        var tablo = LobjectsTableNames.PayTrans(Firm.Number, Period.Number);
        // If CurrencyCodes yields one code, codes[0] and codes[^1] are the same, so the IN clause
        // matches just that code.
        var codes = Mapping.LobjectsDebtClose.CurrencyCodes(target.Currency);
        var sql =
            "SELECT P.LOGICALREF, P.CARDREF, P.SIGN, P.TOTAL, P.PAID, P.CANCELLED, P.TRCURR\n" +
            $"FROM {tablo} P\n" +
            "WHERE P.CARDREF = @c AND P.TRCURR IN (@cur0, @cur1)";
        var list = new List<Shared.Contracts.Ipc.PaytransState>();
        await foreach (var row in _logoSql!.QueryAsync(sql, [
            ErpSqlParameter.Of("@c", target.CardRef, DbType.Int64),
            ErpSqlParameter.Of("@cur0", codes[0], DbType.Int64),
            ErpSqlParameter.Of("@cur1", codes[^1], DbType.Int64)], ct: ct).ConfigureAwait(false))
            list.Add(Satir(row));
        return list;
    }

    /// <summary>
    /// Cancelled is true only when CANCELLED equals 1. TRCURR becomes an invariant-culture string,
    /// so 1 gives "1" in every locale.
    /// </summary>
    private static Shared.Contracts.Ipc.PaytransState Satir(ErpRow row) => new()
    {
        Ref = L(row, "LOGICALREF"), CardRef = L(row, "CARDREF"), Sign = (int)L(row, "SIGN"),
        Total = M(row, "TOTAL"), Paid = M(row, "PAID"), Cancelled = L(row, "CANCELLED") == 1,
        Currency = L(row, "TRCURR").ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Passes logical reference 0 and streams lines to the callback.
    /// </summary>
    internal Task InspectDataObjectAsync(int dataType, Action<string> writeLine, CancellationToken cancellationToken)
        => InspectDataObjectAsync(dataType, 0, writeLine, cancellationToken);

    internal async Task<IReadOnlyList<string>> InspectDataObjectToListAsync(int dataType, long logicalRef, CancellationToken cancellationToken)
    {
        var lines = new List<string>(256);
        // Passes true for the worker's flag, whereas the callback overload below passes false. The
        // list starts with room for 256 lines and grows past that as needed.
        await InspectDataObjectAsync(dataType, logicalRef, l => lines.Add(l), true, cancellationToken).ConfigureAwait(false);
        return lines;
    }

    internal Task InspectDataObjectAsync(int dataType, long logicalRef, Action<string> writeLine, CancellationToken cancellationToken)
        => InspectDataObjectAsync(dataType, logicalRef, writeLine, false, cancellationToken);
}
