using System;
using System.Collections.Generic;

namespace ObtaZa.Core.Api;

/// <summary>
/// Sunucunun bir lisans/cihaz çifti için verdiği lisans kararının yükü.
/// </summary>
public sealed record GrantPayload(
    int LicenseId,
    int DeviceId,
    string Customer,
    string Product,
    string Plan,
    IReadOnlyList<GrantModule> Modules,
    DateTimeOffset StartsAt,
    DateTimeOffset? EndsAt,
    GrantSeats Seats,
    LicenseState State,
    int TtlSec,
    int GraceHours,
    DateTimeOffset ServerTime,
    string Nonce,
    string? DeviceSecret = null,
    int SorguAraligiSec = 0,
    GrantSite? Site = null);
