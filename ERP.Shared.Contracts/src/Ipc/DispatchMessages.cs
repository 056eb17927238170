/*
 * Immutable request and result records, mostly paired by name, for deleting with a success flag,
 * fetching generic data as XML, diagnostic inspection returning text lines, and general-ledger
 * account upsert, lookup by code and filtered queries. Members marked required must be set in the
 * object initializer, or the code does not compile.
 */
namespace ERP.Shared.Contracts.Ipc;

public sealed record DispatchDeleteResult
{
    public required bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed record GenericDataGetRequest
{
    public required int DataObjectType { get; init; }
    public required int LogicalRef { get; init; }
}

public sealed record GenericDataGetResult
{
    public required bool Found { get; init; }
    public string? Xml { get; init; }
    public string? Error { get; init; }
}

public sealed record DiagInspectRequest
{
    public required int DataObjectType { get; init; }
    /// <summary>
    /// Unlike the required int in GenericDataGetRequest, this reference is optional and typed long.
    /// </summary>
    public long? LogicalRef { get; init; }
}

public sealed record DiagInspectResult
{
    public required IReadOnlyList<string> Lines { get; init; }
}

public sealed record GlAccountUpsertRequest
{
    public required ERP.Core.Models.Entities.ErpGlAccount Account { get; init; }
}

public sealed record GlAccountGetRequest
{
    public required string Code { get; init; }
}

public sealed record GlAccountGetResult
{
    public required bool Found { get; init; }
    public ERP.Core.Models.Entities.ErpGlAccount? Account { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed record GlAccountQueryRequest
{
    /// <summary>
    /// Both members have defaults, so an empty initializer still gives a new filter and the filter
    /// type's DefaultHardCap.
    /// </summary>
    public ERP.Core.Models.Entities.ErpGlAccountFilter Filter { get; init; } = new();
    public int HardCap { get; init; } = ERP.Core.Models.Entities.ErpGlAccountFilter.DefaultHardCap;
}

public sealed record GlAccountQueryResult
{
    public required IReadOnlyList<ERP.Core.Models.Entities.ErpGlAccount> Accounts { get; init; }
    public required int Total { get; init; }
    public required bool TruncatedByHardCap { get; init; }
}
