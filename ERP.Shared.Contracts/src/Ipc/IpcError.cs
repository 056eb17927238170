/*
 * Error payload carried in IpcMessage.Error: required code and message, optional JSON data.
 */
using System.Text.Json;

namespace ERP.Shared.Contracts.Ipc;

public sealed record IpcError
{
    public required int Code { get; init; }
    public required string Message { get; init; }
    public JsonElement? Data { get; init; }
}
