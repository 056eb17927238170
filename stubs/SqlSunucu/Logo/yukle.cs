// Logo veritabanı yerine geçen şemayı ve örnek firmayı SQL stand-in'ine (stubs/SqlSunucu) yükler:
//   dotnet run stubs/SqlSunucu/Logo/yukle.cs -- "Server=127.0.0.1,14330;Database=LOGO;User Id=sa;Password=sa;Encrypt=False"
// Veritabanı yoksa master üzerinden oluşturulur; şema ve örnek firma sırayla çalıştırılır.
#:package Microsoft.Data.SqlClient
using Microsoft.Data.SqlClient;

var baglanti = new SqlConnectionStringBuilder(args.Length > 0 ? args[0]
    : "Server=127.0.0.1,14330;Database=LOGO;User Id=sa;Password=sa;Encrypt=False");
var klasor = Path.GetDirectoryName(Path.GetFullPath(AppContext.GetData("EntryPointFilePath") as string ?? "yukle.cs"))!;
var vt = baglanti.InitialCatalog;
// Veritabanı adı parametre olamaz; yalnız harf, rakam ve alt çizgiden oluşan ad kabul edilir.
if (!System.Text.RegularExpressions.Regex.IsMatch(vt, "^[A-Za-z0-9_]+$"))
    throw new ArgumentException("Geçersiz veritabanı adı: " + vt);
await using (var m = new SqlConnection(new SqlConnectionStringBuilder(baglanti.ConnectionString) { InitialCatalog = "master" }.ConnectionString))
{
    await m.OpenAsync();
    await using var k = new SqlCommand("IF DB_ID(@vt) IS NULL CREATE DATABASE [" + vt + "]", m);
    k.Parameters.AddWithValue("@vt", vt);
    await k.ExecuteNonQueryAsync();
}
await using var cn = new SqlConnection(baglanti.ConnectionString);
await cn.OpenAsync();
foreach (var dosya in new[] { "logo-sema.sql", "ornek-firma.sql" })
{
    await using var k = new SqlCommand(File.ReadAllText(Path.Combine(klasor, dosya)), cn);
    await k.ExecuteNonQueryAsync();
    Console.WriteLine(dosya + " yüklendi: " + vt);
}
