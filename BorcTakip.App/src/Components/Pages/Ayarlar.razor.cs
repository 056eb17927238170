/*
 * Admin-only settings page that chooses its opening tab from the "sekme" query parameter,
 * accepting only codes listed in the tab table and otherwise staying on "logo".
 */
using BorcTakip.App.Resources;
using Erp.Ajan;
using Erp.Ajan.Blazor;
using Erp.Ajan.Calisma;
using Erp.Ajan.Isler;
using Erp.Ajan.Lisans;
using Erp.Ajan.Veri;
using Calsalor.Blazor.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Localization;

namespace BorcTakip.App.Components.Pages;

/// <summary>Ayarlar — Logo bağlantısı, zamanlanmış işler, e-posta, onay, lisans.</summary>
[Authorize(Policy = "Admin")]
public partial class Ayarlar : ComponentBase
{
    [Inject] private IAjanBaglanti Baglanti { get; set; } = default!;
    [Inject] private AjanSecenekleri Secenekler { get; set; } = default!;
    [Inject] private AjanCalistirici Calistirici { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    /// <summary>
    /// Start tab; replaced in OnInitialized only when the query holds a listed code.
    /// </summary>
    private string _sekme = "logo";

    /// <summary>
    /// Each tab's code is paired with its icon class, and the codes also act as the allowed values
    /// for the query parameter.
    /// </summary>
    private static readonly (string Kod, string Ikon)[] Sekmeler =
    {
        ("logo", "bi-database"),
        ("isler", "bi-calendar2-week"),
        ("eposta", "bi-envelope"),
        ("onay", "bi-diagram-3"),
        ("lisans", "bi-shield-check"),
    };

    protected override void OnInitialized()
    {
        var sorgu = QueryHelpers.ParseQuery(new Uri(Nav.Uri).Query);
        // The comparison is case-sensitive: "?sekme=lisans" selects that tab, while
        // "?sekme=Lisans", an unknown code or no parameter leaves "logo".
        if (sorgu.TryGetValue("sekme", out var s)
            && Sekmeler.Any(x => x.Kod == s))
            _sekme = s!;
    }
}
