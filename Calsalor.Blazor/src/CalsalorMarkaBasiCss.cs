using System.Text.RegularExpressions;

namespace Calsalor.Blazor;

/// <summary>
/// Markanın tema rengini sayfaya geçiren <c>&lt;style&gt;</c> metnini üretir. Metin ham olarak yazıldığı için
/// yalnız <c>#rgb</c> / <c>#rrggbb</c> biçimindeki renk kabul edilir; başka her değer <c>null</c> verir.
/// </summary>
public static partial class CalsalorMarkaBasiCss
{
    [GeneratedRegex("^#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{6})$")]
    private static partial Regex RenkRx();

    /// <summary>Geçerli renk için <c>:root</c> değişken geçersiz kılması; yoksa <c>null</c>.</summary>
    public static string? Uret(string? renk)
    {
        var r = renk?.Trim();
        return r is null || !RenkRx().IsMatch(r) ? null : ":root{--calsalor-primary:" + r + ";--bs-primary:" + r + "}";
    }
}
