namespace Calsalor.Blazor.Auth;

/// <summary>
/// Kullanıcı deposu: listeleme, kullanıcı adı ya da e-postayla bulma, kaydetme ve silme.
/// </summary>
public interface ICalsalorKullaniciDeposu
{
    /// <summary>
    /// Users are looked up either by user name or by e-mail; null means no match.
    /// </summary>
    Task<IReadOnlyList<CalsalorKullanici>> ListeleAsync(CancellationToken ct = default);
    Task<CalsalorKullanici?> BulAsync(string kullaniciAdi, CancellationToken ct = default);
    Task<CalsalorKullanici?> EpostaIleBulAsync(string eposta, CancellationToken ct = default);
    Task KaydetAsync(CalsalorKullanici kullanici, CancellationToken ct = default);
    /// <summary>
    /// Deletion is by user name, not by user object.
    /// </summary>
    Task SilAsync(string kullaniciAdi, CancellationToken ct = default);
}
