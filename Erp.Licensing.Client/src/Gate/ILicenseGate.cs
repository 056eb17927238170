using Erp.Licensing.Client;
using ObtaZa.Core.Api;

namespace Erp.Licensing.Client.Gate;

/// <summary>
/// The license gate: exposes the current <see cref="LicenseStatus"/>, checks modules, consumes
/// counters and refreshes the state.
/// </summary>
public interface ILicenseGate
{
    System.Threading.Tasks.Task<LicenseStatus> GetStateAsync(System.Threading.CancellationToken ct = default);

    System.Threading.Tasks.Task RequireAsync(string moduleCode, System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Returns the state after consumption so callers can read the updated counters without another
    /// fetch.
    /// </summary>
    System.Threading.Tasks.Task<LicenseStatus> ConsumeAsync(string counter, long units, System.Threading.CancellationToken ct = default);

    System.Threading.Tasks.Task<LicenseStatus> RefreshAsync(System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Raised with the new state; subscribers must not assume which thread raises it.
    /// </summary>
    event System.EventHandler<LicenseStatus> StateChanged;

    /// <summary>Limit of a module by code, read from the current state.</summary>
    public async System.Threading.Tasks.Task<int?> LimitOfAsync(string moduleCode, System.Threading.CancellationToken ct = default)
        => (await GetStateAsync(ct).ConfigureAwait(false)).LimitOf(moduleCode);

    /// <summary>Consume with an operation id; by default forwards to the plain consume.</summary>
    public System.Threading.Tasks.Task<LicenseStatus> ConsumeAsync(string counter, long units, System.Guid operationId,
        System.Threading.CancellationToken ct = default)
            => ConsumeAsync(counter, units, ct);
}

/// <summary>Thrown when the gate denies access; carries the license state.</summary>
public sealed class LicenseGateException : LicenseException
{
    public LicenseGateException(string message, LicenseStatus status) : base(message) { Status = status; }
    public LicenseStatus Status { get; }
    /// <summary>
    /// Set only when the denial is about a specific module; otherwise it stays null.
    /// </summary>
    public string? ModuleCode { get; init; }
}
