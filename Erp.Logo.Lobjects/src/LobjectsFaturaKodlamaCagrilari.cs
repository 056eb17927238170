using System.Text.Json;

namespace Erp.Logo.Lobjects;

/// <summary>
/// Satir satir fatura muhasebe kodlama cagrilari. Ikisi de LOBJECTS.dll uzerinden gider
/// (lobjects.invoice_line.diff / .update).
/// Geri alma ayni metodla eski alanlar verilerek yapilir; yeni bir arka yol uydurulmaz.
/// </summary>
public static class LobjectsFaturaKodlamaCagrilari
{
    /// <summary>Karsilastirma yapar, hicbir degisiklik uygulamaz.</summary>
    public const string Fark = "lobjects.invoice_line.diff";

    /// <summary>Satir alanlarini yazan cagri.</summary>
    public const string Guncelle = "lobjects.invoice_line.update";

    /// <summary>Satir satir fark; LOGO'ya hicbir seyi uygulamaz.</summary>
    public static Task<LogoFaturaKodlamaSonucu> FaturaSatirFarkiAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, LogoFaturaKodlama k, CancellationToken ct = default)
        => CagirAsync(c, a, Fark, k, kuru: true, ct);

    /// <summary>Gercek yazma cagrisi.</summary>
    public static Task<LogoFaturaKodlamaSonucu> FaturaSatirGuncelleAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, LogoFaturaKodlama k, CancellationToken ct = default)
        => CagirAsync(c, a, Guncelle, k, kuru: false, ct);

    /// <summary>
    /// Yazilan sonuctan geri alma istegi uretir ve eski alanlari guncelleme metoduyla gonderir.
    /// Geri alinacak bir sey yoksa yazim yapilmamis basarili bir sonuc doner.
    /// </summary>
    public static async Task<LogoFaturaKodlamaSonucu> FaturaSatirGeriAlAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, LogoFaturaKodlamaSonucu yazilan, CancellationToken ct = default)
    {
        LogoFaturaKodlama? geri = LogoFaturaKodlamaKurallari.GeriAlmaIstegi(yazilan);
        // With nothing to revert no call is made; the result reports success with Written false
        // and empty lists.
        return geri is null
            // Geri alinacak alan yoksa gonderilecek istek de yoktur.
            ? new LogoFaturaKodlamaSonucu(true, yazilan.Bulundu, yazilan.FaturaRef, yazilan.FaturaNo, false, false, false, false, null, [], [], [], [], null, null)
            : await FaturaSatirGuncelleAsync(c, a, geri, ct);
    }

    private static async Task<LogoFaturaKodlamaSonucu> CagirAsync(ILobjectsCagirici c, LogoBaglantiAyari a, string metod, LogoFaturaKodlama k, bool kuru, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(k);
        JsonElement d = await c.CagirAsync(a, metod, Govde(k), ct);
        List<LogoSatirAlanFarki> fark = [.. LobjectsJson.Dizi(d, "Changes").Select(static f =>
            new LogoSatirAlanFarki(
                Uzun(f, "LineRef") ?? 0,
                LobjectsJson.Str(f, "Field") ?? "",
                LobjectsJson.Str(f, "Old"),
                LobjectsJson.Str(f, "New"),
                LobjectsJson.Str(f, "Status") ?? "",
                LobjectsJson.Str(f, "Reason"),
                LobjectsJson.Str(f, "Verified")))];
        bool tamam = LobjectsJson.Bool(d, "Success");
        return new(
            tamam,
            LobjectsJson.Bool(d, "Found"),
            Uzun(d, "InvoiceRef"),
            LobjectsJson.Str(d, "InvoiceNumber"),
            LobjectsJson.Bool(d, "Accounted"),
            kuru || LobjectsJson.Bool(d, "DryRun"),
            LobjectsJson.Bool(d, "Written"),
            LobjectsJson.Bool(d, "AutoReverted"),
            LobjectsJson.Str(d, "LineMatch"),
            fark,
            Metinler(d, "Checks"),
            Metinler(d, "WrittenFields"),
            Metinler(d, "SkippedFields"),
            tamam ? null : LobjectsJson.Hata(d),
            LobjectsJson.Str(d, "HeaderProject"));
    }

    /// <summary>
    /// Cagri govdesi: alis faturasi, fatura ref/no ve satir bazinda yazilacak ve beklenen alanlar.
    /// </summary>
    public static object Govde(LogoFaturaKodlama k)
        => new
        {
            Kind = "purchase",
            InvoiceRef = k.FaturaRef,
            InvoiceNumber = string.IsNullOrWhiteSpace(k.FaturaNo) ? null : k.FaturaNo.Trim(),
            Lines = k.Satirlar.Select(s => new { LineRef = s.SatirRef, Fields = s.Alanlar, Expected = s.Beklenen }).ToArray(),
        };

    private static IReadOnlyList<string> Metinler(JsonElement r, string ad)
    {
        List<string> liste = [];
        liste.AddRange(LobjectsJson.Dizi(r, ad).Where(static e => e.ValueKind == JsonValueKind.String).Select(static e => e.GetString() ?? ""));
        return liste.AsReadOnly();
    }

    private static int? Uzun(JsonElement e, string ad)
    {
        // Refs that are missing, non-numeric, zero, negative or above int.MaxValue become null, so
        // 0 never stands for a real ref.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(ad, out JsonElement x) || x.ValueKind != JsonValueKind.Number
            || !x.TryGetInt64(out long v) || v <= 0 || v > int.MaxValue)
        {
            return null;
        }
        return (int)v;
    }
}
