/*
 * Code-behind for a Blazor component that shows the updater key status and can save a typed key,
 * refresh it or remove it. Each action runs through Is, which sets a busy flag, calls the injected
 * writer, reloads the status and notifies the parent.
 */
using Erp.Ajan;
using Erp.Ajan.Blazor.Resources;
using Erp.Ajan.Guncelleme;
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Erp.Ajan.Blazor;

public partial class AjanGuncellemeAnahtari
{
    [CascadingParameter] private CalsalorConfirm? Onay { get; set; }
    [CascadingParameter] private CalsalorToast? Toast { get; set; }

    [Inject] private GuncelleyiciAyarYazici Yazici { get; set; } = null!;
    [Inject] private IStringLocalizer<AjanMetinleri> L { get; set; } = null!;

    /// Yalnız durum gösterilir; elle anahtar girme, tazeleme ve kaldırma
    /// denetimleri gizlenir.
    [Parameter] public bool SaltOkur { get; set; }

    [Parameter] public EventCallback OnDegisti { get; set; }

    /// <summary>
    /// Stays null until OnInitializedAsync has loaded the first status.
    /// </summary>
    private GuncelleyiciAnahtarDurumu? _d;
    private string? _elle;
    private bool _mesgul;

    protected override async Task OnInitializedAsync()
        => _d = await Yazici.DurumAsync();

    /// <summary>
    /// If the action throws, the status is not reloaded and OnDegisti is not raised, but finally
    /// still clears _mesgul.
    /// </summary>
    private async Task Is(Func<Task> is_)
    {
        _mesgul = true;
        try { await is_(); _d = await Yazici.DurumAsync(); await OnDegisti.InvokeAsync(); }
        finally { _mesgul = false; }
    }

    private Task KaydetAsync() => Is(async () =>
    {
        // An empty or never-typed field is sent as an empty string.
        await Yazici.ElleAnahtarKaydetAsync(_elle ?? "");
        _elle = null;                // ekranda iz kalmaz
    });

    private Task TazeleAsync() => Is(() => Yazici.YazAsync());

    private async Task KaldirAsync()
    {
        // Removal continues only when the confirmation gate returns true, and the dialog is
        // requested in danger style.
        if (!await CalsalorOnayKapisi.SorAsync(Onay, Toast, L["Ortak.OnayHazirDegil"].Value,
                o => o.AskAsync(L["GAnahtar.ElleKaldirSoru"].Value, L["GAnahtar.ElleKaldir"].Value,
                    L["GAnahtar.ElleKaldir"].Value, L["Ortak.Vazgec"].Value, danger: true)))
            return;
        await Is(() => Yazici.ElleAnahtarKaldirAsync());
    }
}
