namespace ObtaZa.Core.Api;

/// <summary>
/// Client tells the server about an update of the given <see cref="Kind"/> from
/// <see cref="FromVersion"/> to <see cref="ToVersion"/>.
/// </summary>
public sealed record UpdateReportRequest(
    int LicenseId,
    int DeviceId,
    string Kind,
    string FromVersion,
    string ToVersion,
    string? Detail = null);
