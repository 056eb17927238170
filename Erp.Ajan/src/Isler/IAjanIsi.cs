/*
 * Contract for a job the agent schedules and runs, with its identity, default schedule and async
 * execution.
 */
using Erp.Ajan.Zamanlama;

namespace Erp.Ajan.Isler;

/// <summary>Ajanın çalıştırdığı bir iş.</summary>
public interface IAjanIsi
{
    string Kod { get; }
    string Ad { get; }
    string ZamanlamaModulu { get; }
    ZamanlamaAyari VarsayilanZamanlama { get; }
    Task<IsSonucu> CalistirAsync(IsBaglami baglam, CancellationToken ct);
}

/// <summary>
/// The Basarili and Uyari names match the status text that the run stores filter on when finding a
/// previous run.
/// </summary>
public enum IsDurumu { Basarili, Uyari, Hata, Atlandi }
