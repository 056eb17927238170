namespace ERP.Shared.Contracts;

/// <summary>
/// Bridge DTO for the generic-data get path; the object is picked by its type and logical reference
/// together.
/// </summary>
public sealed record GenericDataBridgeGetRequest
{
    public required string RequestId { get; init; }
    public required int DataObjectType { get; init; }
    public required int LogicalRef { get; init; }
}

/// <summary>
/// Bridge DTO for the generic-data get path.
/// </summary>
public sealed record GenericDataBridgeGetResponse
{
    public required string RequestId { get; init; }
    public required bool Found { get; init; }
    /// <summary>Generic data as XML; populated only when <see cref="Found"/> is true.</summary>
    public string? Xml { get; init; }
    /// <summary>
    /// Text of the failure, if any, on the bridge side.
    /// </summary>
    public string? ErrorMessage { get; init; }
}
