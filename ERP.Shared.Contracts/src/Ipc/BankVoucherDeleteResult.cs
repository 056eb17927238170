/*
 * Immutable result record holding a required success flag, an optional error message and a list of
 * check strings.
 */
using System;
using System.Collections.Generic;
using ERP.Core.Models;

namespace ERP.Shared.Contracts.Ipc;

public sealed record BankVoucherDeleteResult
{
    public required bool Success { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers get an empty list instead of null when no checks are
    /// set.
    /// </summary>
    public IReadOnlyList<string> Checks { get; init; } = Array.Empty<string>();
    public string? ErrorMessage { get; init; }
}
