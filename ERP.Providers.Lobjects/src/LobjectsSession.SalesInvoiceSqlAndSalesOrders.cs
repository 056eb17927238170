using System.Data;
using System.Runtime.CompilerServices;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Providers.Lobjects.Worker;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Logo Tiger <see cref="IErpSession"/> implementation. Holds a child
/// <see cref="Core.Data.ErpSqlHelper"/> for read paths and an STA worker for COM
/// writes. Resources are owned per-session.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession
{
    private async Task<IReadOnlyList<ErpSalesInvoiceLine>> ReadInvoiceLinesAsync(long invoiceRef, CancellationToken cancellationToken)
    {
        // A non-positive reference cannot match a line, so this returns early without resolving
        // the schema or querying.
        if (invoiceRef <= 0) return Array.Empty<ErpSalesInvoiceLine>();

        var schema = await ResolveSalesInvoiceSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);
        // UOM LEFT JOIN'i yalnizca satirda birim adi kolonu yoksa UOMREF kolonu uzerinden ac; o da
        // yoksa sessizce atla.
        var uomRefColumnForJoin = string.IsNullOrWhiteSpace(schema.LineUomName) ? schema.LineUomRef : null;

        var selectColumns = LobjectsSalesInvoiceMapper.LineSelectColumns(
            schema.LineNo, schema.LineDescr, schema.LineUomName, uomRefColumnForJoin);

        var fromClause = LobjectsSalesInvoiceMapper.LineFromClause(
            Firm.Number, Period.Number, uomRefColumnForJoin);

        // STLINE'da tek PK LOGICALREF; LINENO alani Logo'nun yardimci sira kolonu. Sira icin LINENO ile
        // LOGICALREF fallback chain'i kullaniriz - hangisi varsa.
        var orderExpr = string.IsNullOrWhiteSpace(schema.LineNo) ? "L.LOGICALREF" : $"L.[{schema.LineNo}]";
        var sql = $"SELECT {selectColumns} {fromClause} " +
                  $"WHERE L.INVOICEREF = @invRef ORDER BY {orderExpr}";

        var lines = new List<ErpSalesInvoiceLine>(8);
        await foreach (var lineRow in _logoSql!.QueryAsync(sql,
                           new[] { ErpSqlParameter.Of("@invRef", invoiceRef, DbType.Int64) },
                           timeoutSeconds: 15,
                           cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            lines.Add(LobjectsSalesInvoiceMapper.FromLineRow(lineRow));
        }

        return lines;
    }

    /// <summary>
    /// Resolves the per-firm/per-period STINVOICE and STLINE column variants for the current
    /// session. Cached on the session so the columns are resolved only once per
    /// (session, document type).
    /// </summary>
    private async Task<SalesInvoiceSchema> ResolveSalesInvoiceSchemaAsync(int firmNumber, int periodNumber, CancellationToken ct)
    {
        // The cache is not locked, so two concurrent first calls may both resolve the columns.
        // Both produce an equivalent schema, and the last write wins.
        var cached = _salesInvoiceSchema;
        if (cached is not null) return cached;

        var head = LobjectsTableNames.Invoice(firmNumber, periodNumber);
        var line = LobjectsTableNames.StLine(firmNumber, periodNumber);

        // Each candidate list is resolved to the column name present in this firm and period
        // table, or to an empty value. Later SQL uses only the resolved names.
        var headerTime = await ResolveColumnAsync(head, LobjectsSalesInvoiceMapper.HeaderTimeCandidates, ct).ConfigureAwait(false);
        var currSelDetails = await ResolveColumnAsync(head, LobjectsSalesInvoiceMapper.CurrSelDetailsCandidates, ct).ConfigureAwait(false);
        var trCurrRate = await ResolveColumnAsync(head, LobjectsSalesInvoiceMapper.TrCurrRateCandidates, ct).ConfigureAwait(false);
        var lineNo = await ResolveColumnAsync(line, LobjectsSalesInvoiceMapper.LineNoCandidates, ct).ConfigureAwait(false);
        var lineDescr = await ResolveColumnAsync(line, LobjectsSalesInvoiceMapper.LineDescrCandidates, ct).ConfigureAwait(false);
        var lineUomName = await ResolveColumnAsync(line, LobjectsSalesInvoiceMapper.LineUomNameCandidates, ct).ConfigureAwait(false);
        var lineUomRef = await ResolveColumnAsync(line, LobjectsSalesInvoiceMapper.LineUomRefCandidates, ct).ConfigureAwait(false);

        var schema = new SalesInvoiceSchema(headerTime, currSelDetails, trCurrRate, lineNo, lineDescr, lineUomName, lineUomRef);
        _salesInvoiceSchema = schema;
        return schema;
    }

    /// <summary>
    /// Builds the parameterized sales invoice query SQL against the resolved
    /// <paramref name="schema"/>. Optional filters compose AND clauses progressively; the select
    /// list contains only resolved columns.
    /// </summary>
    private static (string Sql, IReadOnlyCollection<ErpSqlParameter> Parameters) BuildSalesInvoiceQuerySql(
        int firmNumber, int periodNumber, ErpSalesInvoiceFilter filter, SalesInvoiceSchema schema)
    {
        var clauses = new List<string>(5);
        var parameters = new List<ErpSqlParameter>(5);

        if (!string.IsNullOrWhiteSpace(filter.NumberPrefix))
        {
            clauses.Add("INV.FICHENO LIKE @numberPrefix");
            // The user text is a parameter value with a trailing %, so it matches by prefix. Any %
            // or _ inside the prefix still acts as a wildcard.
            parameters.Add(ErpSqlParameter.Of("@numberPrefix", filter.NumberPrefix + "%", DbType.AnsiString));
        }

        if (!string.IsNullOrWhiteSpace(filter.ArpCode))
        {
            clauses.Add("ARP.CODE = @arpCode");
            parameters.Add(ErpSqlParameter.Of("@arpCode", filter.ArpCode, DbType.AnsiString));
        }

        if (filter.DateFrom is { } from)
        {
            clauses.Add("INV.DATE_ >= @dateFrom");
            // The day bounds are inclusive: from starts at midnight and to is built with the last
            // time of the day. Both are sent as DbType.Date, so only the date part is compared.
            parameters.Add(ErpSqlParameter.Of("@dateFrom", from.ToDateTime(TimeOnly.MinValue), DbType.Date));
        }

        if (filter.DateTo is { } to)
        {
            clauses.Add("INV.DATE_ <= @dateTo");
            parameters.Add(ErpSqlParameter.Of("@dateTo", to.ToDateTime(TimeOnly.MaxValue), DbType.Date));
        }

        // Filtre: birden fazla trcode donerse IN clause; aksi halde tek trcode.
        if (filter.InvoiceType is { } type)
        {
            var trcodes = MapInvoiceTypeToTrcodes(type);
            // One code goes through a parameter. Several codes are inlined, which is possible
            // because they are ints produced by MapInvoiceTypeToTrcodes, never strings.
            if (trcodes.Length == 1)
            {
                clauses.Add("INV.TRCODE = @trcode");
                parameters.Add(ErpSqlParameter.Of("@trcode", trcodes[0], DbType.Int32));
            }
            else
            {
                // IN literal inline; injection riski yok (int array).
                var inList = string.Join(",", trcodes);
                clauses.Add($"INV.TRCODE IN ({inList})");
            }
        }

        // An empty filter gives no WHERE clause, so the query pages over all invoices of the
        // period.
        var where = clauses.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", clauses);
        // A Take of 0 or less defaults to 100 and a negative Skip becomes 0, so the OFFSET and
        // FETCH values are never negative. For example, Take=0 with Skip=-5 gives OFFSET 0 ROWS
        // FETCH NEXT 100 ROWS ONLY.
        var take = filter.Take <= 0 ? 100 : filter.Take;
        var skip = filter.Skip < 0 ? 0 : filter.Skip;

        var selectColumns = LobjectsSalesInvoiceMapper.HeaderSelectColumns(
            schema.HeaderTime, schema.CurrSelDetails, schema.TrCurrRate);
        var fromClause = LobjectsSalesInvoiceMapper.HeaderFromClause(firmNumber, periodNumber);

        var sql =
            $"SELECT {selectColumns} " +
            $"{fromClause}{where} " +
            "ORDER BY INV.DATE_ DESC, INV.FICHENO DESC " +
            $"OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY";

        return (sql, parameters);
    }

    /// <summary>
    /// Maps the public <see cref="ErpSalesInvoiceType"/> enum to the Logo <c>STINVOICE.TRCODE</c>
    /// value(s): perakende (7), toptan (8), 3 and 4; any other value maps to 0.
    /// </summary>
    private static int[] MapInvoiceTypeToTrcodes(ErpSalesInvoiceType type) => type switch
    {
        ErpSalesInvoiceType.SalesRetail => new[] { 7 },
        ErpSalesInvoiceType.SalesWholesale => new[] { 8 },
        ErpSalesInvoiceType.EFaturaSales => new[] { 3 },
        ErpSalesInvoiceType.EIrsaliyeSales => new[] { 4 },
        _ => new[] { 0 },
    };

    // ---------- SalesOrder reads ----------

    public async Task<ErpResult<ErpSalesOrder>> GetSalesOrderByNumberAsync(string number, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(number);
        EnsureSqlHelper();

        var schema = await ResolveSalesOrderSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);

        var selectColumns = LobjectsSalesOrderMapper.HeaderSelectColumns(schema.ShipDate, schema.Closed);
        var fromClause = LobjectsSalesOrderMapper.HeaderFromClause(Firm.Number, Period.Number);
        var sql = $"SELECT {selectColumns} {fromClause} " +
                  "WHERE O.FICHENO = @no";

        var prov = LobjectsSalesOrderMapper.BuildProvenance(_capabilities);
        ErpRow? header = null;
        // Only the first row is used. If the number were duplicated, the others would be ignored,
        // since there is no ORDER BY.
        await foreach (var row in _logoSql!.QueryAsync(sql,
                           new[] { ErpSqlParameter.Of("@no", number, DbType.AnsiString) },
                           timeoutSeconds: 15,
                           cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            header = row;
            break;
        }

        if (header is null)
        {
            return ErpResult<ErpSalesOrder>.Fail(
                $"SalesOrder bulunamadi: number='{number}' firm={Firm.Number} period={Period.Number}");
        }

        // Lines are loaded in a second query keyed by the header's LOGICALREF.
        var orderRef = header.GetAs<long>("LOGICALREF");
        var lines = await ReadSalesOrderLinesAsync(orderRef, cancellationToken).ConfigureAwait(false);
        return ErpResult<ErpSalesOrder>.Ok(LobjectsSalesOrderMapper.FromHeaderRow(header, lines, prov));
    }

#if false // QuerySalesOrdersAsync ikinci kopya; kullanilan: LobjectsSession.SalesOrderQueryAndBankVoucherRead.cs
    public async IAsyncEnumerable<ErpSalesOrder> QuerySalesOrdersAsync(
        ErpSalesOrderFilter filter,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        EnsureSqlHelper();

        var (sql, parameters) = BuildSalesOrderQuerySql(_capabilities, Firm.Number, Period.Number, filter);
        var prov = LobjectsSalesOrderMapper.BuildProvenance(_capabilities);

        // Each header is mapped with an empty line list, so paging stays a single query.
        await foreach (var row in _logoSql!.QueryAsync(sql, parameters, timeoutSeconds: 15, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            // Liste read path: satirlar bos doner; istemci isterse
            // GetSalesOrderByNumberAsync ile detail cekebilir.
            yield return LobjectsSalesOrderMapper.FromHeaderRow(row, Array.Empty<ErpSalesOrderLine>(), prov);
        }
    }
#endif

    // ---------- SalesOrder writes (COM ObjectEvents) ----------

    public async Task<ErpResult<ErpSalesOrder>> CreateSalesOrderAsync(ErpSalesOrder order, CancellationToken cancellationToken)
    {
        return await UpsertSalesOrderAsync(order, forceCreate: true, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ErpResult<ErpSalesOrder>> UpdateSalesOrderAsync(ErpSalesOrder order, CancellationToken cancellationToken)
    {
        return await UpsertSalesOrderAsync(order, forceCreate: false, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ErpResult> DeleteSalesOrderAsync(string number, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(number);
        EnsureSqlHelper();

        var existingRef = await LookupSalesOrderLogicalRefAsync(number, cancellationToken).ConfigureAwait(false);
        if (existingRef is null)
        {
            return ErpResult.Fail(
                $"SalesOrder bulunamadi: number='{number}' firm={Firm.Number} period={Period.Number}");
        }

        // The delete resolves the reference first, so a number that does not exist returns Fail
        // without touching the worker thread. All dynamic COM calls stay on the STA worker, and
        // the data object is released even if the post throws.
        await _sta.Submit($"lobjects.sales_order.delete[{number}]", () =>
        {
            var unity = _unity;
            var dr = unity.NewDataObject(3); // sales_order module
            try
            {
                ComCrudHelper.ReadDeletePost(_unity, dr, existingRef.Value, $"sales_order number='{number}'");
            }
            finally
            {
                ComCrudHelper.ReleaseSilently(dr);
            }
        }, cancellationToken).ConfigureAwait(false);

        return ErpResult.Ok(ErpResultKind.Deleted);
    }

    // ---------- Internal helpers ----------

    private async Task<ErpResult<ErpSalesOrder>> UpsertSalesOrderAsync(ErpSalesOrder order, bool forceCreate, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(order);
        ArgumentException.ThrowIfNullOrWhiteSpace(order.Number);
        ArgumentException.ThrowIfNullOrWhiteSpace(order.ArpCode);
        EnsureSqlHelper();

        // 1) Pre-resolve ARP + line STOCK refs (read-only, outside STA so worker iterations stay
        //    short). PutRef strict-mode bahanesini once kalkarken ARP yok senaryosunu onceden
        //    saptariz — anlamli hata mesajiyla erken donelim.
        var clientRef = await LookupArpLogicalRefAsync(order.ArpCode, cancellationToken).ConfigureAwait(false);
        if (clientRef is null)
        {
            return ErpResult<ErpSalesOrder>.Fail($"ARP bulunamadi (ArpCode='{order.ArpCode}'); siparis atilamaz.");
        }

        // stockRefs is index-aligned with order.Lines, and the line saver relies on that order. An
        // order with no lines skips the loop, and the write then proceeds with an empty array.
        var stockRefs = new long?[order.Lines.Count];
        for (var i = 0; i < order.Lines.Count; i++)
        {
            var line = order.Lines[i];
            if (string.IsNullOrWhiteSpace(line.ItemCode))
            {
                return ErpResult<ErpSalesOrder>.Fail($"Satir #{line.LineNumber} ItemCode bos.");
            }
            var stockRef = await LookupItemLogicalRefAsync(line.ItemCode, cancellationToken).ConfigureAwait(false);
            if (stockRef is null)
            {
                return ErpResult<ErpSalesOrder>.Fail($"Satir #{line.LineNumber} ItemCode '{line.ItemCode}' bulunamadi.");
            }

            stockRefs[i] = stockRef;
        }

        // For an update the existing LOGICALREF decides the write mode: when no order with this
        // number exists, existingRef stays null, isUpdate becomes false and the update call
        // inserts a new order instead of failing.
        long? existingRef = forceCreate
            ? null
            : await LookupSalesOrderLogicalRefAsync(order.Number, cancellationToken).ConfigureAwait(false);

        // Create refuses a number that already exists so that forceCreate never overwrites an
        // order. This check runs after the ARP and item lookups, so a missing customer or item is
        // reported before a duplicate number.
        if (forceCreate && await LookupSalesOrderLogicalRefAsync(order.Number, cancellationToken).ConfigureAwait(false) is not null)
        {
            return ErpResult<ErpSalesOrder>.Fail(
                $"SalesOrder zaten var: number='{order.Number}' (force create reddedildi).");
        }

        // 2) STA write — unity + LOGICALREF'ler STA thread'inde yasar (capture closure).
        var isUpdate = existingRef is not null;
        var prov = LobjectsSalesOrderMapper.BuildProvenance(_capabilities);
        var resultOrder = await _sta.Submit($"lobjects.sales_order.upsert[{order.Number}]",
            () =>
            {
                var unity = _unity;
                dynamic dr = unity.NewDataObject(3); // LogoDataModuleType.SalesOrder
                try
                {
                    var lastRef = ComCrudHelper.ReadInsertOrUpdatePost(
                        (object)_unity, (object)dr, existingRef, isUpdate,
                        assignHeaderScalars: r =>
                        {
                            // LogoDataModuleType.SalesOrder PutRef ham field ROOT (= LOGICALREF).
                            DynamicComHelpers.PutRef(unity, (object)r, clientRef.Value, strict: false, fieldName: "ARP");

                            // FICHENO IO identity sayac varsa ignored; explicit ile Logo bug atar.
                            var ficheNoField = DynamicComHelpers.TryGetField((object)r, "FICHENO");
                            // FICHENO is written only when the field exists and is not an identity
                            // field. A null field from TryGetField counts as not identity, so the
                            // string set is still attempted.
                            var ficheNoIsIdentity = ficheNoField is not null && DynamicComHelpers.IsIoIdentityField((object)ficheNoField);
                            if (!ficheNoIsIdentity && !string.IsNullOrWhiteSpace(order.Number))
                            {
                                DynamicComHelpers.TrySetFieldString((object)r, "FICHENO", order.Number!);
                            }

                            if (order.ShipDate is { } sd)
                            {
                                // Only the date part of ShipDate is sent, at midnight. Null
                                // optional properties leave the COM fields untouched, so an update
                                // does not clear them.
                                DynamicComHelpers.TrySetFieldDateTime((object)r, "DELIVERYDATE", sd.ToDateTime(TimeOnly.MinValue));
                            }
                            if (order.CurrencyCode is { } cur)
                            {
                                DynamicComHelpers.TrySetFieldString((object)r, "TRCURR", cur);
                            }
                            if (order.Description is { } desc)
                            {
                                DynamicComHelpers.TrySetFieldString((object)r, "DOCODE", desc);
                            }
                        },
                        lineSaver: r => SaveSalesOrderLineInto(unity, r, order.Lines, stockRefs),
                        dumpDeserror: true,
                        caller: $"sales_order number='{order.Number}'");

                    // LINENET recalc + COMMIT icin fresh LOGICALREF (insert sonrasi atanan) gerek.
                    var assignedRef = lastRef is not null && lastRef.Value > 0 ? lastRef.Value : (existingRef ?? 0);
                    if (assignedRef > 0)
                    {
                        RecalcSalesOrderHeaderTotals(unity, assignedRef, order.Number);
                    }

                    // F1-lok data-mutation sonrasi COMMIT (STINVOICE ile birebir).
                    SqlTransactionHelper.SafeCommitTransactions(order.Number);

                    // Order'u Logo'ya yansiyan ref ile yeniden yaz.
                    return new ErpSalesOrder
                    {
                        Number = order.Number,
                        ArpCode = order.ArpCode,
                        Description = order.Description,
                        Lines = order.Lines,
                        ShipDate = order.ShipDate,
                        Closed = order.Closed,
                        CurrencyCode = order.CurrencyCode,
                        Provenance = prov,
                    };
                }
                finally
                {
                    ComCrudHelper.ReleaseSilently(dr);
                }
            }, cancellationToken).ConfigureAwait(false);

        return ErpResult<ErpSalesOrder>.Ok(resultOrder, isUpdate ? ErpResultKind.Updated : ErpResultKind.Created);
    }

    private async Task<long?> LookupSalesOrderLogicalRefAsync(string number, CancellationToken cancellationToken)
    {
        var sql = $"SELECT TOP 1 LOGICALREF FROM {LobjectsTableNames.OrFiche(Firm.Number, Period.Number)} WHERE FICHENO = @no";
        // TOP 1 without ORDER BY means that a duplicated FICHENO yields any one of the matching
        // references. A missing order yields null.
        return await _logoSql!.ExecuteScalarAsync<long?>(sql,
            new[] { ErpSqlParameter.Of("@no", number, DbType.AnsiString) },
            timeoutSeconds: 10,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<ErpSalesOrderLine>> ReadSalesOrderLinesAsync(long orderRef, CancellationToken cancellationToken)
    {
        // This returns early without a query for the same reason as the invoice lines.
        if (orderRef <= 0) return Array.Empty<ErpSalesOrderLine>();

        var schema = await ResolveSalesOrderSchemaAsync(Firm.Number, Period.Number, cancellationToken).ConfigureAwait(false);

        // Birim adi kolonu yoksa UOMREF uzerinden JOIN ac (invoice siniftaki pattern ile ayni).
        var uomRefColumnForJoin = string.IsNullOrWhiteSpace(schema.LineUomName) ? schema.LineUomRef : null;

        var selectColumns = LobjectsSalesOrderMapper.LineSelectColumns(
            schema.LineNo, schema.LineDescr, schema.LineUomName, uomRefColumnForJoin, schema.LineClosed);

        var fromClause = LobjectsSalesOrderMapper.LineFromClause(Firm.Number, Period.Number, uomRefColumnForJoin);

        // This ordering rule is the same as for invoice lines: the line number column when it
        // resolved, otherwise LOGICALREF.
        var orderExpr = string.IsNullOrWhiteSpace(schema.LineNo) ? "L.LOGICALREF" : $"L.[{schema.LineNo}]";
        var sql = $"SELECT {selectColumns} {fromClause} " +
                  $"WHERE L.ORDFICHEREF = @oRef ORDER BY {orderExpr}";

        var lines = new List<ErpSalesOrderLine>(8);
        await foreach (var lineRow in _logoSql!.QueryAsync(sql,
                           new[] { ErpSqlParameter.Of("@oRef", orderRef, DbType.Int64) },
                           timeoutSeconds: 15,
                           cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            lines.Add(LobjectsSalesOrderMapper.FromLineRow(lineRow));
        }

        return lines;
    }

    private async Task<SalesOrderSchema> ResolveSalesOrderSchemaAsync(int firmNumber, int periodNumber, CancellationToken ct)
    {
        // This uses the same unlocked per-session cache as the invoice schema, and it is resolved
        // at most once per session unless calls race.
        var cached = _salesOrderSchema;
        if (cached is not null) return cached;

        var head = LobjectsTableNames.OrFiche(firmNumber, periodNumber);
        var line = LobjectsTableNames.OrFLine(firmNumber, periodNumber);

        var shipDate = await ResolveColumnAsync(head, LobjectsSalesOrderMapper.ShipDateCandidates, ct).ConfigureAwait(false);
        var closed = await ResolveColumnAsync(head, LobjectsSalesOrderMapper.ClosedCandidates, ct).ConfigureAwait(false);
        var lineNo = await ResolveColumnAsync(line, LobjectsSalesOrderMapper.LineNoCandidates, ct).ConfigureAwait(false);
        var lineDescr = await ResolveColumnAsync(line, LobjectsSalesOrderMapper.LineDescrCandidates, ct).ConfigureAwait(false);
        var lineUomName = await ResolveColumnAsync(line, LobjectsSalesOrderMapper.LineUomNameCandidates, ct).ConfigureAwait(false);
        var lineUomRef = await ResolveColumnAsync(line, LobjectsSalesOrderMapper.LineUomRefCandidates, ct).ConfigureAwait(false);
        var lineClosed = await ResolveColumnAsync(line, LobjectsSalesOrderMapper.LineClosedCandidates, ct).ConfigureAwait(false);

        var schema = new SalesOrderSchema(shipDate, closed, lineNo, lineDescr, lineUomName, lineUomRef, lineClosed);
        _salesOrderSchema = schema;
        return schema;
    }
}
