namespace Calsalor.Blazor.Auth;

/// <summary>
/// Telefona metin iletisi gönderme kancası.
/// </summary>
public interface ICalsalorMesajGonderici
{
    /// <summary>
    /// Sends plain text to a phone number.
    /// </summary>
    Task GonderAsync(string telefon, string metin, CancellationToken ct = default);
}
