/*
 * Opens a data object from the session's `_unity` handle, either loading an existing record by
 * reference or starting a blank one, and writes a text report through the caller's writeLine
 * callback. Work is handed to `_sta.Submit` with a label and the cancellation token. The report
 * covers the field list, the field access paths, the sub-collections or line fields, and the XML
 * export and property probes. Nothing is saved, and the data object is released as a COM object
 * when the report ends.
 */
using System.Globalization;
using System.Reflection;
using ERP.Providers.Lobjects.Worker;
using ERP.Shared.Contracts;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession
{
    /// <summary>
    /// Bir Unity data nesnesini açar (logicalRef > 0 ise Read/Load ile kayıt okunur; aksi halde
    /// New() ile boş nesne) ve DataFields alanlarını raporlar. includeRefs kapalıysa *REF/Capi
    /// alanları atlanır. Kaydetmez (raporlar).
    /// </summary>
    internal Task InspectDataObjectAsync(
        int dataType, long logicalRef, Action<string> writeLine,
        bool includeRefs, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // The label passed to Submit embeds the type and reference, so a call with dataType 12 and
        // logicalRef 345 is tagged "lobjects.inspect[12#345]".
        return _sta.Submit($"lobjects.inspect[{dataType}#{logicalRef}]", () =>
        {
            dynamic unity = _unity;
            dynamic? data = null;
            try
            {
                data = unity.NewDataObject(dataType);

                //  - mevcut kayıt: Read/Load(logicalRef)
                //  - yeni kayıt: data.New()
                if (logicalRef > 0)
                {
                    var loaded = false;
                    // Each candidate method name is tried in turn with the reference as its only
                    // argument, and the first call that does not throw stops the loop. Exceptions
                    // whose message says the member is missing are skipped silently. Other
                    // exceptions are printed, but the loop still moves on to the next name.
                    foreach (var m in s_readByRefCandidates)
                    {
                        try
                        {
                            data.GetType().InvokeMember(
                                m, BindingFlags.InvokeMethod, null, data,
                                new object[] { logicalRef }, CultureInfo.InvariantCulture);
                            writeLine($"  {m}({logicalRef}) cagrildi.");
                            loaded = true;
                            break;
                        }
                        catch (Exception ex) when (ex.Message.Contains(
                            "does not contain a definition", StringComparison.Ordinal)
                            || ex.Message.Contains("Unknown name", StringComparison.Ordinal))
                        {
                        }
                        catch (Exception ex)
                        {
                            writeLine($"  {m}({logicalRef}) hata: {ex.Message}");
                        }
                    }

                    // If every candidate fails, the report goes on with the unloaded object, so
                    // the field list describes a blank object.
                    if (!loaded)
                    {
                        writeLine("  Read/Load metodu bulunamadi; bos data ile devam.");
                    }
                }
                else
                {
                    // Any failure of New() is swallowed, so a type without New() still gets its
                    // fields listed.
                    try { data.New(); } catch { }
                }

                writeLine($"=== DataFields (DataType={dataType}) — *REF / Capi/DataReference filtreli ===");
                int? fcount = null;
                // If Count cannot be read or cast to int, fcount stays null and the whole field
                // list is skipped. The probes below still run.
                try { fcount = (int)data.DataFields.Count; }
                catch (Exception ex)
                {
                    writeLine("  DataFields.Count yok: " + ex.Message);
                }

                if (fcount is int fc)
                {
                    writeLine($"  DataFields.Count = {fc}");
                    var shown = 0;
                    var noFull = 0;
                    for (var i = 0; i < fc; i++)
                    {
                        try
                        {
                            // Each field is read in its own try block, so one bad index prints an
                            // error line and the loop continues.
                            dynamic f = data.DataFields[i];
                            string fldName = f.FieldName;

                            // With includeRefs off, fields that IsRefOrCapiField selects are
                            // counted in noFull and never printed.
                            if (!includeRefs && IsRefOrCapiField(fldName))
                            {
                                noFull++;
                                continue;
                            }

                            string? type = null;
                            try { type = Convert.ToString(f.FieldType); } catch { }

                            var dbName = "";
                            try { dbName = (string)f.DBFieldName ?? ""; } catch { }

                            var valPart = "";
                            // Values are read only when refs are included and a real record was
                            // requested; a blank object prints no Value part. Kisalt caps long
                            // values.
                            if (includeRefs && logicalRef > 0)
                            {
                                try
                                {
                                    var value = Convert.ToString(f.Value, CultureInfo.InvariantCulture);
                                    valPart = " Value='" + Kisalt(value) + "'";
                                }
                                catch { }
                            }

                            // The index is zero-padded to three digits, so i = 7 prints as
                            // "[007]".
                            writeLine(
                                $"  [{i:D3}] FieldName='{fldName}' DBFieldName='{dbName}' " +
                                $"FieldType={type}{valPart}");
                            shown++;
                        }
                        catch (Exception ex)
                        {
                            writeLine($"  [{i:D3}] read error: {ex.Message}");
                        }
                    }

                    // Fields that failed to read are in neither count. So for 50 fields with 40
                    // shown and 8 skipped, 2 failed.
                    writeLine($"  -> {shown} alan listelendi, {noFull} *REF/Capi atlandi.");
                }

                // Alanlara hangi erişim yollarının (FieldByName, DBFieldByName, doğrudan özellik)
                // bu nesnede çalıştığını dener.
                writeLine("\n=== Erisim yolu probe (hangi API bu surumde var?) ===");
                ProbeAccess(data, writeLine);

                if (includeRefs)
                {
                    // Alanların alt koleksiyonları; yeni nesnede satır eklemeye izin verilir.
                    writeLine("\n=== Alt koleksiyonlar (DataFields[i].Lines, iki seviye) ===");
                    // Appending lines is allowed only for a blank object (logicalRef <= 0), so a
                    // loaded record is not changed by the dump.
                    DumpSubCollections(data, writeLine, allowAppend: logicalRef <= 0);
                }
                else
                {
                    // Satır (Lines) alanlarını dener.
                    writeLine("\n=== TRANSACTIONS / Lines sub-line probe ===");
                    TryDumpLineFields(data, writeLine);
                }

                writeLine("\n=== ExportXML / exportXMLtostring probe (data nesnesi) ===");
                TryExportXml(data, writeLine);

                writeLine("\n=== ExportXML / exportXMLtostring probe (UnityApplication) ===");
                // The XML probe is repeated through the host application object, passing the same
                // data object.
                TryExportXmlFromHost(_unity, data, writeLine);

                // Shorthand properties probe
                writeLine("\n=== Shorthand property probe ===");
                foreach (var name in s_shorthandCandidates)
                {
                    try
                    {
                        // Success means the property can be read with no arguments. Missing-member
                        // messages are ignored, while any other exception is reported as "maybe
                        // present".
                        data.GetType().InvokeMember(
                            name, BindingFlags.GetProperty, null, data, Array.Empty<object>(),
                            CultureInfo.InvariantCulture);
                        writeLine($"  + '{name}' VAR (gettable)");
                    }
                    catch (Exception ex) when (ex.Message.Contains(
                        "does not contain a definition", StringComparison.Ordinal)
                        || ex.Message.Contains("Unknown name", StringComparison.Ordinal))
                    {
                    }
                    catch
                    {
                        writeLine($"  ? '{name}' belki var (read fail)");
                    }
                }
            }
            finally
            {
                // Only the data object created here is released; `_unity` is left alone.
                // FinalReleaseComObject drops every runtime reference to it, so it must not be
                // touched after this block.
                if (data is not null && System.Runtime.InteropServices.Marshal.IsComObject(data))
                {
                    try
                    {
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(data);
                    }
                    catch { }
                }
            }
        }, cancellationToken);

    }

    /// <summary>
    /// Returns "" for null and a string of 60 characters or fewer unchanged. A 75-character value
    /// becomes its first 60 characters plus "...", 63 in all.
    /// </summary>
    private static string Kisalt(string? v) => v is null ? "" : (v.Length <= 60 ? v : v[..60] + "...");

    // Erişim-yolu probe'u: CODE, LOGICALREF vb. alanlara farklı yollardan (DataFields.FieldByName,
    // DataFields.DBFieldByName, nesne üzerindeki FieldByName/DBFieldByName ve doğrudan özellikler)
    // erişmeyi dener ve sonucu yazar.
    private static void ProbeAccess(dynamic data, Action<string> writeLine)
    {
        // Runs one getter and prints its value, or the exception message on failure, so each probe
        // is independent of the others.
        void P(string desc, Func<object?> get)
        {
            try
            {
                var v = get();
                writeLine($"  + {desc} = '{v}'");
            }
            catch (Exception ex)
            {
                writeLine($"  ! {desc} hata: {ex.Message}");
            }
        }

        P("DataFields.FieldByName(\"CODE\").Value",
            () => { dynamic d = data; return d.DataFields.FieldByName("CODE").Value; });
        P("DataFields.DBFieldByName(\"CODE\").Value",
            () => { dynamic d = data; return d.DataFields.DBFieldByName("CODE").Value; });
        P("DataFields.DBFieldByName(\"LOGICALREF\").Value",
            () => { dynamic d = data; return d.DataFields.DBFieldByName("LOGICALREF").Value; });
        P("DataFields.FieldByName(\"INTERNAL_REFERENCE\").Value",
            () => { dynamic d = data; return d.DataFields.FieldByName("INTERNAL_REFERENCE").Value; });
        // The returned field is discarded; "(~callable)" only means the call did not throw.
        P("data.FieldByName(\"CODE\")",
            () => { dynamic d = data; _ = d.FieldByName("CODE"); return "(~callable)"; });
        P("data.DBFieldByName(\"CODE\")",
            () => { dynamic d = data; _ = d.DBFieldByName("CODE"); return "(~callable)"; });
        P("data.LogicalRef",
            () => { dynamic d = data; return d.LogicalRef; });
        P("data.DataReference",
            () => { dynamic d = data; return d.DataReference; });
    }
}
