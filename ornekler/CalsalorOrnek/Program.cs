using Calsalor.Blazor;
using CalsalorOrnek.Components;

// Örnek host: 018'in ve 005'in bileşenlerinin istediği en az kayıt.
var builder = WebApplication.CreateBuilder(args);
// Bağlı Razor kütüphanelerinin _content/... dosyaları yayımlanmamış derlemede de sunulsun.
builder.WebHost.UseStaticWebAssets();

var sv = builder.Services;
// 004'ün gerçek lisans kapısı (ErpLicensing bölümü; sunucu reddeden stand-in) ve 005'in çeviri kaynağı.
sv.AddErpLicensing(builder.Configuration);
sv.AddErpLicensingUi();
// CalsalorMarkaBasi'nin okuduğu etkin marka.
sv.AddSingleton<ICalsalorMarkaBaglami, OrnekMarka>();
sv.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();
app.UseStaticFiles();
app.UseAntiforgery();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();

/// <summary>Uydurma tek marka: favicon ve tema rengi.</summary>
sealed class OrnekMarka : ICalsalorMarkaBaglami
{
    public CalsalorMarka Aktif { get; } = new() { Kod = "ORNEK", SirketAdi = "Örnek AŞ", FaviconUrl = "data:image/svg+xml,<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 16 16'><circle cx='8' cy='8' r='7' fill='%230f766e'/></svg>", PrimaryRenk = "#0f766e" };

    public string UrunAdi(string yedek) => Aktif.SirketAdi ?? yedek;
}
