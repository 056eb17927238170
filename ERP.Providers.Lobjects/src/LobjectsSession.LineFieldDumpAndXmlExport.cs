using System;
using ERP.Core.Contracts;
using ERP.Shared.Contracts;
using System.Runtime.InteropServices;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Bridges the LObjects COM library into the ERP session contract.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    // ─────────────────────────────────────────────────────────────────────
    //  Line enumeration helpers
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Walk the LObjects DataRecord line collection robustly. Tries
    /// <c>DataFields.FieldByName("TRANSACTIONS").Lines</c>,
    /// <c>DataFields.FieldByName("LINES").Lines</c>, <c>TRANSACTIONS</c>, then
    /// <c>Lines</c>. Validates the container by a Count read (appending a line
    /// when it is empty), then index-reads each field of the first line and logs
    /// <c>FieldName</c>, <c>DBFieldName</c>, <c>FieldType</c> and <c>Value</c>.
    /// </summary>
    private static void TryDumpLineFields(dynamic data, Action<string> writeLine)
    {
        object? tx = null;
        // Step 1: try to find any usable transaction container on the data object
        try { tx = data.DataFields.FieldByName("TRANSACTIONS").Lines; } catch { }
        if (tx is null) {
            try { tx = data.DataFields.FieldByName("LINES").Lines; } catch { }
        }
        if (tx is null) {
            try { tx = data.TRANSACTIONS; } catch { }
        }
        if (tx is null) {
            try { tx = data.Lines; } catch { }
        }
        if (tx is null)
        {
            writeLine("  Lines/TRANSACTIONS bulunamadi.");
            return;
        }

        int count;
        try
        {
            // Any exception from the Count read, including a COM or binder failure, ends the dump;
            // the unwrapped message is not used here, so a reflection wrapper may show its own
            // text.
            count = (int)((dynamic)tx).Count;
        }
        catch (Exception ex)
        {
            writeLine("  Lines.Count fail: " + ex.Message);
            return;
        }

        // An empty collection cannot supply a first line to inspect, so one line is appended to
        // the record before probing. This changes the live data object, not a copy.
        if (count <= 0)
        {
            // AppendLine probe
            try { ((dynamic)tx).AppendLine(); count = (int)((dynamic)tx).Count; }
            catch (Exception ex) { writeLine("  AppendLine fail: " + Unwrap(ex).Message); return; }
        }
        // Reached when AppendLine returned without error but Count stayed zero; indexing [0] below
        // would otherwise fail.
        if (count <= 0)
        {
            writeLine("  AppendLine basarili gorundu ama Count=0.");
            return;
        }

        // Only the first line is inspected; every later line is assumed to share its field layout.
        object probe = ((dynamic)tx)[0];
        writeLine($"  Lines.Count={count}, ilk satir tipi={probe.GetType().Name}");

        // Pass A: sub-line indexer probe
        int subCount = -1;
        // A Count of -1 is kept when the line exposes no Count, which sends the walk to Pass B
        // below.
        try { subCount = (int)((dynamic)probe).Count; writeLine($"  line.Count = {subCount}"); }
        catch (Exception ex) { writeLine("  line.Count yok: " + Unwrap(ex).Message); }

        if (subCount > 0)
        {
            int dumped = 0, skipped = 0;
            for (int idx = 0; idx < subCount; idx++)
            {
                try
                {
                    var sub = ((dynamic)probe)[idx];
                    string fname = ((string)sub.FieldName);
                    // Fields matched by IsRefOrCapiField are counted as skipped and never read, so
                    // their values cannot trigger lookups or failures in the dump.
                    if (IsRefOrCapiField(fname))
                    {
                        skipped++;
                        continue;
                    }
                    object? fType = null;
                    // FieldType, DBFieldName and Value are each read in their own try, so one
                    // failing property still lets the rest of the line print.
                    try { fType = sub.FieldType; } catch { }
                    string dbName = "";
                    try { dbName = (string)sub.DBFieldName ?? ""; } catch { }

                    // Read value but NEVER null-out silently
                    object? rawValue = null;
                    try { rawValue = sub.Value; } catch { }

                    // A value that could not be read prints as empty quotes, the same as a
                    // genuinely null value.
                    writeLine($"    [{idx:D3}] FieldName='{fname}' DBFieldName='{dbName}' FieldType={fType} Value='{rawValue}'");
                    dumped++;
                }
                catch (Exception ex) { writeLine($"    [{idx:D3}] read error: {Unwrap(ex).Message}"); }
            }
            // Pass A returning here means the shorthand probe runs only when the line has no
            // positive Count.
            writeLine($"    -> {dumped} alan, {skipped} *REF/Capi atlandi.");
            return;
        }

        // Pass B: shorthand candidates, probed as gettable properties.
        writeLine("  Sub-line indeksleyici yok; shorthand candidate probe yapiliyor...");
        foreach (var name in s_lineShorthandCandidates)
        {
            try
            {
                // InvokeMember is used instead of dynamic access because a name held in a string
                // cannot be bound through dynamic. A COM failure arrives wrapped, hence Unwrap.
                _ = probe.GetType().InvokeMember(name,
                    System.Reflection.BindingFlags.GetProperty,
                    binder: null, target: probe,
                    args: Array.Empty<object?>(),
                    culture: System.Globalization.CultureInfo.InvariantCulture);
                writeLine($"    + line.'{name}' VAR (gettable)");
            }
            catch (Exception ex) when (Unwrap(ex) is { Message: var msg } &&
                (msg.Contains("does not contain a definition") || msg.Contains("Unknown name")))
            {
                // truly missing — skip
            }
            catch (Exception ex)
            {
                // An error other than an unknown-name message suggests the member exists but its
                // getter threw, so it is reported as possibly present.
                writeLine($"    ? line.'{name}' belki var (read fail: {Unwrap(ex).Message})");
            }
        }
    }

    /// <summary>
    /// Unwrap reflection wrapper exceptions so the operator sees the REAL COM
    /// error. <c>InvokeMember</c> wraps COM exceptions inside
    /// <see cref="System.Reflection.TargetInvocationException"/>.
    /// </summary>
    private static Exception Unwrap(Exception ex)
        => ex is System.Reflection.TargetInvocationException t && t.InnerException is { } i ? i : ex;

    /// <summary>
    /// LObjects XML export probe. Tries the string-returning export methods
    /// first, then the file-writing ones (via a temporary file), and logs the
    /// first non-empty result. Missing methods are skipped silently; other
    /// failures are logged.
    /// </summary>
    private static void TryExportXml(dynamic data, Action<string> writeLine)
    {
        foreach (var name in s_xmlStringExportCandidates)
        {
            try
            {
                object? result = (data.GetType().InvokeMember(name,
                    System.Reflection.BindingFlags.InvokeMethod,
                    binder: null, target: data,
                    args: Array.Empty<object?>(),
                    culture: System.Globalization.CultureInfo.InvariantCulture));
                // A non-string result is converted with ToString so that any object return can
                // still be tested for content.
                var s = (result as string) ?? result?.ToString();
                if (!string.IsNullOrWhiteSpace(s))
                {
                    writeLine($"  + '{name}' DONDU ({s.Length} char):");
                    // Output is cut to 8192 characters, with "..." appended, before splitting. For
                    // example, a 20000-character export prints only its first 8192 characters plus
                    // the marker.
                    var lines = (s.Length > 8192 ? s[..8192] + "..." : s).Split('\n');
                    foreach (var l in lines) writeLine("    " + l.TrimEnd('\r'));
                    return;
                }
                // An empty return does not stop the loop; the next candidate is still tried.
                writeLine($"  + '{name}' cagrildi (null/empty donus).");
            }
            catch (Exception ex) when (Unwrap(ex) is { Message: var msg } &&
                (msg.Contains("does not contain a definition") || msg.Contains("Unknown name")))
            {
                // method doesn't exist on this type — skip silently
            }
            catch (Exception ex) { writeLine($"  ! '{name}' hata: {Unwrap(ex).Message}"); }
        }
        foreach (var fileMethod in s_xmlFileExportCandidates)
        {
            try
            {
                // A new GUID per attempt keeps a leftover file from an earlier candidate from
                // being read as this method's output.
                string path = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    $"lobjects_inspect_{Guid.NewGuid():N}.xml");
                data.GetType().InvokeMember(fileMethod,
                    System.Reflection.BindingFlags.InvokeMethod,
                    binder: null, target: data,
                    args: new object?[] { path },
                    culture: System.Globalization.CultureInfo.InvariantCulture);
                // A method that runs but writes no file is passed over silently, and the next
                // candidate is tried.
                if (System.IO.File.Exists(path))
                {
                    var body = System.IO.File.ReadAllText(path);
                    writeLine($"  + '{fileMethod}({path})' DONDU ({body.Length} char):");
                    var lines = (body.Length > 8192 ? body[..8192] + "..." : body).Split('\n');
                    foreach (var l in lines) writeLine("    " + l.TrimEnd('\r'));
                    // The temporary file is removed only on this success path; a failure to delete
                    // is ignored.
                    try { System.IO.File.Delete(path); } catch { }
                    return;
                }
            }
            catch (Exception ex) when (Unwrap(ex) is { Message: var msg } &&
                (msg.Contains("does not contain a definition") || msg.Contains("Unknown name")))
            {
                // method doesn't exist on this type — skip silently
            }
            catch (Exception ex) { writeLine($"  ! '{fileMethod}(path)' hata: {Unwrap(ex).Message}"); }
        }
    }
}
