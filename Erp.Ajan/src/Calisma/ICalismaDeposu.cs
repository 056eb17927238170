using Erp.Ajan.Isler;

namespace Erp.Ajan.Calisma;

/// <summary>Çalışma kaydı deposu.</summary>
public interface ICalismaDeposu
{
    Task BaslatAsync(CalismaKaydi k, CancellationToken ct = default);
    /// <summary>
    /// Called after BaslatAsync with the same Id; the SQL store only updates an existing row.
    /// </summary>
    Task BitirAsync(CalismaKaydi k, CancellationToken ct = default);
    /// <summary>
    /// With isKodu null, runs of every job are returned, newest first.
    /// </summary>
    Task<IReadOnlyList<CalismaKaydi>> SonAsync(string? isKodu, int adet, CancellationToken ct = default);
    Task<CalismaKaydi?> GetirAsync(Guid id, CancellationToken ct = default);

    /// <summary>Aynı işin verilen tarihten önceki, başarılı ya da uyarıyla biten son çalışması.</summary>
    Task<CalismaKaydi?> OncekiAsync(string isKodu, DateTimeOffset once, CancellationToken ct = default);
}

/// <summary>Gönderilen e-posta defteri.</summary>
public interface IEpostaDefteri
{
    Task YazAsync(Guid? calismaId, string alicilar, string konu, string durum, string? hata, CancellationToken ct = default);
}
