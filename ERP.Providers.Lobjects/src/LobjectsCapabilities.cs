/*
 * Answers capability questions about the lobjects provider (which features it supports, whether an
 * entity has a field, what its fields are, and summary metrics) from a schema snapshot that may
 * not exist yet. Until ApplySchema publishes a snapshot, HasField returns false, ListFields
 * returns an empty list and the fingerprint falls back to a constant. Each lookup first resolves
 * the entity to one data type, then walks that type's nested field tree. ApplySchema swaps in both
 * the schema and the backend version, while UpdateBackendVersion changes only the version.
 */
using System.Globalization;
using ERP.Core.Contracts;
using ERP.Core.Models;
using ERP.Shared.Contracts;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Capability introspector için şema kaynağı.
///
/// Constructor'da boş bırakılan schema slot'u <see cref="ApplySchema"/> ile
/// runtime'da doldurulur.
///
/// Thread-safety: _schema/_backendVersion alanları <see cref="Volatile.Read"/>
/// üzerinden okunur ve <see cref="Volatile.Write"/> ile yazılır. Reader tarafı
/// (HasField/ListFields/Metrics) ApplySchema ile yayımlanan atomik pointer'ı
/// görür; tear/stale okuma olmaz.
/// </summary>
internal sealed class LobjectsCapabilities : IErpCapabilities
{
    /// <summary>
    /// Fixed set. Supports is a plain membership test, so any other ErpFeature value returns false.
    /// </summary>
    private static readonly HashSet<ErpFeature> SupportedFeatures = new()
    {
        ErpFeature.Query, ErpFeature.Upsert, ErpFeature.Lineage,
    };

    /// <summary>
    /// Null means no schema discovery has happened yet, and every reader treats that as an empty
    /// schema.
    /// </summary>
    private ERP.Shared.Contracts.LogoSchemaSnapshot? _schema;
    private string _backendVersion;
    private readonly string _providerVersion;

    public LobjectsCapabilities(string providerVersion, string backendVersion)
    {
        _providerVersion = providerVersion;
        _backendVersion = backendVersion;
        // Construction time is only a placeholder until ApplySchema overwrites it with the
        // snapshot's own capture time.
        SchemaCapturedAt = DateTimeOffset.UtcNow;
    }

    public string ProviderName => "lobjects";
    public string ProviderVersion => _providerVersion;
    public string BackendVersion => Volatile.Read(ref _backendVersion);
    public string SchemaFingerprint =>
        Volatile.Read(ref _schema)?.Fingerprint ?? "phase1-hardcoded";

    public DateTimeOffset SchemaCapturedAt { get; private set; }

    public bool Supports(ErpFeature feature) => SupportedFeatures.Contains(feature);

    public bool HasField(string entity, string fieldName)
    {
        // The snapshot is checked before the arguments are validated, so with no snapshot even a
        // blank entity or field name returns false instead of throwing.
        var snap = Volatile.Read(ref _schema);
        if (snap is null) return false;

        ArgumentException.ThrowIfNullOrWhiteSpace(entity);
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);

        var dt = FindDataType(snap, entity);
        if (dt is null) return false;

        // The search covers every nesting depth, so a name that appears only under a child field
        // still counts as present.
        return HasFieldRecursive(dt.Fields, fieldName);
    }

    public IReadOnlyList<ErpFieldDefinition> ListFields(string entity)
    {
        var snap = Volatile.Read(ref _schema);
        // As in HasField, a missing snapshot returns empty before any argument check.
        if (snap is null) return [];

        ArgumentException.ThrowIfNullOrWhiteSpace(entity);

        var dt = FindDataType(snap, entity);
        if (dt is null) return [];

        // ToArray runs the lazy iterator once, so the caller gets a fixed list rather than a
        // re-evaluating sequence.
        return FlattenFields(dt.Fields, parentPath: null).ToArray();
    }

    public IReadOnlyDictionary<string, object> Metrics()
    {
        var snap = Volatile.Read(ref _schema);
        // With no snapshot the keys are still present: schema_discovery false, datatypes 0, and
        // captured_at and fingerprint hold null.
        return new Dictionary<string, object>
        {
            ["schema_discovery"] = snap is not null,
            ["datatypes"] = snap?.DataTypes.Count ?? 0,
            ["captured_at"] = snap?.CapturedAtUtc,
            ["fingerprint"] = snap?.Fingerprint,
        };
    }

    /// <summary>
    /// Capabilities'in schema slot'unu günceller.
    /// Writer/reader ayrımı: dışarıdan sadece reader API'leri açık
    /// (HasField, ListFields, Metrics, BackendVersion).
    /// </summary>
    internal void ApplySchema(ERP.Shared.Contracts.LogoSchemaSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The schema is written before the backend version, so a concurrent reader can briefly see
        // the new schema with the previous version.
        Volatile.Write(ref _schema, snapshot);
        SchemaCapturedAt = snapshot.CapturedAtUtc;
        Volatile.Write(ref _backendVersion, snapshot.BackendVersion);
    }

    internal void UpdateBackendVersion(string backendVersion)
    {
        // Blank versions are rejected here, although the constructor stores whatever it is given.
        ArgumentException.ThrowIfNullOrWhiteSpace(backendVersion);
        Volatile.Write(ref _backendVersion, backendVersion);
    }

    internal ERP.Shared.Contracts.LogoSchemaSnapshot? CurrentSnapshot =>
        Volatile.Read(ref _schema);

    private static ERP.Shared.Contracts.LogoDataTypeSchema? FindDataType(
        ERP.Shared.Contracts.LogoSchemaSnapshot snap, string entity)
    {
        // A numeric entity such as "42" is matched only against DataTypeNumber and never against
        // table names. If several data types match, the first one wins.
        if (int.TryParse(entity, NumberStyles.Integer, CultureInfo.InvariantCulture, out var num))
            return snap.DataTypes.FirstOrDefault(d => d.DataTypeNumber == num);
        return snap.DataTypes.FirstOrDefault(d =>
            string.Equals(d.TableName, entity, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasFieldRecursive(
        IReadOnlyList<ERP.Shared.Contracts.LogoFieldDef> fields, string name)
    {
        foreach (var f in fields)
        {
            // The walk is depth-first and stops at the first case-insensitive name match.
            if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            if (f.Children.Count > 0 && HasFieldRecursive(f.Children, name)) return true;
        }
        return false;
    }

    private static IEnumerable<ErpFieldDefinition> FlattenFields(
        IReadOnlyList<ERP.Shared.Contracts.LogoFieldDef> fields, string? parentPath)
    {
        foreach (var f in fields)
        {
            // Each parent is yielded before its children. IsUserDefined is always false, and a
            // collection field names itself in CollectionOf.
            yield return new ErpFieldDefinition
            {
                Name = f.Name,
                Kind = MapKind(f.Kind),
                MaxLength = f.Length,
                IsMandatory = f.IsMandatory,
                IsUserDefined = false,
                CollectionOf = f.IsCollection ? f.Name : null,
                ParentPath = parentPath,
                NativeName = f.DbFieldName,
            };

            if (f.Children.Count > 0)
            {
                // Top-level fields get a null ParentPath. For a field Details under Lines, the
                // children of Details get "Lines.Details".
                var childPath = parentPath is null ? f.Name : $"{parentPath}.{f.Name}";
                foreach (var child in FlattenFields(f.Children, childPath))
                    yield return child;
            }
        }
    }

    /// <summary>
    /// Char and WideString both map to String, and any kind not listed falls through to Unknown.
    /// </summary>
    private static ErpFieldKind MapKind(ERP.Shared.Contracts.LogoFieldKind k) => k switch
    {
        ERP.Shared.Contracts.LogoFieldKind.Char => ErpFieldKind.String,
        ERP.Shared.Contracts.LogoFieldKind.SInt16 => ErpFieldKind.Int16,
        ERP.Shared.Contracts.LogoFieldKind.SInt32 => ErpFieldKind.Int32,
        ERP.Shared.Contracts.LogoFieldKind.Bool => ErpFieldKind.Boolean,
        ERP.Shared.Contracts.LogoFieldKind.Double => ErpFieldKind.Double,
        ERP.Shared.Contracts.LogoFieldKind.Date => ErpFieldKind.Date,
        ERP.Shared.Contracts.LogoFieldKind.Time => ErpFieldKind.Time,
        ERP.Shared.Contracts.LogoFieldKind.WideString => ErpFieldKind.String,
        ERP.Shared.Contracts.LogoFieldKind.Binary => ErpFieldKind.Binary,
        ERP.Shared.Contracts.LogoFieldKind.Unknown => ErpFieldKind.Unknown,
        _ => ErpFieldKind.Unknown,
    };
}
