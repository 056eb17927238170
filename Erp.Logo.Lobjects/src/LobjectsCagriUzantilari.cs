/*
 * Gives readable names to remote calls: each method sends one named method and an anonymous
 * parameter object through ILobjectsCagirici.CagirAsync, then reads fields of the returned
 * JsonElement through the LobjectsJson helpers. Writes share YazAsync. It checks Success, then
 * reads the logical ref, Number and skipped-field evidence from the entity object named in the
 * reply. Lookups share BulAsync, which is keyed on Found. List queries share SayfaliSorgulaAsync,
 * which asks for 500-row pages with Skip and Take and stops on a short page or after AzamiSayfa
 * pages. No state is kept between calls; only the two constants are shared.
 */
using System.Text.Json;

namespace Erp.Logo.Lobjects;

/// <summary>
/// LOBJECTS cagrilarini okunabilir isimlerle sarar. Tum cagrilar LOBJECTS.dll icine gider;
/// burada yalniz uzak metod adlari ve govde/cevap alanlari sozlesmeye uygun secilir.
/// </summary>
public static class LobjectsCagriUzantilari
{
    /// <summary>Worker.Remote sunucusunda tek seferde istenen ust sinir.</summary>
    public const int SorguSayfasi = 500;

    /// <summary>Sayfali sorguda okunacak en fazla sayfa sayisi.</summary>
    private const int AzamiSayfa = 2000;

    /// <summary>
    /// Sends an empty parameter object and discards the reply, so a failure can only show up
    /// through CagirAsync itself.
    /// </summary>
    public static Task PingAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, CancellationToken ct = default)
        => c.CagirAsync(a, "worker.ping", new { }, ct);

    /// <summary>
    /// The body is wrapped under a key, and the same key is passed to YazAsync, so the reply's
    /// entity is read under the same name: "Arp" here, "Account" and "Voucher" below.
    /// </summary>
    public static Task<LobjectsYazimSonucu> CariYazAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, LogoCariKart k, CancellationToken ct = default)
        => YazAsync(c, a, "lobjects.arp.upsert", new { Arp = LobjectsGovde.Cari(k) }, "Arp", ct);

    public static Task<LobjectsYazimSonucu> MuhasebeYazAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, LogoMuhasebeHesabi h, CancellationToken ct = default)
        => YazAsync(c, a, "lobjects.gl_account.upsert", new { Account = LobjectsGovde.Muhasebe(h) }, "Account", ct);

    public static Task<LobjectsYazimSonucu> CariFisOlusturAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, LogoCariFis f, CancellationToken ct = default)
        => YazAsync(c, a, "lobjects.arap_voucher.create", new { Voucher = LobjectsGovde.CariFis(f) }, "Voucher", ct);

    /// <summary>
    /// When Success is false, only the error text from LobjectsJson.Hata is returned. Otherwise the
    /// ref and Number come from the entity object, WasUpdate tells an update from an insert, and
    /// the skipped-field lists come from that entity's Extensions.
    /// </summary>
    private static async Task<LobjectsYazimSonucu> YazAsync(ILobjectsCagirici c, LogoBaglantiAyari a, string metod, object prm, string varlikAdi, CancellationToken ct)
    {
        JsonElement d = await c.CagirAsync(a, metod, prm, ct);
        if (!LobjectsJson.Bool(d, "Success"))
        {
            return new(false, null, null, LobjectsJson.Hata(d));
        }
        JsonElement varlik = LobjectsJson.Obj(d, varlikAdi);
        return new(true, LobjectsJson.LogicalRef(varlik), LobjectsJson.Str(varlik, "Number"), null)
        {
            Guncellendi = LobjectsJson.Bool(d, "WasUpdate"),
            AtlananAlanlar = Atlananlar(varlik),
            AtlamaNedenleri = AtlamaNedenleri(varlik),
        };
    }

    /// <summary>
    /// Gate'in alan bazli atlama kanitinin duz metin formu. Okunamayan/bulunmayan alan burada
    /// da atlanmistir; kosulsuz "kabul edildi" denmez.
    /// </summary>
    public static IReadOnlyList<string> AtlamaNedenleri(JsonElement varlik)
    {
        JsonElement extensions = LobjectsJson.Obj(varlik, "Extensions");
        // If Extensions is not an object or lacks the detail key, an empty list is returned
        // instead of an error.
        if (extensions.ValueKind != JsonValueKind.Object || !extensions.TryGetProperty("LOBJECTS:SKIPPED_DETAIL", out JsonElement prop))
        {
            return [];
        }
        // The value is accepted either as a bare string or wrapped in an object's Value property.
        JsonElement deger = prop.ValueKind == JsonValueKind.Object && prop.TryGetProperty("Value", out JsonElement iceren)
            ? iceren : prop;
        // Entries are split on " | " rather than on commas, so a reason that contains a comma
        // stays whole. For example, "A: x | B: y, z" gives "A: x" and "B: y, z". A value that is
        // not a string gives an empty list.
        return deger.ValueKind != JsonValueKind.String
            ? []
            : (deger.GetString() ?? "").Split(" | ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>lobjects.diag.inspect satirlarini metin olarak dondurur; tani icindir.</summary>
    public static async Task<IReadOnlyList<string>> IncelAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, int veriTuru, int? logicalRef = null, CancellationToken ct = default)
    {
        JsonElement d = await c.CagirAsync(a, "lobjects.diag.inspect", new { DataObjectType = veriTuru, LogicalRef = logicalRef }, ct);
        // String lines are returned as their text, and any other JSON kind as its raw JSON, so a
        // number 5 becomes "5".
        return LobjectsJson.Dizi(d, "Lines").Select(static e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.GetRawText()).ToList();
    }

    /// <summary>Gate'in LOBJECTS:SKIPPED uzantisindaki atlanan alan listesi.</summary>
    public static IReadOnlyList<string> Atlananlar(JsonElement varlik)
    {
        JsonElement extensions = LobjectsJson.Obj(varlik, "Extensions");
        if (extensions.ValueKind != JsonValueKind.Object || !extensions.TryGetProperty("LOBJECTS:SKIPPED", out JsonElement prop))
        {
            return [];
        }
        // Erişimci kendi uzantı zarfını sarar; deger iki kalıpta da okunur.
        JsonElement deger = prop.ValueKind == JsonValueKind.Object && prop.TryGetProperty("Value", out JsonElement iceren)
            ? iceren
            : prop;
        // The split trims each entry and drops empty ones, so "CODE, ,NAME" gives "CODE" and
        // "NAME".
        return deger.ValueKind != JsonValueKind.String
            ? []
            : (deger.GetString() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public static async Task<LobjectsYazimSonucu> CariSilAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, string kod, CancellationToken ct = default)
    {
        JsonElement d = await c.CagirAsync(a, "lobjects.arp.delete", new { Code = kod }, ct);
        // A delete result never carries a ref or number, only success or the error text.
        return LobjectsJson.Bool(d, "Success") ? new(true, null, null, null) : new(false, null, null, LobjectsJson.Hata(d));
    }

    public static Task<LobjectsBulmaSonucu> CariBulAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, string kod, CancellationToken ct = default)
        => BulAsync(c, a, "lobjects.arp.get", kod, "Arp", ct);

    public static Task<LobjectsBulmaSonucu> MuhasebeBulAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, string kod, CancellationToken ct = default)
        => BulAsync(c, a, "lobjects.gl_account.get", kod, "Account", ct);

    private static async Task<LobjectsBulmaSonucu> BulAsync(ILobjectsCagirici c, LogoBaglantiAyari a, string metod, string kod, string varlikAdi, CancellationToken ct)
    {
        JsonElement d = await c.CagirAsync(a, metod, new { Code = kod }, ct);
        // If Found is false, the result is (false, null) and the entity object is not read.
        // Otherwise the ref is taken from the object under varlikAdi.
        return LobjectsJson.Bool(d, "Found")
            ? new(true, LobjectsJson.LogicalRef(LobjectsJson.Obj(d, varlikAdi)))
            : new(false, null);
    }

    /// <summary>
    /// Only the reply's Found flag is used; the record body is discarded.
    /// </summary>
    public static async Task<bool> VeriVarMiAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, int veriTuru, int logicalRef, CancellationToken ct = default)
        => LobjectsJson.Bool(await c.CagirAsync(a, "lobjects.data.get", new { DataObjectType = veriTuru, LogicalRef = logicalRef }, ct), "Found");

    /// <summary>
    /// Sayfa sayfa okur; sayfa buyuklugu 500'dur. Tam dolmayan bir sayfa geldiginde durur;
    /// en fazla AzamiSayfa sayfa okunur.
    /// </summary>
    public static async Task<IReadOnlyList<JsonElement>> SayfaliSorgulaAsync(
        this ILobjectsCagirici c,
        LogoBaglantiAyari a,
        string metod,
        string diziAdi,
        Func<JsonElement, bool>? suz = null,
        CancellationToken ct = default)
    {
        List<JsonElement> liste = [];
        for (int sayfa = 0; sayfa < AzamiSayfa; sayfa++)
        {
            // Filter.Skip advances by SorguSayfasi per page, so page 3 starts at record 1500;
            // HardCap repeats the same cap so the server returns at most 500 per call.
            JsonElement d = await c.CagirAsync(a, metod, new { Filter = new { Skip = sayfa * SorguSayfasi, Take = SorguSayfasi }, HardCap = SorguSayfasi }, ct);
            // The optional filter runs before the count check below, so the number compared with
            // SorguSayfasi counts only the rows that were kept.
            List<JsonElement> bas = [.. LobjectsJson.Dizi(d, diziAdi).Where(e => suz is null || suz(e))];
            liste.AddRange(bas);
            // The worker's Total counts only the returned page, so only a short page or AzamiSayfa
            // (2000 pages, 1,000,000 rows) ends the loop.
            if (bas.Count < SorguSayfasi)
            {
                break;
            }
        }
        // Rows come back in page order; if the first page is empty, the list is empty.
        return liste;
    }

    public static Task<IReadOnlyList<JsonElement>> CarileriSorgulaAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, CancellationToken ct = default)
        => SayfaliSorgulaAsync(c, a, "lobjects.arp.query", "Arps", KoduDolu, ct);

    public static Task<IReadOnlyList<JsonElement>> MuhasebeHesaplariniSorgulaAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, CancellationToken ct = default)
        => SayfaliSorgulaAsync(c, a, "lobjects.gl_account.query", "Accounts", KoduDolu, ct);

    /// <summary>
    /// Both query wrappers keep only rows whose Code is non-empty.
    /// </summary>
    private static bool KoduDolu(JsonElement e) => !string.IsNullOrEmpty(LobjectsJson.Str(e, "Code"));

    /// <summary>Firma listesi gercek sunucu cevabindan okunur; hard-code liste uydurulmaz.</summary>
    public static async Task<IReadOnlyList<LogoFirmaBilgisi>> FirmalariListeleAsync(this ILobjectsCagirici c, LogoBaglantiAyari a, CancellationToken ct = default)
    {
        JsonElement d = await c.CagirAsync(a, "lobjects.list_firms", new { }, ct);
        // The reply is accepted either as a bare array or as an object holding a Firms array.
        IEnumerable<JsonElement> firmalar = d.ValueKind == JsonValueKind.Array ? d.EnumerateArray() : LobjectsJson.Dizi(d, "Firms");
        // A missing Number becomes 0 and a missing Name becomes "". Entries whose number is not
        // positive are dropped, so an unnumbered firm never appears.
        return [.. firmalar.Select(static f => new LogoFirmaBilgisi(LobjectsJson.Int(f, "Number") ?? 0, LobjectsJson.Str(f, "Name") ?? "")).Where(static f => f.No > 0)];
    }

    /// <summary>Ref degerini kulturden bagimsiz metne cevirir.</summary>
    public static string RefMetni(int logicalRef) => logicalRef.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
