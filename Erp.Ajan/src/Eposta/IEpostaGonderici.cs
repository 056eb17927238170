namespace Erp.Ajan.Eposta;

/// <summary>Gönderim kipi.</summary>
public enum GonderimKipi { Smtp, Klasor }

/// <summary>E-posta gönderici.</summary>
public interface IEpostaGonderici
{
    Task GonderAsync(EpostaMesaji m, SmtpProfili p, CancellationToken ct = default);
}

/// <summary>SMTP şifreleme kipi.</summary>
public enum SmtpGuvenligi { Otomatik, StartTls, SslTls, Yok }
