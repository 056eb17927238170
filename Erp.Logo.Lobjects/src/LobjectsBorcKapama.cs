/*
 * Sends debt-closing and rollback requests for one payment-transaction reference through
 * CagirAsync and maps the JSON reply into a LogoBorcKapamaSonucu. Both public methods validate the
 * reference first. They then build an anonymous payload whose Expected fields come from the
 * optional beklenen, and hand the reply to Ayristir. Ayristir reads the before/after snapshots
 * through Durum and the changed rows through Uzun and OndalikOrNull. Missing or mistyped fields
 * become 0 or null rather than throwing.
 */
using System.Globalization;
using System.Text.Json;

namespace Erp.Logo.Lobjects;

/// <summary>
/// LObjects kanalinda Logo borc kapatma islemleri.
/// </summary>
public static class LobjectsBorcKapama
{
    public static async Task<LogoBorcKapamaSonucu> BorcKapatFifoAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, long paytransRef,
        DateTime baslangic, DateTime bitis, LogoPaytransBeklenen? beklenen = null, CancellationToken ct = default)
    {
        RefDenetle(paytransRef);
        // Only the dates are compared, so a start of 10:00 and an end of 08:00 on the same day
        // passes.
        if (baslangic.Date > bitis.Date)
            throw new ArgumentException("Tarih aralığı ters (başlangıç bitişten sonra).", nameof(baslangic));
        // With beklenen null, all four Expected fields are sent as null, and both dates go through
        // Gun so their time of day is dropped.
        return Ayristir(await c.CagirAsync(a, "lobjects.debt.close_fifo", new
        {
            TransRef = paytransRef, StartDate = Gun(baslangic), EndDate = Gun(bitis),
            ExpectedCardRef = beklenen?.CariRef, ExpectedSign = beklenen?.Isaret, ExpectedOpen = beklenen?.Acik, ExpectedCurrency = beklenen?.Doviz,
        }, ct));
    }

    public static async Task<LogoBorcKapamaSonucu> BorcKapamaGeriAlAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, long paytransRef,
        LogoPaytransBeklenen? beklenen = null, CancellationToken ct = default)
    {
        RefDenetle(paytransRef);
        // Rollback sends no ExpectedOpen and no date range, unlike the FIFO close.
        return Ayristir(await c.CagirAsync(a, "lobjects.debt.rollback", new
        {
            TransRef = paytransRef, ExpectedCardRef = beklenen?.CariRef, ExpectedSign = beklenen?.Isaret, ExpectedCurrency = beklenen?.Doviz,
        }, ct));
    }

    /// <summary>
    /// The reference must lie in 1..int.MaxValue: 2147483648 fits a long but still throws, and 0 or
    /// a negative value throws too.
    /// </summary>
    private static void RefDenetle(long paytransRef)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(paytransRef);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(paytransRef, int.MaxValue);
    }

    /// <summary>Tarih yalnizca gun olarak, zaman dilimi bilgisi olmadan gonderilir.</summary>
    private static DateTime Gun(DateTime t) => DateTime.SpecifyKind(t.Date, DateTimeKind.Unspecified);

    private static LogoBorcKapamaSonucu Ayristir(JsonElement r)
    {
        // A reply with no Outcome string is treated as "failed".
        string outcome = LobjectsJson.Str(r, "Outcome") ?? "failed";
        // Both conditions must hold: Success true with Outcome "partial" still yields false, and
        // so does "closed" with Success false.
        bool success = LobjectsJson.Bool(r, "Success") && (outcome == "closed" || outcome == "rolledback");
        // Checks keeps only string entries and ChangedRows only object entries; a row with no Sign
        // gets 0.
        return new LogoBorcKapamaSonucu(
            success,
            outcome,
            Durum(r, "Before"), Durum(r, "After"),
            Ondalik(r, "ClosedAmount"),
            LobjectsJson.Int(r, "LogoErrorCode"),
            LobjectsJson.Str(r, "ErrorMessage"),
            LobjectsJson.Dizi(r, "Checks").Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList(),
            LobjectsJson.Dizi(r, "ChangedRows").Where(x => x.ValueKind == JsonValueKind.Object).Select(x => new LogoPaytransDegisimi(
                Uzun(x, "Ref"), LobjectsJson.Int(x, "Sign") ?? 0, OndalikOrNull(x, "PaidBefore"), OndalikOrNull(x, "PaidAfter"))).ToList());
    }

    private static LogoPaytransDurumu? Durum(JsonElement r, string ad)
    {
        // Returns null when the reply is not an object or the named snapshot is missing or not an
        // object.
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty(ad, out JsonElement e) || e.ValueKind != JsonValueKind.Object)
            return null;

        return new LogoPaytransDurumu(Uzun(e, "Ref"), Uzun(e, "CardRef"), LobjectsJson.Int(e, "Sign") ?? 0,
            Ondalik(e, "Total"), Ondalik(e, "Paid"), LobjectsJson.Bool(e, "Cancelled"), LobjectsJson.Str(e, "Currency"));
    }

    /// <summary>
    /// Yields 0 when the property is missing, is not a number, or does not fit Int64, e.g. 1.5.
    /// Both callers pass object elements.
    /// </summary>
    private static long Uzun(JsonElement e, string ad) =>
        e.TryGetProperty(ad, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long x) ? x : 0;

    /// <summary>
    /// A missing or unparsable amount reads as 0m, so it cannot be told apart from a real zero.
    /// </summary>
    private static decimal Ondalik(JsonElement e, string ad) => OndalikOrNull(e, ad) ?? 0m;

    private static decimal? OndalikOrNull(JsonElement e, string ad)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(ad, out JsonElement v))
            return null;
        // Number tokens are read directly.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out decimal d))
            return d;
        // Strings are parsed with the invariant culture: "1,234.50" gives 1234.50, while
        // "1.234,50" fails and returns null.
        return v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal s) ? s : null;
    }
}
