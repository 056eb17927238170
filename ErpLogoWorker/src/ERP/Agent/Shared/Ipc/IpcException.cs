namespace ERP.Agent.Shared.Ipc;

/// <summary>
/// Handler'dan firlatilan JSON-RPC hatasi: <c>error{code,message}</c> olarak karsi tarafa gider.
/// </summary>
public sealed class IpcException : Exception
{
    public IpcException(int code, string message) : base(message) => Code = code;

    /// <summary>JSON-RPC hata kodu (bkz. <c>IpcErrorCodes</c>).</summary>
    public int Code { get; }
}
