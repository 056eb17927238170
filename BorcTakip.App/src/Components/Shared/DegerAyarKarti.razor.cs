/*
 * Reads the stored minute offset from the agent settings when the card initializes, writes the
 * selected offset back on save, and then sets a localized confirmation message.
 */
using BorcTakip.Core.Calisma;
using Erp.Ajan.Ayarlar;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace BorcTakip.App.Components.Shared;

/// <summary>Değerin kaç dakika kaydırılacağını seçip kaydeden ayar kartı.</summary>
public partial class DegerAyarKarti : ComponentBase
{
    [Inject] private AjanAyarlari Ayarlar { get; set; } = default!;
    [Inject] private IStringLocalizer<BorcTakip.App.Resources.AppStrings> L { get; set; } = default!;

    private static readonly int[] Secenekler = [0, 1, 2, 3, 5, 10];
    /// <summary>
    /// Shown until initialization overwrites it with the value parsed from the stored setting.
    /// </summary>
    private int _dakika = 1;
    private string? _mesaj;

    protected override async Task OnInitializedAsync()
    {
        _dakika = DegerOzeti.DakikaCoz(await Ayarlar.MetinAsync("Deger.DakikaSatir", ""));
    }

    private async Task KaydetAsync()
    {
        // Invariant culture keeps the saved text independent of the server's locale.
        await Ayarlar.MetinYazAsync("Deger.DakikaSatir", _dakika.ToString(System.Globalization.CultureInfo.InvariantCulture));
        _mesaj = L["Ortak.Kaydedildi"];
    }
}
