namespace Calsalor.Blazor;

/// <summary>Etkin markayı (çok markalı kurulumda isteğin markasını) veren bağlam.</summary>
public interface ICalsalorMarkaBaglami
{
    /// <summary>Etkin marka.</summary>
    CalsalorMarka Aktif { get; }

    /// <summary>Etkin markanın ürün adı; markada ad yoksa <paramref name="yedek"/>.</summary>
    string UrunAdi(string yedek);
}
