/*
 * Decides a license's current state from a snapshot of facts. It checks status, start and end
 * dates, device, seats and modules in a fixed order and returns the first failure, so a revoked
 * license reports Revoked even when it has also expired. Only when every check passes is the
 * result Valid.
 */
namespace ObtaZa.Core.Api;

/// <summary>
/// İstemci arka planı yeniden doğrularken: "şu an hâlâ geçerli miyim?"
/// </summary>
public static class LicenseEvaluator
{
    public static LicenseState Evaluate(LicenseFacts f, DateTimeOffset now)
    {
        if (f.Status == "Revoked") { return LicenseState.Revoked; }
        if (f.Status == "Suspended") { return LicenseState.Suspended; }
        // Status matching is case-sensitive, and any status other than these three gives NotFound.
        if (f.Status != "Active") { return LicenseState.NotFound; }

        if (f.StartsAt > now) { return LicenseState.NotStarted; }

        // An end equal to now already counts as expired, and a null end never expires.
        if (f.EndsAt is { } son && son <= now) { return LicenseState.Expired; }

        // A known device is judged only by its own status. An unknown device fails when the active
        // devices already fill MaxDevices, for example 3 of 3.
        if (f.DeviceKnown)
        {
            if (f.DeviceStatus == "Blocked") { return LicenseState.Revoked; }
            if (f.DeviceStatus != "Active") { return LicenseState.NotFound; }
        }
        else if (f.ActiveDevices >= f.MaxDevices)
        {
            return LicenseState.DeviceLimit;
        }

        if (!f.SeatHeld && f.ActiveSeats >= f.MaxSeats) { return LicenseState.SeatLimit; }

        // Her istenen modül için ayrı: yoksa ya da süresi dolmuşsa modül lisanssız sayılır.
        foreach (var istenen in f.RequestedModules)
        {
            var grup = f.LicensedModules.FirstOrDefault(x => string.Equals(x.Code, istenen, StringComparison.OrdinalIgnoreCase));
            if (grup is null || grup.EndsAt is { } bitis && bitis <= now)
            {
                return LicenseState.ModuleNotLicensed;
            }
        }

        return LicenseState.Valid;
    }
}
