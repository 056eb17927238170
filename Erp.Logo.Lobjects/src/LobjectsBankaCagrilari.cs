/*
 * Extension methods over ILobjectsCagirici that handle bank vouchers through one remote call per
 * operation: preview, create, look up, delete and cancel, plus an undo that chains the lookup,
 * delete and cancel calls. Preview and create first run LogoBankaKurallari.Denetle on the voucher
 * and return a failed result without any remote call when it reports problems. Each remote reply
 * is a JsonElement read field by field through LobjectsJson and the private helpers. Missing
 * values fall back to defaults such as 0 or the caller's own values.
 */
using System.Globalization;
using System.Text.Json;

namespace Erp.Logo.Lobjects;

public static class LobjectsBankaCagrilari
{
    public static async Task<LogoBankaOnizleme> BankaFisiOnizleAsync(this ILobjectsCagirici c, LogoBaglantiAyari a,
        LogoBankaFisi f, CancellationToken ct = default)
    {
        // Any rule message blocks the remote call, and the failed preview echoes the voucher's own
        // total and line count in place of server values.
        var denetim = LogoBankaKurallari.Denetle(f);
        if (denetim.Count > 0)
        {
            return new LogoBankaOnizleme(false, denetim, null, f.Toplam, f.Satirlar.Count, null);
        }

        // Preview and create both send the body that LobjectsBankaGovde.Fis builds from the same
        // voucher.
        var r = await c.CagirAsync(a, "lobjects.bank_voucher.preview", LobjectsBankaGovde.Fis(f), ct);
        // A missing LineCount becomes 0, and a Total that is absent or not a number becomes 0m.
        // ExistingRef stays null when the reply omits it.
        return new LogoBankaOnizleme(
            LobjectsJson.Bool(r, "Success"),
            Metinler(r, "Problems"),
            LobjectsJson.Str(r, "BankAccountTitle"),
            Ondalik(r, "Total"),
            LobjectsJson.Int(r, "LineCount") ?? 0,
            LobjectsJson.Int(r, "ExistingRef"));
    }

    public static async Task<LogoBankaFisSonucu> BankaFisiOlusturAsync(this ILobjectsCagirici c,
        LogoBaglantiAyari a, LogoBankaFisi f, CancellationToken ct = default)
    {
        var denetim = LogoBankaKurallari.Denetle(f);
        if (denetim.Count > 0)
        {
            // Rule messages are joined with " · " into one reason, and the requested number is
            // reported because nothing was sent.
            return new LogoBankaFisSonucu(false, null, f.Numara, string.Join(" · ", denetim));
        }

        var r = await c.CagirAsync(a, "lobjects.bank_voucher.create", LobjectsBankaGovde.Fis(f), ct);
        var basarili = LobjectsJson.Bool(r, "Success");
        // Number falls back to f.Numara. Error text is read only on failure, so a successful
        // result carries a null reason.
        return new LogoBankaFisSonucu(
            basarili,
            LobjectsJson.Int(r, "LogicalRef"),
            LobjectsJson.Str(r, "Number") ?? f.Numara,
            basarili ? null : LobjectsJson.Hata(r))
        {
            Yazilan = Metinler(r, "Written"),
            Atlanan = Metinler(r, "Skipped"),
            Denetimler = Metinler(r, "Checks"),
            Uyarilar = Metinler(r, "Warnings"),
            OtomatikSilindi = LobjectsJson.Bool(r, "AutoDeleted"),
        };
    }

    public static async Task<LogoBankaFisBilgisi> BankaFisiBulAsync(this ILobjectsCagirici c, LogoBaglantiAyari a,
        string numara, CancellationToken ct = default)
    {
        // Bilgi parses the reply, and any reply without Found=true becomes
        // LogoBankaFisBilgisi.Yok.
        var r = await c.CagirAsync(a, "lobjects.bank_voucher.get", LobjectsBankaGovde.Anahtar(numara), ct);
        return Bilgi(r);
    }

    public static async Task<(bool Basarili, string? Neden, IReadOnlyList<string> Denetimler)> BankaFisiSilAsync(
        this ILobjectsCagirici c, LogoBaglantiAyari a, string numara, CancellationToken ct = default)
    {
        // Delete and cancel send the same key body and return the same tuple shape. Checks are
        // returned whether or not the call succeeded.
        var r = await c.CagirAsync(a, "lobjects.bank_voucher.delete", LobjectsBankaGovde.Anahtar(numara), ct);
        var basarili = LobjectsJson.Bool(r, "Success");
        return (basarili, basarili ? null : LobjectsJson.Hata(r), Metinler(r, "Checks"));
    }

    public static async Task<(bool Basarili, string? Neden, IReadOnlyList<string> Denetimler)> BankaFisiIptalAsync(
        this ILobjectsCagirici c, LogoBaglantiAyari a, string numara, CancellationToken ct = default)
    {
        var r = await c.CagirAsync(a, "lobjects.bank_voucher.cancel", LobjectsBankaGovde.Anahtar(numara), ct);
        var basarili = LobjectsJson.Bool(r, "Success");
        return (basarili, basarili ? null : LobjectsJson.Hata(r), Metinler(r, "Checks"));
    }

    /// <summary>
    /// Undoes a voucher: finds it, tries to delete it, and cancels it only when deletion fails. A
    /// voucher that does not exist yields Bulunamadi with no remote delete or cancel call.
    /// </summary>
    public static async Task<LogoBankaGeriAlma> BankaFisiGeriAlAsync(this ILobjectsCagirici c, LogoBaglantiAyari a,
        string numara, CancellationToken ct = default)
    {
        var bul = await c.BankaFisiBulAsync(a, numara, ct);
        if (!bul.Bulundu)
        {
            return new LogoBankaGeriAlma(LogoGeriAlmaSonucu.Bulunamadi, null, Array.Empty<string>());
        }

        // Starts empty so that a delete which throws still leaves a valid list for the later
        // results.
        var denetimler = (IReadOnlyList<string>)Array.Empty<string>();
        string? neden;
        try
        {
            var sil = await c.BankaFisiSilAsync(a, numara, ct);
            if (sil.Basarili)
            {
                return new LogoBankaGeriAlma(LogoGeriAlmaSonucu.Silindi, null, sil.Denetimler);
            }

            neden = sil.Neden;
            denetimler = sil.Denetimler;
        }
        catch (LobjectsHatasi h) when (h.Kod != 0)
        {
            // Only LobjectsHatasi with a nonzero Kod is absorbed, and its message becomes the
            // delete reason. Any other exception propagates out of the undo.
            neden = h.Message;
        }

        // A voucher already cancelled is not cancelled again. The result is still IptalEdildi, with the
        // delete reason attached.
        if (bul.Iptal)
        {
            return new LogoBankaGeriAlma(LogoGeriAlmaSonucu.IptalEdildi, "Silinemedi; fiş zaten iptal. " + neden,
                denetimler);
        }

        try
        {
            var idi = await c.BankaFisiIptalAsync(a, numara, ct);
            // Both outcomes merge the delete and cancel Checks. For example, delete reason "X"
            // with a failed cancel whose Neden is null gives the reason "X · İptal: ".
            return idi.Basarili
                ? new LogoBankaGeriAlma(LogoGeriAlmaSonucu.IptalEdildi, "Silinemedi: " + neden,
                    denetimler.Concat(idi.Denetimler).ToArray())
                : new LogoBankaGeriAlma(LogoGeriAlmaSonucu.Basarisiz, neden + " · İptal: " + (idi.Neden ?? ""),
                    denetimler.Concat(idi.Denetimler).ToArray());
        }
        catch (LobjectsHatasi h) when (h.Kod != 0)
        {
            // Only the delete Checks are kept, because the thrown cancel returned none.
            return new LogoBankaGeriAlma(LogoGeriAlmaSonucu.Basarisiz, neden + " · İptal: " + h.Message, denetimler);
        }
    }

    internal static LogoBankaFisBilgisi Bilgi(JsonElement r)
    {
        if (!LobjectsJson.Bool(r, "Found"))
        {
            return LogoBankaFisBilgisi.Yok;
        }

        // Each line's missing integers default to 0, except ArpSign, which defaults to -1.
        var satirlar = LobjectsJson.Dizi(r, "Lines").Select(l => new LogoBankaFisSatirBilgisi(
            LobjectsJson.Int(l, "LogicalRef") ?? 0,
            LobjectsJson.Str(l, "ArpCode"),
            Ondalik(l, "Amount"),
            LobjectsJson.Int(l, "TransType") ?? 0,
            LobjectsJson.Int(l, "TrCode") ?? 0,
            LobjectsJson.Int(l, "Sign") ?? 0,
            LobjectsJson.Str(l, "Iban"),
            Tarih(l, "DueDate"),
            LobjectsJson.Str(l, "Description"),
            LobjectsJson.Str(l, "DocumentNumber"),
            LobjectsJson.Int(l, "ArpTrCode") ?? 0,
            LobjectsJson.Int(l, "ArpSign") ?? -1)).ToList();
        // LineCount falls back to the number of parsed lines when the reply omits it.
        return new LogoBankaFisBilgisi(
            true,
            LobjectsJson.Int(r, "LogicalRef"),
            LobjectsJson.Str(r, "Number"),
            Tarih(r, "Date"),
            LobjectsJson.Int(r, "TrCode") ?? 0,
            LobjectsJson.Bool(r, "Cancelled"),
            Ondalik(r, "CreditTotal"),
            LobjectsJson.Int(r, "LineCount") ?? satirlar.Count,
            LobjectsJson.Int(r, "ArpLineCount") ?? 0,
            LobjectsJson.Str(r, "BankAccountCode"),
            satirlar);
    }

    /// <summary>
    /// Non-string array items are dropped, so the list can be shorter than the JSON array.
    /// </summary>
    private static List<string> Metinler(JsonElement r, string ad) =>
        LobjectsJson.Dizi(r, ad).Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList();

    private static decimal Ondalik(JsonElement e, string ad)
    {
        // Only a JSON number that fits in a decimal is read. Strings, nulls and numbers that
        // cannot be represented all yield 0m.
        return LobjectsJson.Obj(e, ad) is { ValueKind: JsonValueKind.Number } s && s.TryGetDecimal(out var d)
            ? d
            : 0m;
    }

    private static DateOnly? Tarih(JsonElement e, string ad)
    {
        // Parsing uses the invariant culture, so the machine's current culture does not change the
        // result. An absent or unparsable value gives null.
        return LobjectsJson.Str(e, ad) is { } s &&
               DateOnly.TryParse(s, CultureInfo.InvariantCulture, out var d)
            ? d
            : null;
    }
}
