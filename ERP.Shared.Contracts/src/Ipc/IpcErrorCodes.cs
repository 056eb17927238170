/*
 * Numeric IPC error codes; the first five match the JSON-RPC 2.0 predefined error codes.
 */
namespace ERP.Shared.Contracts.Ipc;

/// <summary>Reserved IPC error codes.</summary>
public static class IpcErrorCodes
{
    public const int ParseError = -32700;
    public const int InvalidRequest = -32600;
    public const int MethodNotFound = -32601;
    public const int InvalidParams = -32602;
    public const int InternalError = -32603;

    /// <summary>
    /// Worker-specific codes run from -32001 to -32004, inside the -32000 to -32099 server-error
    /// range.
    /// </summary>
    public const int WorkerNotReady = -32001;
    public const int WorkerDraining = -32002;
    public const int Cancelled = -32003;
    public const int OperationFailed = -32004;
}
