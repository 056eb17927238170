using BorcTakip.App.Altyapi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace BorcTakip.App.Components;

public partial class App
{
    /// <summary>
    /// Cascaded from the request. SayfaModu uses it to set the render mode of HeadOutlet and
    /// Routes, so excluded pages stay static.
    /// </summary>
    [CascadingParameter] private HttpContext? HttpContext { get; set; }

    /// <summary>Etkileşimli yönlendirmeyi kabul eden sayfalarda etkileşimli sunucu modu; hariç tutulan sayfalar statik kalır.</summary>
    private IComponentRenderMode? SayfaModu =>
        HttpContext.AcceptsInteractiveRouting() ? RenderMode.InteractiveServer : null;
}
