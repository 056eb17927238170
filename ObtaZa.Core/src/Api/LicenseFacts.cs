using System;
using System.Collections.Generic;

namespace ObtaZa.Core.Api;

/// <summary>
/// Faktyczny, zarejestrowany stan licencji i instalacji: termin licencji,
/// sloty urządzeń i stanowisk, status urządzenia oraz moduły licencjonowane
/// i żądane.
/// </summary>
public sealed record LicenseFacts(
    string Status,
    DateTimeOffset StartsAt,
    DateTimeOffset? EndsAt,              // null = licencja bezterminowa
    int MaxDevices,
    int ActiveDevices,
    bool DeviceKnown,
    string DeviceStatus,
    int MaxSeats,
    int ActiveSeats,
    bool SeatHeld,
    IReadOnlyList<GrantModule> LicensedModules,
    IReadOnlyList<string> RequestedModules);
