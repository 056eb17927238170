namespace Erp.BorcKapama;

/// <summary>Kapama s√ľreci i√ßin kilit kaybńĪ sinyali.</summary>
public interface IKilitIzleme
{
    /// <summary>Kilit baglantisi koptugunda veya kilit kayboldugunda tetiklenen iptal tokeni.</summary>
    CancellationToken Kayboldu { get; }
}
