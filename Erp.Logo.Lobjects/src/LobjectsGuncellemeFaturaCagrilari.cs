/*
 * Wraps remote lobjects calls for card updates, dispatches and dispatch-to-invoice conversion as
 * extension methods on ILobjectsCagirici. Each public method builds an anonymous request object
 * and sends it through CagirAsync under a fixed method name. It then maps the returned JsonElement
 * into a result record. Optional request text goes through B, so blank values travel as null and
 * other values are trimmed. The private helpers Uzun, Ondalik, Metinler and Irsaliyeler fall back
 * to null, zero or empty when a field is missing or has the wrong JSON kind. No state is kept
 * between calls.
 */
using System.Globalization;
using System.Text.Json;

namespace Erp.Logo.Lobjects;

/// <summary>
/// Kart güncelleme, irsaliye ve irsaliye-fatura istemcileri.
/// </summary>
public static class LobjectsGuncellemeFaturaCagrilari
{
    /// <summary>
    /// Dry run: this sends the same request as KartGuncelleAsync, but as "lobjects.card.diff" with
    /// kuru true, so the result always reports DryRun.
    /// </summary>
    public static Task<LogoKartGuncellemeSonucu> KartFarkiAsync(this ILobjectsCagirici c,
        LogoBaglantiAyari a, LogoKartGuncelleme g, CancellationToken ct = default)
        => KartAsync(c, a, "lobjects.card.diff", g, true, ct);

    /// <summary>
    /// Real write: kuru is false, so DryRun in the result comes only from the response.
    /// </summary>
    public static Task<LogoKartGuncellemeSonucu> KartGuncelleAsync(this ILobjectsCagirici c,
        LogoBaglantiAyari a, LogoKartGuncelleme g, CancellationToken ct = default)
        => KartAsync(c, a, "lobjects.card.update", g, false, ct);

    /// <summary>
    /// Yazılan değişikliği geri alır. Geri alma isteği kurulamazsa hiçbir şey yazılmadan başarılı sonuç döner.
    /// </summary>
    public static async Task<LogoKartGuncellemeSonucu> KartGeriAlAsync(this ILobjectsCagirici c,
        LogoBaglantiAyari a, LogoKartTuru tur, LogoKartGuncellemeSonucu yazilan,
        CancellationToken ct = default)
    {
        // When GeriAlmaIstegi yields null, no call is made and a success result is built from
        // yazilan: the found flag, LogicalRef and code are copied, DryRun and Written are false,
        // and the change list is empty. Otherwise the undo request goes through KartGuncelleAsync,
        // so it is a real write and never a dry run.
        LogoKartGuncelleme? istek = LogoKartGuncellemeKurallari.GeriAlmaIstegi(tur, yazilan);
        return istek is null
            ? new LogoKartGuncellemeSonucu(true, yazilan.Bulundu, yazilan.LogicalRef, yazilan.Kod,
                false, false, Array.Empty<LogoAlanFarki>(), null)
            : await KartGuncelleAsync(c, a, istek, ct);
    }

    /// <summary>
    /// Shared by the diff and update paths: metod picks the remote operation, and kuru forces the
    /// DryRun flag of the result to true.
    /// </summary>
    private static async Task<LogoKartGuncellemeSonucu> KartAsync(ILobjectsCagirici c,
        LogoBaglantiAyari a, string metod, LogoKartGuncelleme g, bool kuru,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(g);
        // A blank Kod is sent as null rather than as an empty string, while Fields and Expected
        // pass through unchanged.
        var cevap = await c.CagirAsync(a, metod,
            new
            {
                Kind = LogoKartGuncellemeKurallari.TurAdi(g.Tur),
                Code = string.IsNullOrWhiteSpace(g.Kod) ? null : g.Kod.Trim(),
                g.LogicalRef,
                Fields = g.Alanlar,
                Expected = g.Beklenen
            }, ct);
        // Each Changes entry becomes one LogoAlanFarki; a missing Field or Status becomes an empty
        // string, while Old, New, Reason and Verified may stay null.
        var farklar = LobjectsJson.Dizi(cevap, "Changes")
            .Select(f => new LogoAlanFarki(
                LobjectsJson.Str(f, "Field") ?? "",
                LobjectsJson.Str(f, "Old"),
                LobjectsJson.Str(f, "New"),
                LobjectsJson.Str(f, "Status") ?? "",
                LobjectsJson.Str(f, "Reason"),
                LobjectsJson.Str(f, "Verified")))
            .ToList();
        // The error text is read only on failure, so a successful result always carries a null
        // error.
        bool basarili = LobjectsJson.Bool(cevap, "Success");
        return new LogoKartGuncellemeSonucu(basarili,
            LobjectsJson.Bool(cevap, "Found"),
            Uzun(cevap, "LogicalRef"),
            LobjectsJson.Str(cevap, "Code"),
            kuru || LobjectsJson.Bool(cevap, "DryRun"),
            LobjectsJson.Bool(cevap, "Written"),
            farklar, basarili ? null : LobjectsJson.Hata(cevap));
    }

    /// <summary>
    /// Seçilen irsaliyelerden kesilecek faturanın önizlemesini döner.
    /// </summary>
    public static async Task<LogoFaturaOnizleme> IrsaliyeFaturaOnizleAsync(this ILobjectsCagirici c,
        LogoBaglantiAyari a, LogoIrsaliyeTuru tur, IReadOnlyList<int> irsaliyeRefleri,
        CancellationToken ct = default)
    {
        var cevap = await c.CagirAsync(a, "lobjects.dispatch_invoice.preview",
            new { Kind = LogoFaturaKurallari.TurAdi(tur), DispatchRefs = irsaliyeRefleri }, ct);

        // Totals missing from the response come back as 0 through Ondalik, so an absent total
        // looks the same as a real zero. The error text is read from ErrorMessage whether or not
        // Success is true.
        return new LogoFaturaOnizleme(
            LobjectsJson.Bool(cevap, "Success"),
            Irsaliyeler(cevap),
            Metinler(cevap, "Problems"),
            Ondalik(cevap, "NetTotal"),
            Ondalik(cevap, "VatTotal"),
            Ondalik(cevap, "GrossTotal"),
            LobjectsJson.Str(cevap, "ErrorMessage"));
    }

    public static async Task<LogoFaturaSonucu> IrsaliyedenFaturaAsync(this ILobjectsCagirici c,
        LogoBaglantiAyari a, LogoIrsaliyeFaturalama f, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(f);
        // A blank Numara is sent as the literal "~" rather than null, and a null Aciklamalar as an
        // empty list; the other optional text fields go through B.
        var cevap = await c.CagirAsync(a, "lobjects.dispatch_invoice.create",
            new
            {
                Kind = LogoFaturaKurallari.TurAdi(f.Tur),
                DispatchRefs = f.IrsaliyeRefleri,
                Number = string.IsNullOrWhiteSpace(f.Numara) ? "~"
                    : f.Numara.Trim(),
                Date = f.Tarih,
                DocumentNumber = B(f.BelgeNo),
                SpecialCode = B(f.OzelKod),
                AuthCode = B(f.YetkiKodu),
                Notes = f.Aciklamalar ?? [],
                AllowMultiDispatch = f.CokluIrsaliye,
                ProjectCode = B(f.ProjeKodu)
            }, ct);

        // Invoice totals and the matching Dispatch totals are read separately, each falling back
        // to 0 when missing; the error is filled only when ok is false.
        bool ok = LobjectsJson.Bool(cevap, "Success");
        return new LogoFaturaSonucu(
            ok,
            Uzun(cevap, "InvoiceRef"),
            LobjectsJson.Str(cevap, "InvoiceNumber"),
            LobjectsJson.Str(cevap, "Method"),
            Ondalik(cevap, "NetTotal"),
            Ondalik(cevap, "VatTotal"),
            Ondalik(cevap, "GrossTotal"),
            Ondalik(cevap, "DispatchNetTotal"),
            Ondalik(cevap, "DispatchVatTotal"),
            Ondalik(cevap, "DispatchGrossTotal"),
            Metinler(cevap, "Checks"),
            Metinler(cevap, "Warnings"),
            LobjectsJson.Bool(cevap, "RolledBack"),
            ok ? null : LobjectsJson.Hata(cevap),
            LobjectsJson.Str(cevap, "HeaderProject"),
            LobjectsJson.Str(cevap, "HeaderProjectSource"));
    }

    /// <summary>
    /// İrsaliyelerden kesilen faturayı geri alır; istenirse silinemeyen fatura iptal edilir.
    /// </summary>
    public static async Task<LogoFaturaGeriAlmaSonucu> IrsaliyeFaturasiGeriAlAsync(
        this ILobjectsCagirici c, LogoBaglantiAyari a, LogoIrsaliyeTuru tur, int faturaRef,
        IReadOnlyList<int> irsaliyeRefleri, bool silinemezseIptal = true, CancellationToken ct = default)
    {
        // silinemezseIptal defaults to true and is sent as CancelIfDeleteFails.
        var cevap = await c.CagirAsync(a, "lobjects.dispatch_invoice.undo",
            new
            {
                Kind = LogoFaturaKurallari.TurAdi(tur),
                InvoiceRef = faturaRef,
                DispatchRefs = irsaliyeRefleri,
                CancelIfDeleteFails = silinemezseIptal
            }, ct);

        // A missing Outcome is reported as "failed", and the dispatch states are parsed by
        // Irsaliyeler in the same way as in the preview.
        return new LogoFaturaGeriAlmaSonucu(
            LobjectsJson.Bool(cevap, "Success"),
            LobjectsJson.Str(cevap, "Outcome") ?? "failed",
            Irsaliyeler(cevap),
            Metinler(cevap, "Checks"),
            LobjectsJson.Str(cevap, "ErrorMessage"));
    }

    public static async Task<LobjectsYazimSonucu> IrsaliyeOlusturAsync(this ILobjectsCagirici c,
        LogoBaglantiAyari a, LogoIrsaliye i, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(i);
        // Each line is projected to an anonymous object in order, with blank unit and project
        // codes sent as null; a blank Numara is sent as "~".
        var cevap = await c.CagirAsync(a, "lobjects.dispatch.create", new
        {
            Kind = LogoFaturaKurallari.TurAdi(i.Tur),
            Number = string.IsNullOrWhiteSpace(i.Numara) ? "~"
                : i.Numara.Trim(),
            Date = i.Tarih,
            ArpCode = i.CariKodu,
            i.TrCode,
            DocumentNumber = B(i.BelgeNo),
            Note = B(i.Aciklama),
            ProjectCode = B(i.ProjeKodu),
            Lines = i.Satirlar.Select(s => new
            {
                ItemCode = s.MalzemeKodu,
                Quantity = s.Miktar,
                Price = s.Fiyat,
                VatRate = s.KdvOrani,
                UnitCode = B(s.BirimKodu),
                ProjectCode = B(s.ProjeKodu)
            }).ToArray()
        }, ct);
        // LogicalRef and Number are read from the response on both branches, so a failed call can
        // still carry them; only the failure branch sets an error.
        return LobjectsJson.Bool(cevap, "Success")
            ? new LobjectsYazimSonucu(true, Uzun(cevap, "LogicalRef"),
                LobjectsJson.Str(cevap, "Number"), null)
            : new LobjectsYazimSonucu(false, Uzun(cevap, "LogicalRef"),
                LobjectsJson.Str(cevap, "Number"), LobjectsJson.Hata(cevap));
    }

    public static async Task<LobjectsYazimSonucu> IrsaliyeSilAsync(this ILobjectsCagirici c,
        LogoBaglantiAyari a, LogoIrsaliyeTuru tur, int irsaliyeRef, CancellationToken ct = default)
    {
        var cevap = await c.CagirAsync(a, "lobjects.dispatch.delete",
            new { Kind = LogoFaturaKurallari.TurAdi(tur), LogicalRef = irsaliyeRef }, ct);
        // The reference in the result is the one passed in, not one read from the response.
        return LobjectsJson.Bool(cevap, "Success")
            ? new LobjectsYazimSonucu(true, irsaliyeRef, null, null)
            : new LobjectsYazimSonucu(false, irsaliyeRef, null, LobjectsJson.Hata(cevap));
    }

    /// <summary>
    /// Each Dispatches entry becomes a LogoIrsaliyeDurumu: missing references and counts become 0,
    /// and missing totals become 0m. Date is parsed with the invariant culture and is null when it
    /// is absent or unparseable.
    /// </summary>
    private static IReadOnlyList<LogoIrsaliyeDurumu> Irsaliyeler(JsonElement r)
        => LobjectsJson.Dizi(r, "Dispatches").Select(d =>
        {
            int logicalRef = Uzun(d, "LogicalRef") ?? 0;
            string? numara = LobjectsJson.Str(d, "Number");
            string? ham = LobjectsJson.Str(d, "Date");
            DateOnly? tarih = ham is not null
                && DateOnly.TryParse(ham, CultureInfo.InvariantCulture, out var o) ? o : null;
            return new LogoIrsaliyeDurumu(
                logicalRef, numara, tarih,
                LobjectsJson.Int(d, "TrCode") ?? 0,
                Uzun(d, "ClientRef") ?? 0,
                LobjectsJson.Str(d, "ArpCode"),
                LobjectsJson.Str(d, "ArpTitle"),
                LobjectsJson.Bool(d, "Billed"),
                Uzun(d, "InvoiceRef") ?? 0,
                LobjectsJson.Bool(d, "Cancelled"),
                Ondalik(d, "NetTotal"),
                Ondalik(d, "VatTotal"),
                Ondalik(d, "GrossTotal"),
                LobjectsJson.Int(d, "LineCount") ?? 0,
                LobjectsJson.Int(d, "ZeroPriceLines") ?? 0,
                LobjectsJson.Str(d, "Problem"),
                LobjectsJson.Str(d, "Project"),
                LobjectsJson.Str(d, "LineProject"));
        }).ToList();

    /// <summary>
    /// Entries that are not JSON strings are dropped, so ["a", 5, "b"] yields ["a", "b"].
    /// </summary>
    private static IReadOnlyList<string> Metinler(JsonElement r, string ad)
        => LobjectsJson.Dizi(r, ad)
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString() ?? "").ToList();

    /// <summary>
    /// Returns 0m when e is not an object, or when the field is absent, is not a number or does not
    /// fit a decimal.
    /// </summary>
    private static decimal Ondalik(JsonElement e, string ad)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var v)
           && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var n) ? n : 0m;

    /// <summary>
    /// Accepts only whole numbers from 1 to int.MaxValue: 42 gives 42, while 0, -5, 3000000000 or
    /// 1.5 give null, as does a non-object element.
    /// </summary>
    private static int? Uzun(JsonElement e, string ad)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var v)
           && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n)
           && n is > 0 and <= int.MaxValue ? (int)n : null;

    /// <summary>
    /// Blank or whitespace-only text becomes null and anything else is trimmed, so " A1 " is sent
    /// as "A1".
    /// </summary>
    private static string? B(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
