/*
 * Carries one query's result back to the master as an item list, with a success flag and optional
 * error text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ERP.Core.Models.Entities;

namespace ERP.Shared.Contracts;

/// <summary>Single bounded master-query response. List form only.</summary>
public sealed record ItemBridgeQueryResponse
{
    public required string RequestId { get; init; }
    public required bool Success { get; init; }
    public required IReadOnlyList<ErpItem> Items { get; init; }
    /// <summary>
    /// Defaults to false when the sender leaves it unset.
    /// </summary>
    public bool TruncatedByHardCap { get; init; }
    public string? ErrorMessage { get; init; }
}
