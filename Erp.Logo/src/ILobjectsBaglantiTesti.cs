namespace Erp.Logo;

/// <summary>
/// Logo Objects bağlantısını sınayan bileşen.
/// </summary>
public interface ILobjectsBaglantiTesti
{
    /// <summary>
    /// Verilen bağlantı ayarını sınar ve sonucu döner.
    /// </summary>
    Task<LogoTestSonucu> TestAsync(LogoBaglantiAyari a, CancellationToken ct = default);
}
