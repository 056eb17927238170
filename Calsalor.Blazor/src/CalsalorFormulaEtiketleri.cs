using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Localization;

namespace Calsalor.Blazor;

/// <summary>
/// Formül oluşturucu editörünün TÜM görünen metinleri (üst uygulama
/// <c>IStringLocalizer</c> ile çözer). Boş/yok kaynak Türkçe varsayılanda kalır.
/// </summary>
public sealed record CalsalorFormulaEtiketleri
{
    /// <summary>Varsayılan (Türkçe) etiketler.</summary>
    public static CalsalorFormulaEtiketleri Varsayilan { get; } = new();

    /// <summary>Üst uygulamanın localizer'dan bu editörü çözmesi. Bulunamayan anahtar → Türkçe varsayılan.</summary>
    public static CalsalorFormulaEtiketleri Coz(IStringLocalizer localizer)
    {
        // Fails fast here instead of on the first key lookup inside the loop.
        ArgumentNullException.ThrowIfNull(localizer);
        var s = Varsayilan;
        // Starts from the shared default instance and replaces it with a new copy on each match,
        // so the static Varsayilan itself is never changed.
        foreach (var (anahtar, ata) in Eslem)
        {
            // A key the localizer does not know comes back with ResourceNotFound set rather than
            // as null, so both checks are needed to keep the Turkish default.
            var v = localizer[anahtar];
            // An empty translation is treated like a missing one, so a blank resource entry never
            // blanks out a visible label.
            if (!v.ResourceNotFound && !string.IsNullOrEmpty(v.Value))
                s = ata(s, v.Value);
        }
        // With no keys found this is the same instance as Varsayilan, not a copy.
        return s;
    }

    /// <summary>(Kaynak anahtarı, atayıcı) eşlemesi; <c>Anahtarlar</c> buradan türetilir.</summary>
    private static readonly (string Anahtar, Func<CalsalorFormulaEtiketleri, string, CalsalorFormulaEtiketleri> Ata)[] Eslem =
    [
        ("Formula.TitleFormula", (e, v) => e with { BaslikFormul = v }),
        ("Formula.TitleCondition", (e, v) => e with { BaslikKosul = v }),
        ("Formula.Fields", (e, v) => e with { Alanlar = v }),
        ("Formula.FieldsHint", (e, v) => e with { AlanlarIpucu = v }),
        ("Formula.NoFields", (e, v) => e with { AlanYok = v }),
        ("Formula.Functions", (e, v) => e with { Fonksiyonlar = v }),
        ("Formula.Operators", (e, v) => e with { Operatorler = v }),
        ("Formula.Expression", (e, v) => e with { Ifade = v }),
        ("Formula.ExpressionPlaceholderFormula", (e, v) => e with { YerTutucuFormul = v }),
        ("Formula.ExpressionPlaceholderCondition", (e, v) => e with { YerTutucuKosul = v }),
        ("Formula.Valid", (e, v) => e with { Gecerli = v }),
        ("Formula.Invalid", (e, v) => e with { Gecersiz = v }),
        ("Formula.Preview", (e, v) => e with { Onizleme = v }),
        ("Formula.PreviewResult", (e, v) => e with { Sonuc = v }),
        ("Formula.PreviewTrue", (e, v) => e with { Dogru = v }),
        ("Formula.PreviewFalse", (e, v) => e with { Yanlis = v }),
        ("Formula.PreviewNa", (e, v) => e with { Degerlendirilemiyor = v }),
        ("Formula.Apply", (e, v) => e with { Uygula = v }),
        ("Common.Cancel", (e, v) => e with { Vazgec = v })
    ];

    /// <summary>Editörün kullandığı kaynak anahtarları.</summary>
    public static IReadOnlyList<string> Anahtarlar { get; } = Eslem.Select(e => e.Anahtar).ToArray();

    /// <summary>Sol başlık — "Formül Oluşturucu".</summary>
    public string BaslikFormul { get; init; } = "Formül Oluşturucu";

    /// <summary>Sol başlık — "Koşul Oluşturucu".</summary>
    public string BaslikKosul { get; init; } = "Koşul Oluşturucu";

    /// <summary>Alan listesi başlığı — "Alanlar".</summary>
    public string Alanlar { get; init; } = "Alanlar";

    /// <summary>Alan ipucu — "Eklemek için bir alana tıklayın (imleç konumuna eklenir)."</summary>
    public string AlanlarIpucu { get; init; } = "Eklemek için bir alana tıklayın (imleç konumuna eklenir).";

    /// <summary>Boş alan litesi — "Kullanılabilir alan yok.".</summary>
    public string AlanYok { get; init; } = "Kullanılabilir alan yok.";

    /// <summary>Fonksiyon listesi başlığı — "Fonksiyonlar".</summary>
    public string Fonksiyonlar { get; init; } = "Fonksiyonlar";

    /// <summary>Operatör listesi başlığı — "Operatörler".</summary>
    public string Operatorler { get; init; } = "Operatörler";

    /// <summary>Tuval başlığı — "İfade".</summary>
    public string Ifade { get; init; } = "İfade";

    /// <summary>Formül boş yer tutucu (örnek gösterim) — "örn. GUNFARKI(baslangic, bitis)".</summary>
    public string YerTutucuFormul { get; init; } = "örn. GUNFARKI(baslangic, bitis)";

    /// <summary>Koşul boş yer tutucu — "örn. talepTuru==IT AND tutar>=50000".</summary>
    public string YerTutucuKosul { get; init; } = "örn. talepTuru==IT AND tutar>=50000";

    /// <summary>Rozet — "Geçerli".</summary>
    public string Gecerli { get; init; } = "Geçerli";

    /// <summary>Rozet — "Geçersiz".</summary>
    public string Gecersiz { get; init; } = "Geçersiz";

    /// <summary>Önizleme başlığı — "Önizleme (örnek değerler)".</summary>
    public string Onizleme { get; init; } = "Önizleme (örnek değerler)";

    /// <summary>Önizleme satırı — "Sonuç".</summary>
    public string Sonuc { get; init; } = "Sonuç";

    /// <summary>Önizleme — "Sağlanıyor (doğru)".</summary>
    public string Dogru { get; init; } = "Sağlanıyor (doğru)";

    /// <summary>Önizleme — "Sağlanmıyor (yanlış)".</summary>
    public string Yanlis { get; init; } = "Sağlanmıyor (yanlış)";

    /// <summary>Önizleme — "Mevcut örnekle değerlendirilemiyor."</summary>
    public string Degerlendirilemiyor { get; init; } = "Mevcut örnekle değerlendirilemiyor.";

    /// <summary>Uygula düğmesi — "Uygula".</summary>
    public string Uygula { get; init; } = "Uygula";

    /// <summary>Vazgeç düğmesi — "Vazgeç".</summary>
    public string Vazgec { get; init; } = "Vazgeç";
}
