using BorcTakip.App.Altyapi;
using BorcTakip.App.Resources;
using Erp.Ajan;
using Erp.Ajan.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace BorcTakip.App.Components.Shared;

/// <summary>
/// Güncelleme durumunun sunumu. Durum <see cref="GuncellemeDurumu.OkuAsync"/> ile okunur; uygulayıcı
/// yoksa uyarı gösterilir, müşteri paketi klasörde yoksa indirme düğmesi devre dışı kalır.
/// </summary>
public partial class GuncellemeKarti : ComponentBase
{
    [Inject] private AjanSecenekleri Secenekler { get; set; } = null!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;

    private GuncellemeDurumu? _d;
    /// <summary>
    /// Null means no customer package was found; the markup then shows a disabled download button
    /// instead of a link.
    /// </summary>
    private (string Ad, double Mb)? _paket;

    /// <summary>
    /// YukleAsync is also passed to the update switch's change callback, so each change reloads
    /// both the status and the package.
    /// </summary>
    protected override Task OnInitializedAsync() => YukleAsync();

    private async Task YukleAsync()
    {
        _d = await GuncellemeDurumu.OkuAsync(default);
        _paket = MusteriPaketi.EnYeni(MusteriPaketi.Klasor(Secenekler));
    }
}
