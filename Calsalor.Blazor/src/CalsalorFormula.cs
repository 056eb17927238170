using System.Collections.Generic;
using System.Globalization;

namespace Calsalor.Blazor;

/// <summary>
/// Formül / koşul ifade editörü için yardımcılar ve varsayılan kataloglar.
/// </summary>
public static class CalsalorFormula
{
    /// <summary>Varsayılan operatör düğmeleri — DSL'de bilinenler (karşılaştırma/mantık/BETWEEN/IN/parantez).</summary>
    public static IReadOnlyList<string> VarsayilanOperatorler { get; } =
    [
        "==", "!=", ">=", "<=", ">", "<", "AND", "OR", "NOT", "BETWEEN", "IN", "(", ")"
    ];

    /// <summary>
    /// Mevcut ifadeye metin EKLER; gerekirse küçük aralık koyar (ör. "tutar" + "AND" → "tutar AND").
    /// </summary>
    public static string SonaEkle(string? ifade, string metin)
    {
        // A null expression is treated as empty, so the result is never null.
        ifade ??= "";
        // Empty text leaves the expression unchanged and adds no space.
        if (string.IsNullOrEmpty(metin)) return ifade;
        // A space goes in only when two word-like tokens would otherwise merge: "tutar" + "AND"
        // gives "tutar AND", while "tutar" + ">=" gives "tutar>=" and "(" + "x" gives "(x".
        var bosluk = ifade.Length > 0
                     && (char.IsLetterOrDigit(ifade[^1]) || ifade[^1] is ')' or '_')
                     && (char.IsLetterOrDigit(metin[0]) || metin[0] is '(' or '_');
        return bosluk ? ifade + " " + metin : ifade + metin;
    }

    /// <summary>Önizleme satırı metni; değerlendirilmediyse null.</summary>
    public static string? OnizlemeMetni(CalsalorFormulaOnizleme o, CalsalorFormulaEtiketleri e,
                                        CultureInfo? kultur = null)
    {
        // An unevaluated preview yields null so the caller can show its own "not available" text
        // instead of a result line.
        if (!o.Degerlendirildi) return null;
        kultur ??= CultureInfo.CurrentCulture;
        // Booleans must be matched before IFormattable, so true and false show the localized
        // labels; numbers and dates follow the given culture, e.g. 1234.5 in tr-TR prints as
        // "1234,5".
        var deger = o.Deger switch
        {
            bool b => b ? e.Dogru : e.Yanlis,
            System.IFormattable f => f.ToString(null, kultur),
            null => "—",
            var x => x.ToString() ?? "—"
        };
        // With default labels, a true result reads "Sonuç: Sağlanıyor (doğru)".
        return $"{e.Sonuc}: {deger}";
    }
}
