namespace Erp.BorcKapama;

/// <summary>Kapama süreci için kilit kaybı sinyali.</summary>
public interface IKilitIzleme
{
    /// <summary>Kilit baglantisi koptugunda veya kilit kayboldugunda tetiklenen iptal tokeni.</summary>
    CancellationToken Kayboldu { get; }
}
