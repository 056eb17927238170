/*
 * Immutable records describing a captured schema: a snapshot carries provider, version,
 * fingerprint and capture metadata plus one entry per data type, and each entry lists field
 * definitions that nest through Children to any depth.
 */
namespace ERP.Shared.Contracts;

public sealed record LogoSchemaSnapshot
{
    public required string ProviderName { get; init; }
    public required string BackendVersion { get; init; }
    public required string Fingerprint { get; init; }
    public required DateTimeOffset CapturedAtUtc { get; init; }
    public required string CapturedByAgentId { get; init; }
    public required IReadOnlyList<LogoDataTypeSchema> DataTypes { get; init; }
}

public sealed record LogoDataTypeSchema
{
    public required int DataTypeNumber { get; init; }
    public required string TableName { get; init; }
    public required bool DiscoverySucceeded { get; init; }
    /// <summary>
    /// Optional error text, separate from the required success flag.
    /// </summary>
    public string? DiscoveryError { get; init; }
    public required IReadOnlyList<LogoFieldDef> Fields { get; init; }
}

public sealed record LogoFieldDef
{
    public required string Name { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null when not set.
    /// </summary>
    public string DbFieldName { get; init; } = "";
    public required LogoFieldKind Kind { get; init; }
    public int? Length { get; init; }
    public bool IsMandatory { get; init; }
    public bool IsCollection { get; init; }
    /// <summary>
    /// Defaults to an empty array, so leaf fields can be walked without a null check.
    /// </summary>
    public IReadOnlyList<LogoFieldDef> Children { get; init; } = Array.Empty<LogoFieldDef>();
}
