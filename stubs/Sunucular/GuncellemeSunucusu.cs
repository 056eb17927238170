// Stand-in: 007 Erp.Update.Client'in konuştuğu güncelleme sunucusu ({ErpUpdate:ServerUrl}/api/v1/update).
// GET /api/v1/update?licenseId&deviceId&version&nonce: ayardaki klasördeki en yeni paket ({surum}.zip)
// kurulu sürümden yeniyse onu sunar (adres, SHA-256, boyut dosyadan hesaplanır), değilse "no_target" der;
// yanıt, ayarlardaki özel anahtarla (ES256) imzalı zarftır — istemci imzayı kendi açık anahtarıyla gerçekten
// doğrular. GET /guncelleme/paket/{dosya} paketi verir. POST /api/v1/update/report bildirimi bir JSON
// satırı olarak dosyaya ekler. Cihaz MAC'i denetlenmez (yerine geçenin cihaz sırrı yoktur); başlıkların
// varlığı ve X-Api-Key aranır.
// Ayarlar: GuncellemeSunucusu:Klasor (varsayılan .veri/guncelleme), :Urun (varsayılan BORCTAKIP),
// :Kid, :OzelAnahtar (P-256 PEM; yoksa 503), :ApiKey (boşsa boş olmayan her anahtar geçer),
// :BildirimDosyasi (varsayılan .veri/guncelleme-bildirimleri.jsonl).
namespace Sunucular;

using System.Security.Cryptography;
using ObtaZa.Core.Api;
using ObtaZa.Core.Crypto;

/// <summary>Klasördeki paketlerden imzalı güncelleme yanıtı üreten güncelleme sunucusu.</summary>
public static class GuncellemeSunucusu
{
    public static void MapGuncellemeSunucusu(this WebApplication app)
    {
        var ayar = app.Configuration.GetSection("GuncellemeSunucusu");
        string Klasor() => Path.GetFullPath(ayar["Klasor"] ?? ".veri/guncelleme");
        var urun = ayar["Urun"] ?? "BORCTAKIP";
        var bildirimDosyasi = ayar["BildirimDosyasi"] ?? ".veri/guncelleme-bildirimleri.jsonl";

        IResult Hata(int kod, string hata) => Results.Json(new { error = hata, field = (string?)null }, statusCode: kod);
        IResult? Yetkisiz(HttpRequest r) =>
            r.Headers["X-Api-Key"].ToString() is not { Length: > 0 } a || (ayar["ApiKey"] is { Length: > 0 } k && a != k)
                ? Hata(401, "api_key_invalid")
                : string.IsNullOrEmpty(r.Headers["X-Device-Mac"]) || string.IsNullOrEmpty(r.Headers["X-Device-Id"])
                    ? Hata(401, "device_auth_required") : null;

        app.MapGet("/api/v1/update", (HttpRequest r, int licenseId, int deviceId, string? version, string nonce) =>
        {
            if (Yetkisiz(r) is { } red) return red;
            if (ayar["OzelAnahtar"] is not { Length: > 0 } ozel || ayar["Kid"] is not { Length: > 0 } kid)
                return Hata(503, "no_signing_key");
            VersionSort.TryCompute(version, out var kurulu);
            // En yeni sürüm: {surum}.zip adlı dosyalardan sayısal sıraya göre.
            var enYeni = Directory.Exists(Klasor())
                ? Directory.EnumerateFiles(Klasor(), "*.zip")
                    .Select(y => (Yol: y, Surum: Path.GetFileNameWithoutExtension(y)))
                    .Where(p => VersionSort.TryCompute(p.Surum, out _))
                    .OrderByDescending(p => VersionSort.Compute(p.Surum)).FirstOrDefault()
                : default;
            var sunulur = enYeni.Yol is not null && VersionSort.Compute(enYeni.Surum) > kurulu;
            UpdatePackage paket = new("", "", 0);
            if (sunulur)
            {
                using var dosya = File.OpenRead(enYeni.Yol!);
                paket = new($"{r.Scheme}://{r.Host}/guncelleme/paket/{Uri.EscapeDataString(Path.GetFileName(enYeni.Yol!))}",
                    Convert.ToHexStringLower(SHA256.HashData(dosya)), dosya.Length);
            }
            var kunye = new UpdatePayload(licenseId, deviceId, urun, version ?? "", 0, UpdateMode.Auto, "", 0, sunulur,
                sunulur ? UpdateReason.Target : UpdateReason.NoTarget, sunulur ? enYeni.Surum : version ?? "", UpdateSeverity.Normal,
                paket, "", null, SorguRitmi.GunlukSec, DateTimeOffset.UtcNow, nonce);
            return Results.Text(Canonical.Serialize(EnvelopeCrypto.Sign(kunye, kid, ozel)), "application/json");
        });

        app.MapGet("/guncelleme/paket/{dosya}", (string dosya) =>
        {
            var yol = Path.Combine(Klasor(), Path.GetFileName(dosya));
            return File.Exists(yol) ? Results.File(yol, "application/zip") : Hata(404, "package_not_found");
        });

        app.MapPost("/api/v1/update/report", async (HttpRequest r) =>
        {
            if (Yetkisiz(r) is { } red) return red;
            var govde = await new StreamReader(r.Body).ReadToEndAsync();
            var bildirim = Canonical.Deserialize<UpdateReportRequest>(govde);
            if (bildirim is null || !UpdateEventKind.BildirilebilirMi(bildirim.Kind)) return Hata(400, "bad_kind");
            await JsonSatirDosyasi.EkleAsync(bildirimDosyasi, Canonical.Serialize(bildirim));
            return Results.Json(new { ok = true });
        });
    }
}
