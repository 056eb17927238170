using System.Reflection;

namespace BorcTakip.App.Altyapi;

/// <summary>Uygulamanın sürümü: varlık adreslerinin sürüm eki ve altbilgideki künye.</summary>
public static class SurumBilgisi
{
    /// <summary>Derlemenin bilgi sürümü ("+" sonrası derleme metadatası atılır).</summary>
    public static string Surum { get; } =
        (typeof(SurumBilgisi).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(SurumBilgisi).Assembly.GetName().Version?.ToString(3) ?? "0.0.0").Split('+')[0];

    /// <summary>Ürün adı ve sürüm, ör. "Borç Takip · v1.0.0".</summary>
    public static string Kunye { get; } = "Borç Takip · v" + Surum;
}
