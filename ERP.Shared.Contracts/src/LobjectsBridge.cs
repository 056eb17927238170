using System.Text.Json.Serialization;

namespace ERP.Shared.Contracts;

/// <summary>Generic typed-noun invoke. Returns the JSON-serialized result.</summary>
public sealed record LobjectsBridgeInvokeRequest
{
    public required string RequestId { get; init; }
    /// <summary>
    /// Names the operation; ParamsJson is passed through without the agent reading it.
    /// </summary>
    public required string Operation { get; init; }
    /// <summary>JSON-encoded operation parameters. Caller serializes; agent does not interpret.</summary>
    public string? ParamsJson { get; init; }
}

public sealed record LobjectsBridgeInvokeResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    /// <summary>JSON-encoded operation result. Null on failure.</summary>
    public string? ResultJson { get; init; }
    /// <summary>
    /// Optional numeric code alongside ErrorMessage; either may be null even when Success is false.
    /// </summary>
    public int? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
}
