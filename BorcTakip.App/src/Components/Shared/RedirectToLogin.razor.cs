using Microsoft.AspNetCore.Components;

namespace BorcTakip.App.Components.Shared;

/// <summary>
/// Oturum açmamış kullanıcıyı, bulunduğu adresi geri dönüş adresi olarak vererek giriş sayfasına yönlendirir.
/// </summary>
public class RedirectToLogin : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;

    protected override void OnInitialized()
    {
        var donus = "/" + Nav.ToBaseRelativePath(Nav.Uri);
        // Escaping keeps the return address, including its own query string, inside the single
        // returnUrl parameter. forceLoad makes the browser load the login page with a full
        // request.
        Nav.NavigateTo("/giris?returnUrl=" + Uri.EscapeDataString(donus), forceLoad: true);
    }
}
