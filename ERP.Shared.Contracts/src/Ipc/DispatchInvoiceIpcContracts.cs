/*
 * Immutable records with init-only properties carry the data for previewing and creating an
 * invoice from dispatches over IPC. DispatchInfo describes one dispatch: its account, billing and
 * cancellation state, totals and line counts. The preview result holds a read-only list of these
 * with overall totals and problem texts. The create result holds the invoice reference and number,
 * invoice and dispatch totals, check and warning texts and a rollback flag.
 */
using System;
using System.Collections.Generic;

namespace ERP.Shared.Contracts.Ipc;

public sealed record DispatchInfo
{
    /// <summary>
    /// LogicalRef is required, so every object initializer must set it; properties left unset stay
    /// at zero, false or null.
    /// </summary>
    public required long LogicalRef { get; init; }
    public string Number { get; init; } // Sistemdeki numara
    public DateOnly? Date { get; init; }  // İrsaliye tarihi

    public int TrCode { get; init; }

    // Cari hesap bilgileri
    public long ClientRef { get; init; }

    public string ArpCode { get; init; }
    public string ArpTitle { get; init; }

    // Faturalanmış bir irsaliye olup olmadığı
    public bool Billed { get; init; }
    /// <summary>
    /// This is a plain long, so an unbilled dispatch reads 0 here, unlike the nullable InvoiceRef
    /// on the create result.
    /// </summary>
    public long InvoiceRef { get; init; }

    // İptal edilmiş mi
    public bool Cancelled { get; init; }

    public decimal NetTotal { get; init; }

    // KDV tutarı
    public decimal VatTotal { get; init; }

    // KDV dahil toplam
    public decimal GrossTotal { get; init; }

    public int LineCount { get; init; }
    public int ZeroPriceLines { get; init; }

    public string Project { get; init; }
    public string LineProject { get; init; }

    public string Problem { get; init; }
}

public sealed record DispatchInvoicePreviewResult
{
    public required bool Success { get; init; }
    public required IReadOnlyList<DispatchInfo> Dispatches { get; init; }
    /// <summary>
    /// An unset list reads as empty rather than null, and Checks and Warnings on the create result
    /// do the same.
    /// </summary>
    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();
    public decimal NetTotal { get; init; }
    public decimal VatTotal { get; init; }
    public decimal GrossTotal { get; init; }
    public string ErrorMessage { get; init; }
}

public sealed record DispatchInvoiceCreateResult
{
    public required bool Success { get; init; }
    public long? InvoiceRef { get; init; }
    public string InvoiceNumber { get; init; }
    public string Method { get; init; }

    public decimal NetTotal { get; init; }
    public decimal VatTotal { get; init; }
    public decimal GrossTotal { get; init; }
    public decimal DispatchNetTotal { get; init; }
    public decimal DispatchVatTotal { get; init; }
    public decimal DispatchGrossTotal { get; init; }
    public IReadOnlyList<string> Checks { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

	public bool RolledBack { get; init; }
    public string HeaderProject { get; init; }
    public string HeaderProjectSource { get; init; }
    public string ErrorMessage { get; init; }
}
