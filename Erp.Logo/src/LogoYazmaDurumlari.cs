/*
 * Decides which write statuses count as success, and maps a called method name to the success
 * status it should produce.
 */
namespace Erp.Logo;

/// <summary><see cref="LogoYazmaDurumu"/> yardımcıları.</summary>
public static class LogoYazmaDurumlari
{
    /// <summary>Durum başarılı sayılanlardan biri mi.</summary>
    public static bool BasariliMi(LogoYazmaDurumu d) => Basarili.Contains(d);

    /// <summary>Çağrılan yöntemin son adından beklenen başarılı durum.</summary>
    public static LogoYazmaDurumu Metottan(string? metod)
    {
        // Takes the text after the last dot, so "card.delete" gives "delete" and Silindi. A name
        // with no dot is used whole, since LastIndexOf returns -1. Null or empty gives "", which
        // falls to Yazildi.
        var son = string.IsNullOrEmpty(metod) ? "" : metod[(metod.LastIndexOf('.') + 1)..];
        return son switch
        {
            "delete" or "cancel" or "revert" => LogoYazmaDurumu.Silindi,
            "upsert" or "update" => LogoYazmaDurumu.Guncellendi,
            _ => LogoYazmaDurumu.Yazildi,
        };
    }

    /// <summary>Başarılı sayılan durumlar.</summary>
    public static readonly IReadOnlyList<LogoYazmaDurumu> Basarili =
    [
        LogoYazmaDurumu.Yazildi,
        LogoYazmaDurumu.Guncellendi,
        LogoYazmaDurumu.Silindi,
        LogoYazmaDurumu.ZatenVar_NoOp,
    ];
}
