/*
 * Registers an anonymous GET endpoint that returns JSON with the product code, version text,
 * database reachability and license status. The database check is skipped when no connection
 * string is configured. Otherwise it tries to open a connection. The license query has a time
 * limit, and a placeholder status stands in if it runs late.
 */
using Erp.Ajan.Veri;
using Erp.Ajan.Lisans;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Erp.Ajan.Saglik;

/// <summary>GET /healthz: ürün, sürüm, veritabanı ve lisans durumu.</summary>
public static class AjanSaglik
{
    public static IEndpointConventionBuilder MapAjanHealthz(this IEndpointRouteBuilder app,
        string yol = "/healthz")
        => app.MapGet(yol, async (AjanSecenekleri s, AjanSql sql, IAjanBaglanti b,
                IAjanLisans lisans, CancellationToken ct) =>
            {
                // An unconfigured connection gives "yapilandirilmamis" without trying to connect;
                // otherwise DeneAsync returns null on success, so any error text maps to "hata".
                string db = !sql.Yapilandirildi ? "yapilandirilmamis"
                    : await AjanSql.DeneAsync(b.BaglantiDizesi, ct) is null ? "ok" : "hata";
                AjanLisansDurumu lic;
                try
                {
                    // WaitAsync caps the license query at three seconds; a slower answer throws
                    // TimeoutException and is replaced by an invalid "bekleniyor" status, so the
                    // health check does not wait on licensing.
                    lic = await lisans.DurumAsync(ct).WaitAsync(TimeSpan.FromSeconds(3), ct);
                }
                catch (TimeoutException)
                {
                    lic = new AjanLisansDurumu("bekleniyor", false, Array.Empty<string>(), null, null, "None", null);
                }

                // durum depends only on db: "ok" stays "ok", "yapilandirilmamis" becomes
                // "kurulum", and "hata" becomes "db-hata"; the license state never changes it.
                return Results.Json(new
                {
                    urun = s.UrunKodu,
                    surum = s.SurumMetni(),
                    durum = db switch
                    {
                        "ok" => "ok",
                        "yapilandirilmamis" => "kurulum",
                        _ => "db-hata"
                    },
                    veritabani = db,
                    lisans = new { lic.Durum, lic.Kaynak, lic.Not, gecerli = lic.Gecerli, modul = lic.AcikModuller },
                    simdi = DateTimeOffset.Now
                });
            })
            .AllowAnonymous();
}
