namespace Erp.BorcKapama;

/// <summary>Bir carinin PAYTRANS hareketlerini okur.</summary>
public interface ICariGoruntuOkuyucu
{
    /// <summary>Carinin hareketlerini referans sırasıyla döndürür.</summary>
    Task<IReadOnlyList<PaytransSatiri>> OkuAsync(long cariRef, CancellationToken ct);
}
