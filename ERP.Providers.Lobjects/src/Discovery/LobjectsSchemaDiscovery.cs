/*
 * Reads the field layout of a range of data types from a COM object and returns a fingerprinted
 * snapshot, without touching data records. DiscoverAsync fixes the list of type numbers and hands
 * the work to StaWorker, so RunOnSta and everything it calls run on that worker. RunOnSta creates
 * one data object per type number and reads its table name and field collection. WalkFields turns
 * each collection into LogoFieldDef entries, descending into sub-group fields. Errors are recorded
 * per type or skipped per field rather than thrown, and COM objects taken along the way are
 * released with ReleaseSilently.
 */
using ERP.Providers.Lobjects.Worker;
using ERP.Shared.Contracts;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ERP.Providers.Lobjects.Discovery;

/// <summary>
/// Logo tarafindaki <c>UnityDataObject</c> aile semasini <b>okur</b>; veri kaydina/aktarimina girmez.
///
/// <para>
/// Semayi <c>UnityDataObject</c>'ten canli okur ve parmak izli bir snapshot uretir.
/// Provider jenerik yaziliyor; varsayilan DataType araligi 0..140.
/// </para>
///
/// <para>
/// Tum erisim COM kurali geregi <see cref="StaWorker"/> icinde yapilir (<see cref="DiscoverAsync"/>).
/// </para>
/// </summary>
public sealed class LobjectsSchemaDiscovery
{
    private readonly StaWorker _sta;
    /// <summary>
    /// Root COM object, kept as a plain object and called through dynamic late binding in RunOnSta.
    /// </summary>
    private readonly object _unity;
    private readonly ILogger<LobjectsSchemaDiscovery> _logger;

    internal LobjectsSchemaDiscovery(StaWorker sta, object unity, ILogger<LobjectsSchemaDiscovery> logger)
    {
        _sta = sta;
        _unity = unity;
        _logger = logger;
    }

    /// <summary>
    /// Verilen <paramref name="dataTypeNumbers"/> listesi (veya 0..<paramref name="maxDataType"/>) icin
    /// semayi okuyup <see cref="LogoSchemaSnapshot"/> dondurur.
    /// Bir DataType icin hata olursa o DataType <c>DiscoverySucceeded=false</c> ile isaretlenir,
    /// geri kalani durmaz — LOGO'da kullanilmayan tablo yuzunden discovery yarim kalmasin.
    /// </summary>
    public Task<LogoSchemaSnapshot> DiscoverAsync(
        string agentId,
        string backendVersion,
        IEnumerable<int>? dataTypeNumbers = null,
        int maxDataType = 140,
        CancellationToken cancellationToken = default)
    {
        // With no list this is 0..maxDataType inclusive, so the default 140 gives 141 numbers; a
        // given list is copied to an array here, on the calling thread, and duplicates in it are
        // each processed again.
        var list = dataTypeNumbers is null
            ? Enumerable.Range(0, maxDataType + 1).ToArray()
            : dataTypeNumbers.ToArray();

        // The returned task completes with the snapshot RunOnSta builds on the worker thread.
        return _sta.Submit(
            "lobjects.discover_schema",
            () => RunOnSta(agentId, backendVersion, list),
            cancellationToken);
    }

    private LogoSchemaSnapshot RunOnSta(string agentId, string backendVersion, int[] dataTypeNumbers)
    {
        var sw = Stopwatch.StartNew();
        var types = new List<LogoDataTypeSchema>(dataTypeNumbers.Length);
        dynamic unity = _unity;

        foreach (var dt in dataTypeNumbers)
        {
            // Per-type state is reset on each pass so that a failure in one type cannot carry over
            // into the next entry.
            object? obj = null;
            string tableName = string.Empty;
            var fields = new List<LogoFieldDef>();
            string? error = null;

            try
            {
                obj = unity.NewDataObject(dt);
                if (obj is null)
                {
                    error = "NewDataObject null";
                }
                else
                {
                    // These two reads each swallow their own exception, so a missing property
                    // leaves the default in place without setting error.
                    try { ((dynamic)obj).ExportAllData = true; } catch { /* semaybiye aileye gore; yoksa bos kalabilir */ }
                    try { tableName = (string)((dynamic)obj).TableName ?? string.Empty; } catch { /* adi alinamadi */ }

                    object? dataFields = null;
                    // A failed DataFields read records an error, but an entry for this type is
                    // still added below.
                    try { dataFields = ((dynamic)obj).DataFields; }
                    catch (Exception ex) { error = "DataFields read: " + ex.Message; }

                    if (dataFields is not null)
                        WalkFields(dataFields, fields, depth: 0);
                }
            }
            catch (Exception ex)
            {
                // The outer catch replaces any message already stored in error.
                error = ex.Message;
            }
            finally
            {
                // Runs even when NewDataObject or a property read throws.
                ReleaseSilently(obj);
            }

            // An entry is added for every requested number; success needs no error and at least
            // one field, so a readable but empty collection counts as failed with a null error.
            types.Add(new LogoDataTypeSchema
            {
                DataTypeNumber = dt,
                TableName = tableName,
                DiscoverySucceeded = error is null && fields.Count > 0,
                DiscoveryError = error,
                Fields = fields
            });
        }

        sw.Stop();
        // The log line shows only the first 16 characters of this fingerprint.
        var fingerprint = SchemaFingerprint.Compute("lobjects", backendVersion, types);
        _logger.LogInformation(
            "Schema discovery tamamlandi: {Count} DataType, {Ok} basari, {ElapsedMs}ms, fp={Fp}",
            types.Count, types.Count(s => s.DiscoverySucceeded), sw.ElapsedMilliseconds, fingerprint[..16]);

        return new LogoSchemaSnapshot
        {
            ProviderName = "lobjects",
            BackendVersion = backendVersion,
            Fingerprint = fingerprint,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            CapturedByAgentId = agentId,
            DataTypes = types
        };
    }

    /// <summary>
    /// Bir alan koleksiyonunu gezer; alt-grup (sub-detail) alanlarini ozyinelemeli okur.
    /// </summary>
    private void WalkFields(object dataFieldsCollection, List<LogoFieldDef> output, int depth)
    {
        // RunOnSta starts at depth 0, so levels 0 through 6 are read; a sub-group nested deeper
        // gets an empty child list.
        if (depth > 6) return; // patolojik/dongu koruma ust siniri

        dynamic col = dataFieldsCollection;
        int count;
        // If Count cannot be read, this collection adds nothing to output.
        try { count = (int)col.Count; } catch { return; }

        for (int i = 0; i < count; i++)
        {
            object? field = null;
            try
            {
                field = col[i];
                // continue still runs the finally block, where a null field is ignored.
                if (field is null) continue;

                // Each property goes through a Safe helper, so an unreadable property gives empty,
                // null, 0 or false instead of dropping the whole field.
                string name = SafeString(() => (string)((dynamic)field).Name);
                string? dbName = SafeNullableString(() => (string)((dynamic)field).DBFieldName);
                int ftype = SafeInt(() => (int)((dynamic)field).FieldType);
                int flen = SafeInt(() => (int)((dynamic)field).Length);
                bool mandatory = SafeBool(() => (bool)((dynamic)field).Mandatory);

                LogoFieldKind kind = MapFieldKind(ftype);

                // Alt-grup (FieldType=8) ise iciye in.
                var children = new List<LogoFieldDef>();
                bool isCollection = kind == LogoFieldKind.SubGrp;
                if (isCollection)
                {
                    object? subFields = null;
                    // Only the first entry of Lines is inspected, so the child layout comes from
                    // row 0; an empty or unreadable Lines leaves children empty.
                    try { subFields = ((dynamic)field).Lines; } catch { /* alt-grup okunamadi */ }
                    if (subFields is not null)
                    {
                        // Alt-grubun ilk satirinin DataFields koleksiyonu okunur.
                        object? nested = null;
                        try { nested = ((dynamic)subFields)[0]; } catch { }
                        if (nested is not null)
                        {
                            object? nestedFields = null;
                            try { nestedFields = ((dynamic)nested).DataFields; } catch { }
                            if (nestedFields is not null)
                            {
                                WalkFields(nestedFields, children, depth + 1);
                                // Inner objects are released before their parents: fields, then
                                // the row, then Lines.
                                ReleaseSilently(nestedFields);
                            }
                            ReleaseSilently(nested);
                        }
                        ReleaseSilently(subFields);
                    }
                }

                // A length of 0 or less, including the 0 that SafeInt gives on failure, is stored
                // as null.
                output.Add(new LogoFieldDef
                {
                    Name = name,
                    DbFieldName = dbName,
                    Kind = kind,
                    Length = flen > 0 ? flen : null,
                    IsMandatory = mandatory,
                    IsCollection = isCollection,
                    Children = children
                });
            }
            catch (Exception ex)
            {
                // The broken field is left out of output while the loop goes on to the next index.
                _logger.LogDebug(ex, "Field walk hata idx={Idx} depth={D}", i, depth);
                // Tek bir alan bozuk diye tum aileyi kaybetme — devam.
            }
            finally
            {
                // Released on every iteration, whether or not the field was added.
                ReleaseSilently(field);
            }
        }
    }

    /// <summary>
    /// UnityDataObjects <c>FieldType</c> degerlerini <see cref="LogoFieldKind"/>'a esler.
    /// </summary>
    private static LogoFieldKind MapFieldKind(int fieldType) => fieldType switch
    {
        1 => LogoFieldKind.Text,
        2 => LogoFieldKind.Numeric,
        3 => LogoFieldKind.Date,
        4 => LogoFieldKind.Time,
        5 => LogoFieldKind.Logical,
        6 => LogoFieldKind.Bitmask,
        7 => LogoFieldKind.MemoBuffer,
        8 => LogoFieldKind.SubGrp,
        9 => LogoFieldKind.Binary,
        _ => LogoFieldKind.Unknown
    };

    /// <summary>
    /// Both a null result and an exception become an empty string.
    /// </summary>
    private static string SafeString(Func<string> get)
    {
        try { return get() ?? string.Empty; } catch { return string.Empty; }
    }

    /// <summary>
    /// Keeps null, so a missing DB field name stays distinct from an empty one.
    /// </summary>
    private static string? SafeNullableString(Func<string> get)
    {
        try { return get(); } catch { return null; }
    }

    private static int SafeInt(Func<int> get)
    {
        // A 0 here maps to LogoFieldKind.Unknown for FieldType and to a null Length.
        try { return get(); } catch { return 0; }
    }

    private static bool SafeBool(Func<bool> get)
    {
        try { return get(); } catch { return false; }
    }

    private static void ReleaseSilently(object? comObject)
    {
        try
        {
            // Only runtime COM wrappers are released; FinalReleaseComObject takes the wrapper's
            // reference count to zero, so the object must not be used afterwards.
            if (comObject is not null && Marshal.IsComObject(comObject))
                Marshal.FinalReleaseComObject(comObject);
        }
        catch { /* swallow — sonraki release denemeleri */ }
    }
}
