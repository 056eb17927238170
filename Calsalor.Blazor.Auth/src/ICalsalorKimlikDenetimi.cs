namespace Calsalor.Blazor.Auth;

/// <summary>
/// Kimlik olaylarının denetim kaydı kancası.
/// </summary>
public interface ICalsalorKimlikDenetimi
{
    /// <summary>
    /// Receives each identity event to be recorded; ct allows cancelling the write.
    /// </summary>
    Task YazAsync(CalsalorKimlikOlayi olay, CancellationToken ct = default);
}
