namespace Calsalor.Blazor.Auth;

/// <summary>
/// E-posta gönderme kancası.
/// </summary>
public interface ICalsalorEpostaGonderici
{
    /// <summary>
    /// Sends one prepared e-mail message.
    /// </summary>
    Task GonderAsync(CalsalorEposta eposta, CancellationToken ct = default);
}
