using ERP.Core.Models;

namespace ERP.Core.Exceptions;

/// <summary>Sağlayıcı hata kodu.</summary>
public enum ErpErrorCode
{
    ProviderError = 0,
}

/// <summary>Hatanın oluştuğu arka uç.</summary>
public enum ErpBackend
{
    Lobjects = 0,
}

/// <summary>İşlemin neden başarısız olduğu.</summary>
public enum ErpFailureReason
{
    Unknown = 0,
    MappingFailed,
}

/// <summary>Sağlayıcının ERP tarafında karşılaştığı hata.</summary>
public class ErpProviderException : Exception
{
    public ErpProviderException(string message, Exception? innerException = null) : base(message, innerException) { }

    public ErpProviderException(ErpErrorCode code, string message) : base(message) => Code = code;

    public ErpErrorCode Code { get; }

    public ErpFailureReason Reason { get; init; }
}

/// <summary>Oturum açılamadı (kimlik ya da yapılandırma eksik/yanlış).</summary>
public sealed class ErpAuthenticationException(string message, Exception? innerException = null)
    : ErpProviderException(message, innerException);

/// <summary>Sağlayıcının desteklemediği bir yetenek istendi.</summary>
public sealed class ErpUnsupportedFeatureException(ErpFeature feature)
    : ErpProviderException($"Desteklenmeyen ozellik: {feature}")
{
    public ErpFeature Feature { get; } = feature;
}

/// <summary>İşlemin dayandığı kayıt arka uçta bulunamadı.</summary>
public sealed class ErpNotFoundException(ErpBackend backend, string operation, string message)
    : ErpProviderException($"{backend}/{operation}: {message}")
{
    public ErpBackend Backend { get; } = backend;
    public string Operation { get; } = operation;
}
