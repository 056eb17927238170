namespace Erp.Logo;

/// <summary>
/// Aynı anahtarla önceki koşumun yapısal redle bittiği kayıt üzerine çağrı.
/// Aynen yeniden göndermek aynı redle başarısız olur. Önceki kayıt
/// <see cref="Onceki"/> ile gösterilir.
/// </summary>
public sealed class LogoYazmaTekrari : InvalidOperationException
{
    /// <summary>Önceki, yapısal redde uğramış kayıt.</summary>
    public LogoYazmaKaydi Onceki { get; }

    public LogoYazmaTekrari(LogoYazmaKaydi onceki)
        : base($"Bu yazma defterde kayıtlı (#{onceki.Id}, {onceki.Durum}, kayıt no {onceki.KayitNo ?? "-"}): kayda bakın.") =>
        Onceki = onceki;
}
