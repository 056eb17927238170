/*
 * Turns a stock card into the request body for the worker's item upsert call, and wraps the item
 * upsert, get and delete calls as extension methods on any ILobjectsCagirici. Each method sends
 * one call through CagirAsync with the caller's connection settings. It then reads flags and
 * objects from the JSON reply through LobjectsJson to build a result record. When the caller is
 * the session manager, the upsert and delete method names count as writes and need a licence,
 * while the get call counts as a read.
 */
namespace Erp.Logo.Lobjects;

/// <summary>Stok kartını worker'ın <c>lobjects.item.upsert</c> gövdesine çevirir.</summary>
public static class LobjectsStokGovde
{
    /// <summary>
    /// Optional text fields pass through B, so empty or whitespace-only values are sent as null and
    /// the rest are trimmed.
    /// </summary>
    public static object Stok(LogoStokKart k) => new
    {
        code = k.Kod,
        name = k.Ad,
        name2 = B(k.Ad2),
        cardType = k.Tur,
        unitSetCode = B(k.BirimSetiKodu),
        vatRate = k.KdvOrani,
        specodeDefault = B(k.OzelKod1),
        cyphCode = B(k.YetkiKodu),
        status = k.Pasif ? 1 : 0,
        mainUnitCode = B(k.AnaBirimKodu),
        salesVatRate = k.SatisKdvOrani,
        returnVatRate = k.IadeKdvOrani,
        groupCode = B(k.GrupKodu),
        specialCode2 = B(k.OzelKod2), specialCode3 = B(k.OzelKod3), specialCode4 = B(k.OzelKod4), specialCode5 = B(k.OzelKod5),
        producerCode = B(k.UreticiKodu), gtipCode = B(k.GtipKodu),
        trackType = k.TakipTuru, locationTracking = k.LokasyonTakibi,
        barcodes = k.Barkodlar.Count == 0 ? null : k.Barkodlar.Select(b => b.Barkod.Trim()).ToArray(),
        salesPrice = Fiyat(k.SatisFiyati), purchasePrice = Fiyat(k.AlisFiyati),
        variants = k.Varyantlar.Count == 0 ? null : k.Varyantlar.Select(v => new
        {
            code = v.Kod, name = v.Ad,
            characteristics = v.Ozellikler.Select(o => new { charCode = o.OzellikKodu, value = o.Deger }).ToArray(),
        }).ToArray(),
        udf = LobjectsHazirlik.BosUzanti(),
        detailFields = (object?)null,
    };

    /// <summary>
    /// A missing price record gives null, so the price field is sent as null rather than as zero.
    /// </summary>
    private static decimal? Fiyat(LogoStokFiyati? f) => f?.Tutar;
    /// <summary>
    /// For example, "  A1 " becomes "A1", and a value of only spaces becomes null.
    /// </summary>
    private static string? B(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/// <summary>Stok kartı yazma, bulma ve silme çağrıları.</summary>
public static class LobjectsStokCagrilari
{
    public static async Task<LobjectsYazimSonucu> StokYazAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, LogoStokKart k, CancellationToken ct = default)
    {
        // The card body is sent wrapped under an Item property.
        var y = await c.CagirAsync(a, "lobjects.item.upsert", new { Item = LobjectsStokGovde.Stok(k) }, ct);
        // If Success is false, the logical ref is left null and only the worker's error text is
        // returned.
        if (!LobjectsJson.Bool(y, "Success"))
            return new LobjectsYazimSonucu(false, null, null, LobjectsJson.Hata(y));
        // On success, the logical ref, the skipped fields and their reasons are all read from the
        // returned Item object.
        var stok = LobjectsJson.Obj(y, "Item");
        return new LobjectsYazimSonucu(true, LobjectsJson.LogicalRef(stok), null, null)
        {
            Guncellendi = LobjectsJson.Bool(y, "WasUpdate"),
            AtlananAlanlar = LobjectsCagriUzantilari.Atlananlar(stok),
            AtlamaNedenleri = LobjectsCagriUzantilari.AtlamaNedenleri(stok),
        };
    }

    public static async Task<LobjectsBulmaSonucu> StokBulAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, string kod, CancellationToken ct = default)
    {
        // The lookup is by code only. When Found is false, the result carries no logical ref and
        // the Item object is not read.
        var y = await c.CagirAsync(a, "lobjects.item.get", new { Code = kod }, ct);
        return LobjectsJson.Bool(y, "Found")
            ? new LobjectsBulmaSonucu(true, LobjectsJson.LogicalRef(LobjectsJson.Obj(y, "Item")))
            : new LobjectsBulmaSonucu(false, null);
    }

    public static async Task<LobjectsYazimSonucu> StokSilAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, string kod, bool bagliKayitlar = false, CancellationToken ct = default)
    {
        // Cascade is false unless the caller sets bagliKayitlar.
        var y = await c.CagirAsync(a, "lobjects.item.delete", new { Code = kod, Cascade = bagliKayitlar }, ct);
        // A successful delete returns no logical ref. A failed one carries only the worker's error
        // text.
        return LobjectsJson.Bool(y, "Success")
            ? new LobjectsYazimSonucu(true, null, null, null)
            : new LobjectsYazimSonucu(false, null, null, LobjectsJson.Hata(y));
    }
}
