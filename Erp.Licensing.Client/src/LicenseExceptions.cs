using ObtaZa.Core.Api;

namespace Erp.Licensing.Client;

/// <summary>
/// Done reaching the license server and no grant could be obtained (network, DNS, timeout, 5xx).
/// Whether to run on an offline grant remains the gate's decision; this exception is a state
/// the client reports honestly, not one that falls back silently.
/// </summary>
public sealed class LicenseUnreachableException : LicenseException
{
    /// <summary>
    /// Covers transport failures with no HTTP status, such as network, DNS or timeout; StatusCode
    /// stays null.
    /// </summary>
    public LicenseUnreachableException(string message, Exception? inner = null) : base(message, inner) { }
    /// <summary>
    /// Used when the server answered with a status, such as a 5xx, but no grant came back; the code
    /// is kept for the caller.
    /// </summary>
    public LicenseUnreachableException(string message, int statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    public int? StatusCode { get; }

    // Being unable to reach the server is exactly the situation grace covers (§9.7.1.3).
    public override bool GraceEligible => true;
}

/// <summary>The response got through but its signature/format did not check out - possible spoofing.</summary>
public sealed class LicenseProtocolException : LicenseException
{
    /// <summary>
    /// Kept apart from unreachable: this exception does not override GraceEligible, so a response
    /// that fails its check is not treated like a dropped connection.
    /// </summary>
    public LicenseProtocolException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// A 4xx/5xx the server returned contractually (<see cref="ApiError"/>), with its status code,
/// error code and the offending field, if any.
/// </summary>
public sealed class LicenseApiException : LicenseException
{
    public LicenseApiException(int statusCode, string error, string? field)
        : base($"Lisans sunucusu isteği reddetti (HTTP {statusCode}, {error}{(field is null ? "" : ", " + field)}).")
    {
        StatusCode = statusCode;
        Error = error;
        Field = field;
    }

    public int StatusCode { get; }
    public string Error { get; }
    public string? Field { get; }
    /// <summary>
    /// device_auth_required / device_auth_invalid: the device re-announcement has to be refreshed
    /// before the heartbeat can be retried.
    /// </summary>
    public bool NeedsReactivation => Error == "device_auth_required" || Error == "device_auth_invalid";
}
