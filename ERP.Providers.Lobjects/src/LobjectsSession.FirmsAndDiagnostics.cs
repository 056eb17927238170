/*
 * Diagnostic and lookup operations for a Lobjects session. Firm and period lists come from SQL
 * through the session's SQL helper, while work on Lobjects COM objects is sent through the STA
 * worker with `Submit` so those objects are only touched on that thread. Objects created per call
 * in these methods are released in `finally` blocks once used. `ScanDataObjectTypesAsync` combines
 * both paths: it gets each type's table name on the STA thread, finds the first row by SQL, then
 * reads that row back through `ReadDataObjectXmlAsync`. Write-out is done through a
 * caller-supplied callback or a tab-separated report string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Models;
using ERP.Providers.Lobjects.Discovery;
using ERP.Providers.Lobjects.Worker;
using ERP.Shared.Contracts;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Logging;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Lobjects STA-bagli native oturum. COM/Lobjects objeleri yalniz
/// <see cref="StaWorker"/>'in STA thread'inde yasar.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    /// <summary>
    /// Tries to get an XML dump of `data` from `unity`, reflecting over the runtime type and
    /// calling each candidate method name in turn. String-returning candidates are tried first, and
    /// the method returns at the first non-blank result. Only if none succeed are file-writing
    /// candidates tried.
    /// </summary>
    private static void TryExportXmlFromHost(object unity, object data, Action<string> writeLine)
    {
        // With no host there is nothing to call, so one line is written and neither candidate loop
        // runs.
        if (unity is null)
        {
            writeLine("  unity null.");
            return;
        }
        // unity.Name(args) -> InvokeMember(InvokeMethod) ile cagrilir;
        // hata olursa sonraki aday denenir.
        var hostType = unity.GetType();
        foreach (var name in s_xmlStringExportCandidates)
        {
            try
            {
                // Each candidate receives `data` as its single argument. If a name does not exist,
                // the filtered catch below skips it silently.
                object? result = hostType.InvokeMember(
                    name,
                    System.Reflection.BindingFlags.InvokeMethod,
                    binder: null,
                    target: unity,
                    args: new object[] { data },
                    culture: CultureInfo.InvariantCulture);
                // A non-string result is shown through `ToString()`. A null or whitespace result
                // falls through to the next candidate.
                var xml = result as string ?? result?.ToString();
                if (!string.IsNullOrWhiteSpace(xml))
                {
                    writeLine($"  + unity.{name}(data) DONDU ({xml.Length} char):");
                    // Output is capped at 12288 characters, with "..." marking the cut. For
                    // example, a 20000-char XML shows its first 12288 chars plus "...", while the
                    // header still reports 20000.
                    var display = xml.Length > 12288 ? xml[..12288] + "..." : xml;
                    // Splitting on '\n' and trimming '\r' gives one indented output line per XML
                    // line for both LF and CRLF text.
                    foreach (var line in display.Split('\n'))
                        writeLine("    " + line.TrimEnd('\r'));
                    return;
                }
            }
            catch (Exception ex) when (Unwrap(ex).Message.Contains("does not contain a definition", StringComparison.Ordinal) ||
                                        Unwrap(ex).Message.Contains("Unknown name", StringComparison.Ordinal))
            {
                // unity'de bu isimde yok, sonrakini dene.
            }
            catch (Exception ex)
            {
                // Errors other than a missing member are reported, and the loop goes on to the
                // next candidate instead of stopping.
                writeLine($"  ! unity.{name}(data) hata: {Unwrap(ex).Message}");
            }
        }
        foreach (var name in s_xmlFileExportCandidates)
        {
            // Each attempt gets a fresh GUID-named file in the temp folder, so candidates never
            // read each other's output.
            var tmpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"lobjects_inspect_{Guid.NewGuid():N}.xml");
            try
            {
                hostType.InvokeMember(
                    name,
                    System.Reflection.BindingFlags.InvokeMethod,
                    binder: null,
                    target: unity,
                    args: new object[] { data, tmpPath },
                    culture: CultureInfo.InvariantCulture);
                // Success here is judged only by the file existing after the call. Any return
                // value is ignored.
                if (System.IO.File.Exists(tmpPath))
                {
                    var xml = System.IO.File.ReadAllText(tmpPath);
                    writeLine($"  + unity.{name}(data,{tmpPath}) DONDU ({xml.Length} char):");
                    var display = xml.Length > 12288 ? xml[..12288] + "..." : xml;
                    foreach (var line in display.Split('\n'))
                        writeLine("    " + line.TrimEnd('\r'));
                    // Delete failures are swallowed, so a locked temp file does not hide the XML
                    // that was already written out.
                    try { System.IO.File.Delete(tmpPath); } catch { /* gecici dosya silinemezse yoksay */ }
                    // The first candidate that produces a file ends the search.
                    break;
                }
            }
            catch (Exception ex) when (Unwrap(ex).Message.Contains("does not contain a definition", StringComparison.Ordinal) ||
                                        Unwrap(ex).Message.Contains("Unknown name", StringComparison.Ordinal))
            {
                // unity'de bu isimde yok, sonrakini dene.
            }
            catch (Exception ex)
            {
                writeLine($"  ! unity.{name}(data,path) hata: {Unwrap(ex).Message}");
            }
        }
    }
    /// <summary>
    /// Belge olustur-birak iterasyonu: NewDataObject + TableName, ardindan
    /// COM objesi birakilir ve bilincli olarak GC.Collect cagrilir.
    /// Test/diagnostic amacli (bellek sizinti probe'u), normal akista kullanilmaz.
    /// </summary>
    internal Task RunLeakIterationAsync(int dataObjectType, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // The whole create/touch/release cycle runs on the STA thread, because the COM objects may
        // only live there.
        return _sta.Submit("leak.iter", () =>
        {
            var unity = _unity;
            object? data = null;
            try
            {
                data = unity.NewDataObject(dataObjectType);
                // Reading `TableName` through dynamic dispatch makes the object do real work
                // before it is released.
                _ = ((dynamic)data!).TableName;
            }
            catch (Exception ex)
            {
                // Failures are only logged, so repeated leak iterations keep running and the
                // returned task still completes normally.
                _logger.LogWarning(ex, "Leak iter NewDataObject/TableName basarisiz; devam.");
            }
            finally
            {
                if (data is not null && Marshal.IsComObject(data))
                {
                    // `FinalReleaseComObject` drops every RCW reference at once, not just one
                    // count.
                    try { Marshal.FinalReleaseComObject(data); } catch { }
                }
                // Collect, wait for finalizers, collect again. The second pass reclaims objects
                // that only became unreachable once their finalizers ran.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }, cancellationToken);
    }

    public async Task<IReadOnlyList<ErpFirm>> ListFirmsAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        EnsureSqlHelper();
        const string sql = "SELECT NR, NAME, TAXNR FROM L_CAPIFIRM ORDER BY NR";
        // Rows map to `ErpFirm` in `NR` order with a 15-second timeout. `Convert.ToInt32` accepts
        // any numeric column type for `NR`.
        var firms = await _logoSql!.QueryAsync(
            sql,
            r => new ErpFirm
            {
                Number = Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture),
                Name = r.IsDBNull(1) ? string.Empty : r.GetString(1),
                TaxNumber = r.IsDBNull(2) ? null : r.GetString(2),
                IsActive = true
            },
            timeoutSeconds: 15,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("ListFirms: {Count} firma", firms.Count);
        return firms;
    }

    public async Task<IReadOnlyList<ErpPeriod>> ListPeriodsAsync(int firmNumber, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        EnsureSqlHelper();
        // L_CAPIPERIOD: firma donemleri; ACTIVE = 1 aktif donem.
        const string sql = """
            SELECT NR, BEGDATE, ENDDATE, ACTIVE
              FROM L_CAPIPERIOD
             WHERE FIRMNR = @firmNr
             ORDER BY NR
            """;
        // The firm number is passed as a typed Int32 parameter, not spliced into the SQL text.
        var periods = await _logoSql!.QueryAsync(
            sql,
            r => new ErpPeriod
            {
                Number = Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture),
                BeginDate = DateOnly.FromDateTime(r.GetDateTime(1)),
                EndDate = DateOnly.FromDateTime(r.GetDateTime(2)),
                IsActive = Convert.ToInt32(r.GetValue(3), CultureInfo.InvariantCulture) == 1
            },
            new[] { ErpSqlParameter.Of("@firmNr", firmNumber, DbType.Int32) },
            timeoutSeconds: 15,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("ListPeriods(firm={FirmNr}): {Count} donem", firmNumber, periods.Count);
        return periods;
    }

    /// <summary>
    /// Lobjects.GetDBConnInfo(ByRef user, ByRef pwd, ByRef dbType, ByRef server, ByRef db, ...) — diagnostic probe.
    /// </summary>
    internal async Task<ErpDbConnInfo> GetDbConnInfoAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // The COM call runs on the STA thread, and the filled-in values are copied out of `args`
        // before the result leaves it.
        return await _sta.Submit("lobjects.getdbconninfo", () =>
        {
            // ByRef out parametreleri (ilk 5'i User, Password, DbType, Server, Database).
            object[] args = { string.Empty, string.Empty, 0, string.Empty, string.Empty, string.Empty, 0, string.Empty };
            var pm = new System.Reflection.ParameterModifier(args.Length);
            // Every slot is marked by-ref so the values COM writes land back in `args`. Without
            // this, the array would keep its empty defaults.
            for (var i = 0; i < args.Length; i++) pm[i] = true;
            _ = _unity.GetType().InvokeMember(
                "GetDBConnInfo",
                System.Reflection.BindingFlags.InvokeMethod,
                binder: null,
                target: _unity,
                args: args,
                modifiers: new[] { pm },
                culture: null,
                namedParameters: null);
            // Only the first five slots are mapped. The last three are filled but unused.
            return new ErpDbConnInfo
            {
                User = (args[0] as string) ?? string.Empty,
                // sifre log/telemetry'ye yazilmaz.
                Password = (args[1] as string) ?? string.Empty,
                DbType = Convert.ToInt32(args[2], CultureInfo.InvariantCulture),
                Server = (args[3] as string) ?? string.Empty,
                Database = (args[4] as string) ?? string.Empty
            };
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// LOGICALREF'i verilen verinin XML projeksiyonu; Read false donerse null.
    /// </summary>
    internal async Task<string?> ReadDataObjectXmlAsync(int dataObjectType, int logicalRef, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        return await _sta
            .Submit("lobjects.readobj", () =>
            {
                var unity = _unity;
                // The object is created before the `try`, so a failure in `NewDataObject` leaves
                // nothing to release.
                object data = unity.NewDataObject(dataObjectType);
                try
                {
                    var read = (bool)((dynamic)data!).Read(logicalRef);
                    if (!read)
                    {
                        // A false `Read` yields null, which callers treat as "no such record"
                        // rather than as an error.
                        return (string?)null;
                    }
                    // Both `ExportToXmlStr` arguments are by-ref outputs. The second slot is
                    // preferred and the first is the fallback, so whichever one holds a string is
                    // returned.
                    var exportResult = new object[] { string.Empty, string.Empty };
                    var pm = new System.Reflection.ParameterModifier(exportResult.Length);
                    pm[0] = pm[1] = true;
                    _ = data!.GetType().InvokeMember(
                        "ExportToXmlStr",
                        System.Reflection.BindingFlags.InvokeMethod,
                        binder: null,
                        target: data!,
                        args: exportResult,
                        modifiers: new[] { pm },
                        culture: null,
                        namedParameters: null);
                    return (string?)(exportResult[1] as string ?? exportResult[0] as string);
                }
                finally
                {
                    // Belge RCW'si hemen birakilir.
                    if (Marshal.IsComObject(data!))
                    {
                        // The object is released on every path, including a false `Read` and an
                        // exception thrown by the export.
                        Marshal.ReleaseComObject(data!);
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 0..maxType arasindaki her DataObjectType icin TableName, ilk LOGICALREF ve Read sonucunu
    /// sekme ayrimli tablo olarak raporlar (diagnostic).
    /// </summary>
    internal async Task<string> ScanDataObjectTypesAsync(int maxType, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        EnsureSqlHelper();
        var sb = new StringBuilder();
        sb.AppendLine("type\ttable\tref\tsonuc");
        // The range is inclusive. For example, `maxType` 3 scans types 0, 1, 2 and 3, giving four
        // rows after the header.
        for (var type = 0; type <= maxType; type++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? table;
            try
            {
                // Each type is a separate STA submission, so a failure or cancellation affects
                // only that row.
                table = await _sta.Submit<string>(
                    $"scan.table[{type}]",
                    () =>
                    {
                        object dyn = _unity.NewDataObject(type);
                        try
                        {
                            return (string)((dynamic)dyn).TableName;
                        }
                        finally
                        {
                            if (System.Runtime.InteropServices.Marshal.IsComObject(dyn))
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(dyn);
                            }
                        }
                    }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A creation error is written as a row, and the scan moves on to the next type.
                sb.AppendLine($"{type}\t?\t?\tNewDataObject HATA: {ex.Message}");
                continue;
            }
            if (string.IsNullOrWhiteSpace(table))
            {
                sb.AppendLine($"{type}\t(yok)\t-\tTableName bos");
                continue;
            }
            // Tablo adaylari: TableName; LG_ ile basliyorsa L_ ve firmaya ozel LG_xxx_ karsiliklari.
            var candidates = new List<string> { table };
            // Table names starting with "LG_" get two more candidates. For example, "LG_ITEMS"
            // with firm 7 adds "L_ITEMS" and "LG_007_ITEMS", since `D3` pads the firm number to
            // three digits.
            if (table.StartsWith("LG_", StringComparison.OrdinalIgnoreCase))
            {
                var d3 = table["LG_".Length..];
                candidates.Add($"L_{d3}");
                candidates.Add($"LG_{Firm.Number:D3}_{d3}");
            }
            long? firstRef = null;
            string? foundTable = null;
            foreach (var cand in candidates)
            {
                try
                {
                    // The candidate name is bracket-quoted, with any "]" doubled so it cannot
                    // close the brackets early. `TOP 1` with `ORDER BY` gives the smallest
                    // `LOGICALREF`.
                    await foreach (var r in _logoSql!.QueryAsync(
                        $"SELECT TOP 1 LOGICALREF AS R FROM [{cand.Replace("]", "]]")}] ORDER BY LOGICALREF",
                        Array.Empty<ErpSqlParameter>(),
                        timeoutSeconds: 10,
                        cancellationToken: cancellationToken)
                        .ConfigureAwait(false))
                    {
                        // NULL or DBNull references are skipped. An empty table leaves `firstRef`
                        // null while the table still counts as found.
                        if (r.TryGetValue("R", out var lrefObj) && lrefObj is not null and not DBNull)
                        {
                            firstRef = Convert.ToInt64(lrefObj, CultureInfo.InvariantCulture);
                            break;
                        }
                    }
                    // The first candidate whose query runs without throwing is kept, even if it
                    // returned no rows.
                    foundTable = cand;
                    break;
                }
                catch (Exception) { /* bu aday yok */ }
            }
            if (foundTable is null)
            {
                sb.AppendLine($"{type}\t{table}\t-\tTablo bulunamadi");
                continue;
            }
            // From here on the report shows the table actually queried, not the raw `TableName`.
            table = foundTable;
            if (firstRef is null)
            {
                sb.AppendLine($"{type}\t{table}\t-\tBOS (kayit yok)");
                continue;
            }
            {
                try
                {
                    // `ReadDataObjectXmlAsync` does its own STA submission. It is awaited here
                    // rather than called from inside another STA work item.
                    var xml = await ReadDataObjectXmlAsync(type, (int)firstRef, cancellationToken).ConfigureAwait(false);
                    // "READ false" means the object refused the reference. "OK" reports the
                    // exported XML's length.
                    var verdict = xml is null ? "READ false" : $"OK (xml {xml.Length})";
                    sb.AppendLine($"{type}\t{table}\t{firstRef}\t{verdict}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"{type}\t{table}\t{firstRef}\tREAD HATA: {ex.Message}");
                }
            }
        }
        return sb.ToString();
    }

    internal Discovery.LobjectsSchemaDiscovery CreateSchemaDiscovery(ILogger<Discovery.LobjectsSchemaDiscovery> logger)
    {
        ThrowIfDisposed();
        // The discovery object shares this session's STA worker and Lobjects object, so its COM
        // calls go to the same thread.
        return new Discovery.LobjectsSchemaDiscovery(_sta, _unity, logger);
    }

    /// <summary>Backend surumunu paylasilan capabilities uzerinde gunceller.</summary>
    internal void UpdateBackendVersion(string newBackendVersion)
    {
        // The change goes into the capabilities object this session holds, so any other holder of
        // that object sees the new backend version.
        _capabilities.UpdateBackendVersion(newBackendVersion);
    }
}
