namespace Calsalor.Blazor.Auth;

/// <summary>Sıfırlama bağlantısının gönderildiği kanal.</summary>
public enum CalsalorSifirlamaKanali
{
    /// <summary>E-posta (<see cref="ICalsalorEpostaGonderici"/>).</summary>
    Eposta,
    /// <summary>WhatsApp mesajı (<see cref="ICalsalorMesajGonderici"/>).</summary>
    WhatsApp,
}
