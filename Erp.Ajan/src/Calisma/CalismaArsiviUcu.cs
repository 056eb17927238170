using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;

namespace Erp.Ajan.Calisma;

/// <summary>GET /ajan/arsiv/{id}/{dosya}: bir çalışmanın arşivlenmiş dosyası (çalışma geçmişi çekmecesindeki bağlantılar). <c>?indir=true</c> indirme olarak sunar.</summary>
public static class CalismaArsiviUcu
{
    private static readonly FileExtensionContentTypeProvider Turler = new();

    public static IEndpointConventionBuilder MapAjanArsiv(this IEndpointRouteBuilder app, string yol = "/ajan/arsiv")
        => app.MapGet(yol.TrimEnd('/') + "/{id:guid}/{dosya}", async (Guid id, string dosya, bool? indir,
                ICalismaDeposu depo, CalismaArsivi arsiv, CancellationToken ct) =>
            {
                // Klasör kayıttan okunur; dosya adı arşivin içinde kalacak şekilde süzülür (CalismaArsivi.Oku).
                var kayit = await depo.GetirAsync(id, ct);
                var icerik = kayit?.ArsivKlasoru is { } klasor ? arsiv.Oku(klasor, dosya) : null;
                if (icerik is null) return Results.NotFound();
                var ad = CalismaArsivi.Guvenli(dosya);
                if (!Turler.TryGetContentType(ad, out var tur)) tur = "application/octet-stream";
                // Arşivdeki metin dosyaları UTF-8 yazılır (rapor.html); tarayıcı başka kodlama sanmasın.
                else if (tur.StartsWith("text/", StringComparison.Ordinal)) tur += "; charset=utf-8";
                return Results.File(icerik, tur, indir == true ? ad : null);
            });
}
