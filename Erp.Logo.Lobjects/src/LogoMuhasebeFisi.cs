/*
 * Extension methods that run general-ledger voucher operations through an ILobjectsCagirici:
 * create, look up by number, delete, cancel, and an undo that combines them. Each call sends a
 * named method with an anonymous body and reads the JSON reply through LobjectsJson. Write calls
 * turn a reply whose Success is false into a LobjectsYazimSonucu that carries the error text.
 * Creation checks the voucher with LogoMuhasebeKurallari first. The undo path calls lookup, then
 * delete, then possibly cancel, in that order, and branches on the LogoMuhasebeFisBilgisi that the
 * lookup returns.
 */
namespace Erp.Logo.Lobjects;

/// <summary>LOBJECTS muhasebe fişi çağrıları.</summary>
public static class LobjectsMuhasebeCagrilari
{
    /// <summary>
    /// Fişi önce yerel kurallarla denetler; hata varsa çağrı yapmadan hata listesiyle döner,
    /// yoksa fişi gönderir.
    /// </summary>
    public static async Task<LobjectsYazimSonucu> MuhasebeFisiOlusturAsync(
        this ILobjectsCagirici c, LogoBaglantiAyari ayar, LogoMuhasebeFisi fis,
        CancellationToken ct = default)
    {
        // If the local rules report any error, no remote call is made and the errors are joined
        // into one message, for example "A · B".
        IReadOnlyList<string> hatalar = LogoMuhasebeKurallari.Denetle(fis);
        if (hatalar.Count > 0)
        {
            return new LobjectsYazimSonucu(
                false, null, null, string.Join(" · ", hatalar));
        }

        // ForceCreate is always sent as true, so the upsert creates; the voucher body is built by
        // LobjectsMuhasebeGovde.Fis.
        System.Text.Json.JsonElement govde = await c.CagirAsync(ayar,
            "lobjects.gl_voucher.upsert",
            new { Voucher = LobjectsMuhasebeGovde.Fis(fis), ForceCreate = true },
            ct);
        // A reply whose Success is false becomes a failed result with the reply's error text
        // rather than an exception.
        if (!LobjectsJson.Bool(govde, "Success"))
        {
            return new LobjectsYazimSonucu(false, null, null, LobjectsJson.Hata(govde));
        }

        System.Text.Json.JsonElement fisJs = LobjectsJson.Obj(govde, "Voucher");
        // If the reply has no voucher number, the number from the input voucher is reported
        // instead.
        return new LobjectsYazimSonucu(true, LobjectsJson.LogicalRef(fisJs),
            LobjectsJson.Str(fisJs, "Number") ?? fis.Numara, null);
    }

    /// <summary>Numaradan fişi (LogicalRef, iptal durumu, borç/alacak toplamı) getirir.</summary>
    public static async Task<LogoMuhasebeFisBilgisi> MuhasebeFisiBulAsync(
        this ILobjectsCagirici c, LogoBaglantiAyari ayar, string numara,
        CancellationToken ct = default)
    {
        System.Text.Json.JsonElement govde = await c.CagirAsync(ayar,
            "lobjects.gl_voucher.get", new { Number = numara }, ct);
        // When Found is false, every field of the returned record is empty, false or zero.
        if (!LobjectsJson.Bool(govde, "Found"))
        {
            return new LogoMuhasebeFisBilgisi(false, null, null, false, 0, 0, 0);
        }

        System.Text.Json.JsonElement fis = LobjectsJson.Obj(govde, "Voucher");
        return new LogoMuhasebeFisBilgisi(
            true,
            LobjectsJson.LogicalRef(fis),
            LobjectsJson.Str(fis, "Number"),
            LobjectsJson.Bool(fis, "IsCancelled"),
            Ondalik(fis, "TotalDebit"),
            Ondalik(fis, "TotalCredit"),
            LobjectsJson.Dizi(fis, "Lines").Count());
    }

    /// <summary>
    /// Reads a numeric field as a decimal. A value that is not a JSON number, or does not fit in a
    /// decimal, yields 0.
    /// </summary>
    private static decimal Ondalik(System.Text.Json.JsonElement e, string ad)
    {
        System.Text.Json.JsonElement v = LobjectsJson.Obj(e, ad);
        return v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetDecimal(out decimal d)
            ? d : 0m;
    }

    /// <summary>Fişi siler.</summary>
    public static Task<LobjectsYazimSonucu> MuhasebeFisiSilAsync(
        this ILobjectsCagirici c, LogoBaglantiAyari ayar, string numara,
        CancellationToken ct = default) =>
        BasitAsync(c, ayar, "lobjects.gl_voucher.delete", numara, ct);

    /// <summary>Fişi iptal eder (silmenin karşılığı; fiş kaydı kalır).</summary>
    public static Task<LobjectsYazimSonucu> MuhasebeFisiIptalAsync(
        this ILobjectsCagirici c, LogoBaglantiAyari ayar, string numara,
        CancellationToken ct = default) =>
        BasitAsync(c, ayar, "lobjects.gl_voucher.cancel", numara, ct);

    /// <summary>
    /// Yazımın telafisi: önce sil, olmadıysa iptal et; neyin yapıldığını söyler. Fiş bulunamazsa
    /// ayrı bir sonuç döner.
    /// </summary>
    public static async Task<(LogoGeriAlmaSonucu Sonuc, string? Neden)> MuhasebeFisiGeriAlAsync(
        this ILobjectsCagirici c, LogoBaglantiAyari ayar, string numara,
        CancellationToken ct = default)
    {
        // Looking up first separates "not found" from a delete failure. It also captures the
        // cancelled flag that is checked after a failed delete.
        LogoMuhasebeFisBilgisi bul = await c.MuhasebeFisiBulAsync(ayar, numara, ct);
        if (!bul.Bulundu)
        {
            return (LogoGeriAlmaSonucu.Bulunamadi, null);
        }

        // A delete failure, whether reported in the reply or thrown as LobjectsHatasi with a
        // non-zero Kod, is kept as the reason. An exception with Kod 0 propagates.
        string? neden;
        try
        {
            LobjectsYazimSonucu sil = await c.MuhasebeFisiSilAsync(ayar, numara, ct);
            if (sil.Basarili)
            {
                return (LogoGeriAlmaSonucu.Silindi, null);
            }
            neden = sil.Hata;
        }
        catch (LobjectsHatasi h) when (h.Kod != 0)
        {
            neden = h.Message;
        }

        // This uses the cancelled flag from the lookup made before the delete. An
        // already-cancelled voucher is not cancelled again, and the delete reason follows the
        // fixed text.
        if (bul.Iptal)
        {
            return (LogoGeriAlmaSonucu.IptalEdildi, "Silinemedi; fiş zaten iptal. " + neden);
        }

        // Cancel is only tried after a delete has failed. If it also fails, the reason joins both
        // errors, for example "<delete error> · İptal: <cancel error>".
        try
        {
            LobjectsYazimSonucu iptal = await c.MuhasebeFisiIptalAsync(ayar, numara, ct);
            // A successful cancel still reports IptalEdildi with the delete error, because the
            // voucher record remains.
            return iptal.Basarili ? (LogoGeriAlmaSonucu.IptalEdildi, "Silinemedi: " + neden) : (LogoGeriAlmaSonucu.Basarisiz, neden + " · İptal: " + iptal.Hata);
        }
        catch (LobjectsHatasi h) when (h.Kod != 0)
        {
            return (LogoGeriAlmaSonucu.Basarisiz, neden + " · İptal: " + h.Message);
        }
    }

    /// <summary>
    /// Shared body for delete and cancel. It sends only the number and echoes it back in the
    /// result, with no LogicalRef.
    /// </summary>
    private static async Task<LobjectsYazimSonucu> BasitAsync(ILobjectsCagirici c,
        LogoBaglantiAyari ayar, string metod, string numara, CancellationToken ct)
    {
        System.Text.Json.JsonElement govde = await c.CagirAsync(ayar, metod, new { Number = numara }, ct);
        return LobjectsJson.Bool(govde, "Success")
            ? new LobjectsYazimSonucu(true, null, numara, null)
            : new LobjectsYazimSonucu(false, null, numara, LobjectsJson.Hata(govde));
    }
}

/// <summary>Logo'dan okunan muhasebe fişi özeti.</summary>
public sealed record LogoMuhasebeFisBilgisi(
    bool Bulundu,
    int? LogicalRef,
    string? Numara,
    bool Iptal,
    decimal ToplamBorc,
    decimal ToplamAlacak,
    int SatirSayisi);
