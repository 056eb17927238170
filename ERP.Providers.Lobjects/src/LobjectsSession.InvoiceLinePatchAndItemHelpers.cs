using System.Globalization;
using System.Runtime.CompilerServices;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects;

/// <summary>Bağlanmış Logo oturumu.</summary>
internal sealed partial class LobjectsSession : IErpSession
{
    /// <summary>Satırın REFERANS alanını sıfırlar: önce <c>FieldByName(refCol)</c>, sonra <c>DBFieldByName(refCol)</c> denenir.
    /// Alan bir KOD alanıysa (adı <paramref name="codeNames"/> içinde) dokunulmaz. Hiçbiri yazılamazsa atlananlara eklenir.</summary>
    private static void ClearRefField(dynamic line, string label, string refColumn, string[] codeNames,
        List<string> written, List<string> skipped)
    {
        var errors = new List<string>(2);
        // Candidates are tried in array order. Both are lambdas, so a lookup that throws is caught
        // per candidate instead of aborting the loop.
        foreach (var read in new (string name, Func<object?> read)[]
                 {
                     ($"{refColumn} (Logo belgesi)", () => line.FieldByName(refColumn)),
                     ($"DBFieldByName({refColumn})", () => line.DBFieldByName(refColumn))
                 })
        {
            try
            {
                dynamic field = read.read();
                if (field is null) { errors.Add($"{read.name}: yok"); continue; }
                string? name = null;
                // If FieldName cannot be read, name stays null and the code-name guard cannot
                // apply, so the field is still set to 0.
                try { name = (string?)field.FieldName; }
                catch { /* FieldName erişimi başarısız */ }
                // A field whose name is one of codeNames is never zeroed. Writing 0 to a code
                // column would blank the code rather than drop the reference, so that candidate is
                // skipped and the next one is tried.
                if (name is not null && codeNames.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase))
                {
                    errors.Add($"{read.name}: kod alani ({name}) — atlandi");
                    continue;
                }
                // The first candidate that accepts 0 ends the method. DBFieldByName is only tried
                // when FieldByName returns null, is a code field, or throws.
                field.Value = 0;
                written.Add($"{label} ← {read.name} = 0 (bosalt)");
                return;
            }
            catch (Exception ex) { errors.Add($"{read.name}: {ex.InnerException?.Message ?? ex.Message}"); }
        }
        // This is reached only when both candidates failed. The collected reasons are joined with
        // " | " so the caller sees why each attempt did not write.
        skipped.Add($"{label}: ref alani ({refColumn}) yazilamadi — {string.Join(" | ", errors)}");
    }

    /// <summary>Satır alanını FieldByName ile sayı olarak okur; boşsa veya okunamazsa null.</summary>
    private static long? LineLong(dynamic line, string name)
    {
        try
        {
            object? v = line.FieldByName(name).Value;
            // A value that Convert cannot turn into an Int64 throws. The outer catch turns that
            // into null, the same result as an empty column.
            return v is null or DBNull ? null : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }
        catch { return null; }
    }

    /// <summary>Fatura satırlarını ACCOUNT/CENTER/PROJECT kodlarıyla birlikte okur (Logo tabloları).</summary>
    private async Task<List<LobjectsInvoiceLinePatch.LineState>> ReadPatchLinesAsync(long invoiceRef, CancellationToken ct)
    {
        string stLine = LobjectsTableNames.StLine(Firm.Number, Period.Number);
        string sql = $@"SELECT L.LOGICALREF, L.INVOICELNNO, L.LINETYPE, A.CODE AS ACC, C.CODE AS CTR, P.CODE AS PRJ,
       L.VATMATRAH, L.VATAMNT, L.TOTAL
FROM {stLine} L
LEFT OUTER JOIN {LobjectsTableNames.EMuhAcc(Firm.Number)} A ON A.LOGICALREF = L.ACCOUNTREF
LEFT OUTER JOIN {LobjectsTableNames.EmCenter(Firm.Number)} C ON C.LOGICALREF = L.CENTERREF
LEFT OUTER JOIN {LobjectsTableNames.Project(Firm.Number)} P ON P.LOGICALREF = L.PROJECTREF
WHERE L.INVOICEREF = @r
ORDER BY L.INVOICELNNO, L.LOGICALREF";
        var list = new List<LobjectsInvoiceLinePatch.LineState>();
        var rows = _logoSql!.QueryAsync(sql, [ErpSqlParameter.Of("@r", invoiceRef, System.Data.DbType.Int64)],
            timeoutSeconds: 15, cancellationToken: ct).ConfigureAwait(false);
        await foreach (var row in rows)
            list.Add(new LobjectsInvoiceLinePatch.LineState(L(row, "LOGICALREF"), (int)L(row, "INVOICELNNO"), (int)L(row, "LINETYPE"),
                S(row, "ACC"), S(row, "CTR"), S(row, "PRJ"), M(row, "VATMATRAH"), M(row, "VATAMNT"), M(row, "TOTAL")));
        return list;
    }

    /// <summary>Yamada geçen kodların Logo'da varlığını ve aktifliğini denetler (yalnızca SELECT).</summary>
    private async Task<Dictionary<(string Key, string Code), string>> ResolveCodeProblemsAsync(
        IReadOnlyList<InvoiceLinePatch> lines, CancellationToken ct)
    {
        var problems = new Dictionary<(string Key, string Code), string>();
        // Field names that FieldKey maps to null and empty codes are dropped. Codes longer than
        // 100 characters are also dropped, so they are never checked and never reported.
        var uniq = lines.SelectMany(l => l.Fields.Select(kv => (Key: LobjectsInvoiceLinePatch.FieldKey(kv.Key), Code: LobjectsInvoiceLinePatch.Norm(kv.Value))))
            .Where(x => x.Key != null && x.Code != null && x.Code.Length <= 100)
            .Select(x => (x.Key, Code: x.Code.ToUpperInvariant())).Distinct().ToList();
        foreach (var (key, code) in uniq)
        {
            // Every key other than ACCOUNT or CENTER falls through to the project table. This
            // relies on FieldKey returning only those three keys.
            string table = key switch
            {
                "ACCOUNT" => LobjectsTableNames.EMuhAcc(Firm.Number),
                "CENTER" => LobjectsTableNames.EmCenter(Firm.Number),
                _ => LobjectsTableNames.Project(Firm.Number)
            };
            long? active = null;
            var rows = _logoSql!.QueryAsync($"SELECT TOP 1 ACTIVE FROM {table} WHERE CODE = @c",
                [ErpSqlParameter.Of("@c", code, System.Data.DbType.AnsiString)], timeoutSeconds: 10, cancellationToken: ct).ConfigureAwait(false);
            await foreach (var row in rows) active = L(row, "ACTIVE");

            // A code with no matching row leaves active null and is reported as missing. Any
            // ACTIVE value other than 0 is reported as passive, so 0 is the only value that counts
            // as usable here.
            if (active is null) problems[(key, code)] = $"Kod Logo'da yok: {code} ({table}).";
            else if (active != 0) problems[(key, code)] = $"Kod pasif: {code} ({table}).";
        }
        return problems;
    }

    /// <summary>LG_&lt;firma&gt;_ITEMS.AUXIL_CODE sütunu var mı? Sonuç oturum boyunca önbellekte tutulur.</summary>
    private async Task<bool> ItemsHaveAuxilCodeAsync(int firmNumber, CancellationToken cancellationToken)
    {
        // The first answer is kept for the whole session, so a column added to ITEMS afterwards is
        // not seen until a new session starts.
        if (_itemsHaveAuxilCode is { } cached) return cached;

        // This may run before any other query in the session, so the SQL helper has to be ready
        // before _logoSql is used.
        EnsureSqlHelper();
        bool has = false;
        var rows = _logoSql!.QueryAsync(
            "SELECT COL_LENGTH(@t, 'AUXIL_CODE') AS L",
            [ErpSqlParameter.Of("@t", LobjectsTableNames.Items(firmNumber), System.Data.DbType.AnsiString)],
            timeoutSeconds: 10, cancellationToken: cancellationToken).ConfigureAwait(false);
        await foreach (var r in rows)
        {
            // COL_LENGTH returns NULL when the column or table does not exist. Only a non-null
            // length counts as present. Only the first row is read.
            has = r.TryGetValue("L", out var v) && v is not (null or DBNull);
            break;
        }
        _itemsHaveAuxilCode = has;
        return has;
    }

#if false // ErpItem/ErpResult baska bir bicimi; kullanilan: LobjectsSession.ItemReads.cs, .ItemAndSalesInvoiceQueries.cs, .Item.cs
    // ---------------------------------------------------------------- IErpItems (stok kartları)

    /// <summary>Koda göre bir stok kartı — aktif kart öncelikli; bulunamazsa Fail.</summary>
    public async Task<ErpResult<ErpItem>> GetItemByCodeAsync(string code, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(code))
            return ErpResult<ErpItem>.Fail(new ErpError(ErpErrorKind.Validation, "Kod boş olamaz."));
        EnsureSqlHelper();
        string items = LobjectsTableNames.Items(Firm.Number);
        bool hasAux = await ItemsHaveAuxilCodeAsync(Firm.Number, cancellationToken).ConfigureAwait(false);
        // AUXIL_CODE is selected only when the column exists. Barcode is read only under the same
        // condition, so S is never asked for a column the query did not return.
        string auxSel = hasAux ? ", I.AUXIL_CODE" : string.Empty;

        const string diag = "Bkz. ERPAPI.log (GETITEMBYCODE): İşlenen kod X; DİGER atlandı; güvenilir hizmet olayı ikinci deneme.";
        try
        {
            var rows = _logoSql!.QueryAsync(
                $"SELECT TOP 1 I.LOGICALREF, I.CODE, I.NAME{auxSel}, I.UNIT_PRICE\r\nFROM {items} I WITH (NOLOCK) WHERE I.CODE = @c ORDER BY I.ACTIVE ASC",
                [ErpSqlParameter.Of("@c", code!.Trim(), System.Data.DbType.AnsiString, 100)],
                timeoutSeconds: 15, cancellationToken: cancellationToken);
            await foreach (var row in rows)
            {
                var item = new ErpItem(
                    Reference: L(row, "LOGICALREF"),
                    Code: S(row, "CODE"),
                    Name: Clip(S(row, "NAME")),
                    Barcode: hasAux ? Left(S(row, "AUXIL_CODE"), 50) : null,
                    Barcodes: null,
                    SalePrice: M(row, "UNIT_PRICE"),
                    CostPrice: null);
                return ErpResult<ErpItem>.Success(item);
            }
            return ErpResult<ErpItem>.Fail(new ErpError(ErpErrorKind.NotFound, $"Stok bulunamadı: {code.Trim()}", diag));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return ErpResult<ErpItem>.Fail(new ErpError(ErpErrorKind.Unknown, "Stok okunamadı.", ex.Message + " (" + diag + ")")); }
    }

    /// <summary>LOGICALREF ile bir stok kartı okur.</summary>
    public async Task<ErpResult<ErpItem>> GetItemByRefAsync(long logicalRef, CancellationToken cancellationToken)
    {
        // Zero and negative references are rejected before any query runs.
        if (logicalRef <= 0) return ErpResult<ErpItem>.Fail(new ErpError(ErpErrorKind.Validation, "Referans boş olamaz."));
        EnsureSqlHelper();
        string items = LobjectsTableNames.Items(Firm.Number);
        bool hasAux = await ItemsHaveAuxilCodeAsync(Firm.Number, cancellationToken).ConfigureAwait(false);
        string auxSel = hasAux ? ", I.AUXIL_CODE" : string.Empty;
        const string diag = "Bkz. ERPAPI.log (GETITEMBYREF): Stok referansı Logo üzerinde doğrudan aranıyor.";
        try
        {
            var rows = _logoSql!.QueryAsync(
                $"SELECT TOP 1 I.LOGICALREF, I.CODE, I.NAME{auxSel}, I.UNIT_PRICE\r\nFROM {items} I WITH (NOLOCK) WHERE I.LOGICALREF = @r",
                [ErpSqlParameter.Of("@r", logicalRef, System.Data.DbType.Int64)],
                timeoutSeconds: 15, cancellationToken: cancellationToken).ConfigureAwait(false);
            await foreach (var row in rows)
            {
                var item = new ErpItem(
                    Reference: L(row, "LOGICALREF"),
                    Code: S(row, "CODE"),
                    Name: Clip(S(row, "NAME")),
                    Barcode: hasAux ? Left(S(row, "AUXIL_CODE"), 50) : null,
                    Barcodes: null,
                    SalePrice: M(row, "UNIT_PRICE"),
                    CostPrice: null);
                return ErpResult<ErpItem>.Success(item);
            }
            return ErpResult<ErpItem>.Fail(new ErpError(ErpErrorKind.NotFound, $"Stok bulunamadı: ref {logicalRef}.", diag));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return ErpResult<ErpItem>.Fail(new ErpError(ErpErrorKind.Unknown, "Stok okunamadı.", ex.Message + " (" + diag + ")")); }
    }

    /// <summary>Stok kartları — kod/ad filtresi sayfalanmış.</summary>
    public async IAsyncEnumerable<ErpItem> QueryItemsAsync(ErpItemFilter filter,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(filter);
        EnsureSqlHelper();
        string items = LobjectsTableNames.Items(Firm.Number);

        string where = "FROM " + items + " I WITH (NOLOCK)";
        var p = new List<ErpSqlParameter>();
        if (!string.IsNullOrWhiteSpace(filter.Code))
        {
            where += " WHERE I.CODE = @f";
            p.Add(ErpSqlParameter.Of("@f", filter.Code.Trim(), System.Data.DbType.AnsiString, 100));
        }
        else if (!string.IsNullOrWhiteSpace(filter.Name))
        {
            where += " WHERE I.NAME LIKE @f";
            // The name is wrapped in % for a contains match. Any % or _ that the caller types also
            // acts as a wildcard.
            p.Add(ErpSqlParameter.Of("@f", "%" + filter.Name.Trim() + "%", System.Data.DbType.String));
        }

        // OFFSET/FETCH (SQL Server 2012+).
        string sql = "SELECT I.LOGICALREF, I.CODE, I.NAME " + where + " ORDER BY I.CODE" +
                     " OFFSET " + (filter.Skip > 0 ? filter.Skip : 0) + " ROWS FETCH NEXT " + filter.Take + " ROWS ONLY";

        var rows = _logoSql!.QueryAsync(sql, p, timeoutSeconds: 30, cancellationToken: cancellationToken).ConfigureAwait(false);
        await foreach (var row in rows)
            yield return new ErpItem(L(row, "LOGICALREF"), S(row, "CODE"), Clip(S(row, "NAME")), null, null, null, null);
    }

    /// <summary>Verilen stoğu Logo'da koda, ada ve barkoda göre arar. Kayıt YAZMAZ.</summary>
    public async Task<ErpResult<ErpItem>> UpsertItemAsync(ErpItem item, CancellationToken cancellationToken)
    {
        if (item is null) return ErpResult<ErpItem>.Fail(new ErpError(ErpErrorKind.Validation, "Stok boş olamaz."));
        EnsureSqlHelper();
        string trimCode = item.Code.Trim();
        // A Code that is empty or only spaces is rejected after trimming, before any SQL runs.
        if (trimCode.Length == 0) return ErpResult<ErpItem>.Fail(new ErpError(ErpErrorKind.Validation, "Stok kodu boş olamaz."));

        string items = LobjectsTableNames.Items(Firm.Number);
        bool hasAux = await ItemsHaveAuxilCodeAsync(Firm.Number, cancellationToken).ConfigureAwait(false);
        string auxSel = hasAux ? ", I.AUXIL_CODE" : string.Empty;

        // The same template serves the code and name lookups: {0} is the optional AUXIL_CODE
        // column and {1} is the table name.
        const string select = "SELECT TOP 1 I.LOGICALREF, I.CODE, I.NAME{0}, I.UNIT_PRICE\r\nFROM {1} I WITH (NOLOCK) WHERE I.CODE = @c ORDER BY I.ACTIVE ASC";
        // Sırayla koda, ada ve barkoda göre aranır.
        string sqlCode = string.Format(select, auxSel, items);
        try
        {
            var rows = _logoSql!.QueryAsync(sqlCode, [ErpSqlParameter.Of("@c", trimCode, System.Data.DbType.AnsiString, 100)],
                timeoutSeconds: 15, cancellationToken: cancellationToken);
            await foreach (var row in rows)
                return ErpResult<ErpItem>.Success(new ErpItem(L(row, "LOGICALREF"), S(row, "CODE"), Clip(S(row, "NAME")),
                    hasAux ? Left(S(row, "AUXIL_CODE"), 50) : null, null, M(row, "UNIT_PRICE"), null));

            if (!string.IsNullOrWhiteSpace(item.Name))
            {
                // The name lookup reuses the code template and swaps only the WHERE column. The
                // parameter keeps the name @c and is typed as Unicode for NAME.
                string sqlName = string.Format(select, auxSel, items).Replace("I.CODE = @c", "I.NAME = @c");
                var rows2 = _logoSql.QueryAsync(sqlName, [ErpSqlParameter.Of("@c", item.Name.Trim(), System.Data.DbType.String)],
                    timeoutSeconds: 15, cancellationToken: cancellationToken);
                await foreach (var row2 in rows2)
                    return ErpResult<ErpItem>.Success(new ErpItem(L(row2, "LOGICALREF"), S(row2, "CODE"), Clip(S(row2, "NAME")),
                        hasAux ? Left(S(row2, "AUXIL_CODE"), 50) : null, null, M(row2, "UNIT_PRICE"), null));
            }

            // Barcode wins over Barcodes. The first non-blank entry of Barcodes is used only when
            // Barcode is blank.
            string? bc = string.IsNullOrWhiteSpace(item.Barcode) ? item.Barcodes?.FirstOrDefault(b => !string.IsNullOrWhiteSpace(b)) : item.Barcode;
            // The barcode search needs AUXIL_CODE. Without that column, a card found only by
            // barcode ends as NotFound.
            if (!string.IsNullOrWhiteSpace(bc) && hasAux)
            {
                const string sqlBc = "SELECT TOP 1 I.LOGICALREF, I.CODE, I.NAME, I.AUXIL_CODE, I.UNIT_PRICE\r\n" +
                    "FROM {U} I WITH (NOLOCK) WHERE I.AUXIL_CODE = @c ORDER BY I.ACTIVE ASC";
                string sql = sqlBc.Replace("{U}", items);
                var rowsBc = _logoSql.QueryAsync(sql, [ErpSqlParameter.Of("@c", bc.Trim(), System.Data.DbType.AnsiString, 50)],
                    timeoutSeconds: 15, cancellationToken: cancellationToken);
                await foreach (var row3 in rowsBc)
                    return ErpResult<ErpItem>.Success(new ErpItem(L(row3, "LOGICALREF"), S(row3, "CODE"), Clip(S(row3, "NAME")),
                        Left(S(row3, "AUXIL_CODE"), 50), null, M(row3, "UNIT_PRICE"), null));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return ErpResult<ErpItem>.Fail(new ErpError(ErpErrorKind.Unknown, "Stok seçilemedi.", ex.Message));
        }
        // This is reached only when all applicable lookups found nothing. Nothing is inserted or
        // updated.
        return ErpResult<ErpItem>.Fail(new ErpError(ErpErrorKind.NotFound, $"Stok bulunamadı: {trimCode}"));
    }
#endif

    /// <summary>Koda göre stok kartını siler (hayalet denetimi olmadan).</summary>
    public Task<ErpResult> DeleteItemAsync(string code, CancellationToken cancellationToken)
        => DeleteItemAsync(code, false, cancellationToken);
}
