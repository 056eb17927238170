namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Login payload sent from <c>ERP.DataAccess.Lobjects.exe --serve</c> stdin to the
/// packaged Logo session. Plain DTO — the ERP.Core <c>LoginRequest</c> /
/// <c>LoginService</c> hierarchy is reserved for strategy B; strategy A's wire format
/// is whatever this contract says it is.
/// </summary>
public sealed record LobjectsLoginRequest
{
    /// <summary>Bridge user code (matches LOGO's <c>BASKET.BSA_BRIDGE_USER_CODE</c>).</summary>
    public required string UserName { get; init; }

    /// <summary>Plaintext bridge password.</summary>
    public required string Password { get; init; }

    /// <summary>LOGO firm number.</summary>
    public required int FirmNumber { get; init; }

    /// <summary>LOGO period number. Defaults to 1.</summary>
    public int PeriodNumber { get; init; } = 1;

    /// <summary>
    /// Required, so deserialization fails if the payload omits it. The shown code gives it no
    /// default, unlike the period number.
    /// </summary>
    public required string LobjectsExtension { get; init; }

    /// <summary>
    /// Optional and null when absent. Nothing in this record requires it for a login to proceed.
    /// </summary>
    public string? LogoSqlConnectionString { get; init; }
}
