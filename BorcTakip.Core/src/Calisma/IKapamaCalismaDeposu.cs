namespace BorcTakip.Core.Calisma;

/// <summary>Kapama çalışmalarının deposu (SQL ya da bellek).</summary>
public interface IKapamaCalismaDeposu
{
    /// <summary>Başlığı yazar; <paramref name="veri"/> <c>null</c> ise kayıtlı plan/sonuç korunur.</summary>
    Task KaydetAsync(KapamaCalismasi c, KapamaCalismaVerisi? veri, CancellationToken ct = default);
    Task<KapamaCalismasi?> GetirAsync(Guid id, CancellationToken ct = default);
    Task<KapamaCalismaVerisi?> VeriAsync(Guid id, CancellationToken ct = default);
    /// <summary>En yeniden eskiye; <paramref name="tanimId"/> <c>null</c> = bütün tanımlar.</summary>
    Task<IReadOnlyList<KapamaCalismasi>> ListeAsync(Guid? tanimId, int adet, CancellationToken ct = default);
    Task<IReadOnlyList<KapamaCalismasi>> DurumdakilerAsync(CalismaDurumu durum, CancellationToken ct = default);
    Task<KapamaCalismasi?> SonAsync(Guid tanimId, CancellationToken ct = default);
    Task<KapamaCalismasi?> SonAsync(Guid tanimId, IReadOnlyCollection<CalismaDurumu> durumlar, CancellationToken ct = default);
    /// <summary>Durum hâlâ <paramref name="beklenen"/> ise başlığı yazar ve true döner.</summary>
    Task<bool> GecisAsync(KapamaCalismasi yeni, CalismaDurumu beklenen, CancellationToken ct = default);
}
