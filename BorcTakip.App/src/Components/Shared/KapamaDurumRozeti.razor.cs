using BorcTakip.App.Resources;
using BorcTakip.Core.Calisma;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace BorcTakip.App.Components.Shared;

/// <summary>
/// Kapama çalışma durumu rozeti. "Çalışıyor" durumunda nokta canlı gösterilir.
/// </summary>
public partial class KapamaDurumRozeti : ComponentBase
{
    /// <summary>Rozetin sunduğu çalışma durumu.</summary>
    [Parameter, EditorRequired] public CalismaDurumu Durum { get; set; }

    /// <summary>
    /// Resolves the badge text; a missing Calisma.Durum key shows the key itself.
    /// </summary>
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;

    /// <summary>Anahtar uzayı Calisma.Durum.*</summary>
    public static string Anahtar(CalismaDurumu d) => "Calisma.Durum." + d;

    private string Metin(CalismaDurumu d) => L[Anahtar(d)].Value;
}
