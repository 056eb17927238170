using System.Text.Json;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// JSON-RPC 2.0 기반 메시지 봉투 (단일 라인으로 송수신).
/// </summary>
public sealed record IpcMessage
{
    /// <summary>
    /// Defaults to "2.0" so a message built without setting it still carries the JSON-RPC version.
    /// </summary>
    public string JsonRpc { get; init; } = "2.0";

    /// <summary>요청/응답 상관관계 ID. 통지(notification)는 null.</summary>
    public string? Id { get; init; }

    /// <summary>요청/통지에서는 실제 메서드명. 응답에서는 null.</summary>
    public string? Method { get; init; }

    /// <summary>임의의 직렬화 가능한 페이로드.</summary>
    public JsonElement? Params { get; init; }

    /// <summary>응답에서만 사용.</summary>
    public JsonElement? Result { get; init; }

    public IpcError? Error { get; init; }

    /// <summary>
    /// Request, response and notification are told apart only by which of Id and Method is null; a
    /// message with both null matches none of them.
    /// </summary>
    public bool IsRequest => Id is not null && Method is not null;
    public bool IsResponse => Id is not null && Method is null;
    public bool IsNotification => Id is null && Method is not null;
}
