namespace ObtaZa.Core.Api;

/// <summary>
/// Request a quota reservation of <paramref name="Units"/> on <paramref name="Counter"/> against a
/// license. <paramref name="OperationId"/> optionally identifies the logical operation.
/// </summary>
public sealed record ConsumeRequest(
    int LicenseId,
    string Counter,
    long Units,
    Guid? OperationId = null);
