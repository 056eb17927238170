/*
 * Records holding an undo run's outcome: results per card, whether the run stopped and the reason.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Erp.Logo;

namespace Erp.BorcKapama;

public sealed record GeriAlmaSonucu(IReadOnlyList<CariGeriAlma> Cariler, bool Durduruldu, string? DurmaNedeni)
{
    /// <summary>Geri almanın Logo'da bıraktığı izler hakkında kullanıcıya gösterilen not.</summary>
    public const string LogoIzNotu =
        "Geri alma tutarları ve satırları eski hâline döndürür; Logo kapama tarihini (MATCHDATE) ve geçmiş "
        + "(HISTORY) kaydını silmez. Bölünüp birleşen satırların Logo ref numarası değişebilir.";
}

/// <summary>
/// Each card's entry pairs its plan and state with the number of lines undone and Logo's closing
/// results.
/// </summary>
public sealed record CariGeriAlma(
    CariPlani Cari,
    GeriAlmaDurumu Durum,
    int GeriAlinanSatir,
    string Aciklama,
    IReadOnlyList<LogoBorcKapamaSonucu> Logo);
