namespace Calsalor.Blazor.Auth;

/// <summary>
/// İkinci adım girişi: kullanıcı için gerekli olup olmadığı ve girilen kodun doğrulanması.
/// </summary>
public interface ICalsalorIkinciAdim
{
    /// <summary>
    /// Decides per user whether a code is asked; DogrulaAsync then checks the entered code for that
    /// same user.
    /// </summary>
    Task<bool> GerekliMiAsync(CalsalorKullanici kullanici, CancellationToken ct = default);
    Task<bool> DogrulaAsync(CalsalorKullanici kullanici, string kod, CancellationToken ct = default);
}
