// Stand-in: bu makinelerde bulunmayan dış HTTP servislerinin yerine geçen küçük ASP.NET programı.
// Her servis kendi dosyasında bir Map...() uzantısıdır; yeni servis = yeni dosya + aşağıya bir satır.
// Yalnız 127.0.0.1'e bağlanır; port appsettings.json'daki "Urls" ya da --urls ile verilir.
using Sunucular;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapLogYukleme();
app.MapLisansSunucusu();
app.MapPostaApi();
app.MapWApi();
app.MapOnayServisi();
app.MapGuncellemeSunucusu();

app.Run();

/// <summary>Testlerin WebApplicationFactory ile başlatabilmesi için.</summary>
public partial class Program;
