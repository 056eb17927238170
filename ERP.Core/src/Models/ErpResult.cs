namespace ERP.Core.Models;

/// <summary>Bir yazma/okuma işleminin sonucunun türü.</summary>
public enum ErpResultKind
{
    Failed = 0,
    Ok,
    Created,
    Updated,
    Deleted,
    Cancelled,
}

/// <summary>Alan düzeyinde doğrulama hatası.</summary>
public sealed record ErpValidationError
{
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string? FieldName { get; init; }
}

/// <summary>Hata türü (<see cref="ErpError"/>).</summary>
public enum ErpErrorKind
{
    Unknown = 0,
    Validation,
    NotFound,
}

/// <summary>Türü, iletisi ve isteğe bağlı ayrıntısıyla bir hata.</summary>
public sealed record ErpError(ErpErrorKind Kind, string Message, string? Detail = null);

/// <summary>Değer taşımayan işlem sonucu: başarı ya da ileti ve doğrulama hatalarıyla başarısızlık.</summary>
public class ErpResult
{
    protected ErpResult(bool success, ErpResultKind kind, string? message, IReadOnlyList<ErpValidationError>? errors)
    {
        Success = success;
        Kind = kind;
        Message = message;
        ValidationErrors = errors ?? [];
    }

    public bool Success { get; }
    public ErpResultKind Kind { get; }
    public string? Message { get; }
    public IReadOnlyList<ErpValidationError> ValidationErrors { get; }

    public static ErpResult Ok(ErpResultKind kind = ErpResultKind.Ok) => new(true, kind, null, null);

    public static ErpResult Fail(string message, IReadOnlyList<ErpValidationError>? validationErrors = null)
        => new(false, ErpResultKind.Failed, message, validationErrors);
}

/// <summary>Değer taşıyan işlem sonucu.</summary>
public sealed class ErpResult<T> : ErpResult
{
    private ErpResult(bool success, ErpResultKind kind, T? value, string? message, IReadOnlyList<ErpValidationError>? errors)
        : base(success, kind, message, errors) => Value = value;

    /// <summary>Başarılı sonuçta değer; başarısızlıkta varsayılan.</summary>
    public T? Value { get; }

    /// <summary>Başarısızlık <see cref="ErpError"/> ile verildiyse o hata.</summary>
    public ErpError? Error { get; private init; }

    public static ErpResult<T> Ok(T value, ErpResultKind kind = ErpResultKind.Ok) => new(true, kind, value, null, null);

    public static new ErpResult<T> Fail(string message, IReadOnlyList<ErpValidationError>? validationErrors = null)
        => new(false, ErpResultKind.Failed, default, message, validationErrors);

    public static ErpResult<T> Fail(ErpError error)
        => new(false, ErpResultKind.Failed, default, error.Message, null) { Error = error };
}
