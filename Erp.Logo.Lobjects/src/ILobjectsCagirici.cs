/*
 * Declares the single low-level Logo Object Server call, which takes connection settings, a method
 * name and an optional parameter object and returns the reply as a JsonElement. The static classes
 * hold the method-name strings that callers pass as that name. The ledgering decorator in this
 * document wraps the same call and decides from the name whether a request is a write it must
 * record.
 */
using System.Text.Json;

namespace Erp.Logo.Lobjects;

/// <summary>
/// Logo Object Server'a düşük seviyeli çağrı; dönüş JSON olarak verilir.
/// </summary>
public interface ILobjectsCagirici
{
    /// <summary>
    /// Implementations stack. Service registration puts a channel-aware caller over the bridge
    /// caller and, when a write ledger is added, the ledgering decorator over that. prm may be
    /// null.
    /// </summary>
    Task<JsonElement> CagirAsync(LogoBaglantiAyari a, string metod, object? prm, CancellationToken ct = default);
}

/// <summary>
/// Banka fişi metot adları.
/// </summary>
public static class LobjectsBankaMetotlari
{
    public const string Onizle = "lobjects.bank_voucher.preview";
    public const string Olustur = "lobjects.bank_voucher.create";
    public const string Getir = "lobjects.bank_voucher.get";
    public const string Sil = "lobjects.bank_voucher.delete";
    public const string Iptal = "lobjects.bank_voucher.cancel";
}

/// <summary>
/// Aktarımlardan çağrılan Lobjects metot adları.
/// </summary>
public static class LobjectsMetotlari
{
    public const string Ping = "worker.ping";
    public const string FirmaListesi = "lobjects.list_firms";
    public const string CariYaz = "lobjects.arp.upsert";
    public const string CariGetir = "lobjects.arp.get";
    public const string CariSorgu = "lobjects.arp.query";
    public const string CariSil = "lobjects.arp.delete";
    public const string MuhasebeYaz = "lobjects.gl_account.upsert";
    public const string MuhasebeGetir = "lobjects.gl_account.get";
    public const string MuhasebeSorgu = "lobjects.gl_account.query";
    public const string CariFisOlustur = "lobjects.arap_voucher.create";
    public const string VeriGetir = "lobjects.data.get";
    public const string Incele = "lobjects.diag.inspect";
    public const string StokYaz = "lobjects.item.upsert";
    public const string StokGetir = "lobjects.item.get";
    public const string StokSil = "lobjects.item.delete";
    public const string KartFark = "lobjects.card.diff";
    public const string KartGuncelle = "lobjects.card.update";
    public const string FaturaOnizle = "lobjects.dispatch_invoice.preview";
    public const string FaturaOlustur = "lobjects.dispatch_invoice.create";
    public const string FaturaGeriAl = "lobjects.dispatch_invoice.undo";
    public const string IrsaliyeOlustur = "lobjects.dispatch.create";
    public const string IrsaliyeSil = "lobjects.dispatch.delete";
    public const string BorcKapatFifo = "lobjects.debt.close_fifo";
    public const string BorcKapamaGeriAl = "lobjects.debt.rollback";
}

/// <summary>
/// These are the voucher-level general-ledger names, kept apart from the account-level gl_account
/// names in LobjectsMetotlari.
/// </summary>
public static class LobjectsMuhasebeMetotlari
{
    public const string Yaz = "lobjects.gl_voucher.upsert";
    public const string Getir = "lobjects.gl_voucher.get";
    public const string Sil = "lobjects.gl_voucher.delete";
    public const string Iptal = "lobjects.gl_voucher.cancel";
}
