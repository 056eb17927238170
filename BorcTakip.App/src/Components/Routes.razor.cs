/*
 * Gives the router component a localizer over the app's shared string resources, injected by the
 * framework.
 */
using BorcTakip.App.Components.Layout;
using BorcTakip.App.Components.Shared;
using BorcTakip.App.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace BorcTakip.App.Components;

public partial class Routes
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;
}
