/*
 * Unit tests for the provider's static mapping and rule helpers; no database is involved. Rows are
 * built as column/value pairs by Satir and passed to the mappers together with a shared
 * provenance. Each test checks one rule set with small hand-built inputs: item and voucher
 * mapping, account-card usage flags and tax numbers, order status, dispatch-to-invoice checks,
 * card patch diffs, and invoice-line patch diffs with line matching.
 */
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;
using ERP.Shared.Contracts.Ipc;
using Xunit;

namespace BorcTakip.Tests.ERPProvidersLobjects;

public class LobjectsKuralTestleri
{
    /// <summary>
    /// Each pair is stored through the row indexer exactly as given, so null, DBNull and missing
    /// columns can be told apart by the mappers under test.
    /// </summary>
    private static ErpRow Satir(params (string Kolon, object? Deger)[] kolonlar)
    {
        var row = new ErpRow();
        foreach (var (k, d) in kolonlar) row[k] = d;
        return row;
    }

    /// <summary>
    /// Shared provenance handed to every mapper call; its provider name is the only field set.
    /// </summary>
    private static readonly ErpProvenance Kaynak = new() { ProviderName = "lobjects" };

    [Fact]
    public void Malzeme_satiri_modele_cevrilir()
    {
        // Worked case: CODE "M-1   " is trimmed to "M-1", CARDTYPE 2 becomes Service, ACTIVE 0
        // means Active, VAT 20.0 (a double) becomes 20m, and DBNull AUXIL_CODE becomes null.
        // LOGICALREF 42 is kept as a long extension, while a zero UNITSETREF is not stored at all.
        var item = LobjectsItemMapper.FromRow(Satir(("LOGICALREF", 42), ("CODE", "M-1   "), ("NAME", "Vida"), ("CARDTYPE", 2),
            ("VAT", 20.0), ("ACTIVE", 0), ("UNITSETREF", 0), ("AUXIL_CODE", DBNull.Value)), Kaynak);
        Assert.Equal(("M-1", ErpItemCardType.Service, ErpRecordStatus.Active, 20m), (item.Code, item.CardType, item.Status, item.VatRate));
        Assert.Null(item.AuxilCode);
        Assert.Equal(42L, item.Extensions["LOBJECTS:LOGICALREF"].Value);
        Assert.False(item.Extensions.Contains("LOBJECTS:UNITSETREF"));
        // An unrecognised CARDTYPE such as 9 maps to Unknown instead of throwing.
        Assert.Equal(ErpItemCardType.Unknown, LobjectsItemMapper.FromRow(Satir(("CODE", "X"), ("CARDTYPE", 9)), Kaynak).CardType);

        // A 30-character code is cut to 23 characters before the suffix, giving 25 characters; a
        // short code such as "AB" is kept whole, and the suffix is "-S" for sales and "-A"
        // otherwise.
        Assert.Equal(new string('A', 23) + "-S", LobjectsItemMapper.PriceCode(new string('A', 30), sales: true));
        Assert.Equal("AB-A", LobjectsItemMapper.PriceCode("AB", sales: false));
    }

    [Fact]
    public void Cari_kullanim_bayraklari_yeni_kartta_varsayilan_guncellemede_yalniz_acik_deger()
    {
        var cari = new ErpArp { Code = "C1", Kind = ErpArpKind.Customer, CountryCode = "DE", PurchaseBrowse = true };
        // For a new card all five usage flags are returned; here only IMPBRWS comes back false.
        var yeni = LobjectsArpMapper.ResolveUsage(cari, isNew: true).ToDictionary(u => u.Column, u => u.Explicit);
        Assert.Equal(new Dictionary<string, bool> { ["PURCHBRWS"] = true, ["SALESBRWS"] = true, ["IMPBRWS"] = false, ["EXPBRWS"] = true, ["FINBRWS"] = true }, yeni);
        // On update only the flag the caller set explicitly (PurchaseBrowse) is returned, so other
        // columns are left untouched.
        Assert.Equal("PURCHBRWS", Assert.Single(LobjectsArpMapper.ResolveUsage(cari, isNew: false)).Column);

        // Null counts as valid; surrounding spaces are trimmed before the 11-digit check, while an
        // inner space or a 12th digit fails.
        Assert.True(LobjectsArpMapper.IsValidTrTaxNumber(null));
        Assert.True(LobjectsArpMapper.IsValidTrTaxNumber(" 12345678901 "));
        Assert.False(LobjectsArpMapper.IsValidTrTaxNumber("123 4567890"));
        Assert.False(LobjectsArpMapper.IsValidTrTaxNumber("123456789012"));
    }

    [Fact]
    public void Muhasebe_fisi_satirlari_ve_turleri()
    {
        // Round trip over every voucher type: the type is turned into a TRCODE and then parsed
        // back from a header row, which must yield the same type.
        foreach (var tur in Enum.GetValues<ErpGlVoucherType>())
        {
            var fis = LobjectsGlVoucherMapper.FromHeaderRow(Satir(("FICHENO", "F1"), ("TRCODE", LobjectsGlVoucherMapper.MapTypeToTrcode(tur))), [], Kaynak);
            Assert.Equal(tur, fis.Type);
        }
        // The account code is trimmed, DBNull CREDIT becomes 0, and LINENO_ supplies the line
        // number.
        var satir = LobjectsGlVoucherMapper.FromLineRow(Satir(("ACCOUNTCODE", "120.01 "), ("DEBIT", 150.5m), ("CREDIT", DBNull.Value), ("LINENO_", 3)));
        Assert.Equal(("120.01", 150.5m, 0m, 3), (satir.AccountCode, satir.Debit, satir.Credit, satir.LineNumber));
    }

    [Fact]
    public void Siparis_durumu_STATUS_yoksa_iptal_ve_kapali_bayraklarindan()
    {
        // STATUS 4 maps to Closed and 3 to Unknown. When STATUS is null, CANCELLED takes priority
        // over CLOSED; a row with no columns at all is Open.
        Assert.Equal(ErpSalesOrderStatus.Closed, LobjectsSalesOrderMapper.ParseStatus(Satir(("STATUS", 4))));
        Assert.Equal(ErpSalesOrderStatus.Unknown, LobjectsSalesOrderMapper.ParseStatus(Satir(("STATUS", 3))));
        Assert.Equal(ErpSalesOrderStatus.Cancelled, LobjectsSalesOrderMapper.ParseStatus(Satir(("STATUS", null), ("CANCELLED", 1), ("CLOSED", 1))));
        Assert.Equal(ErpSalesOrderStatus.Open, LobjectsSalesOrderMapper.ParseStatus(Satir()));
        // Shipping 4 of 10 is partial, while shipping all 10 of 10 still reports the line as Open.
        Assert.Equal(ErpSalesOrderLineStatus.PartiallyDelivered, LobjectsSalesOrderMapper.ParseLineStatus(Satir(("AMOUNT", 10m), ("SHIPPEDAMOUNT", 4m))));
        Assert.Equal(ErpSalesOrderLineStatus.Open, LobjectsSalesOrderMapper.ParseLineStatus(Satir(("AMOUNT", 10m), ("SHIPPEDAMOUNT", 10m))));
    }

    /// <summary>
    /// Builds a dispatch with trcode 8, one line, not billed and no project unless overridden; the
    /// number is "I" followed by the ref.
    /// </summary>
    private static DispatchInfo Irs(long r, long cari, int tr = 8, bool faturali = false, string? proje = null, int satir = 1) =>
        new() { LogicalRef = r, Number = "I" + r, TrCode = tr, ClientRef = cari, Billed = faturali, LineCount = satir, Project = proje! };

    [Fact]
    public void Irsaliyeden_fatura_kurallari()
    {
        // A plain sales dispatch has no problem, even with the Turkish kind text "satış".
        Assert.Null(LobjectsDispatchInvoice.Problem(Irs(1, 5), "satış"));
        Assert.Equal("Zaten faturalanmis.", LobjectsDispatchInvoice.Problem(Irs(1, 5, faturali: true), "sales"));
        Assert.StartsWith("Irsaliye turu kapsam disi", LobjectsDispatchInvoice.Problem(Irs(1, 5, tr: 1), "sales"));
        // With zero lines the purchase check reports the empty-lines message for trcode 1.
        Assert.Equal("Irsaliyede satir yok.", LobjectsDispatchInvoice.Problem(Irs(1, 5, tr: 1, satir: 0), "purchase"));
        // Kind throws ArgumentException for a kind it does not know.
        Assert.Throws<ArgumentException>(() => LobjectsDispatchInvoice.Kind("iade"));

        // Duplicate ref 1 together with two different accounts (5 and 6) and allowMulti false
        // gives three problems; with allowMulti and a single account there are none.
        var sorunlar = LobjectsDispatchInvoice.RequestProblems([1, 1, 2], [Irs(1, 5), Irs(2, 6)], allowMulti: false);
        Assert.Equal(3, sorunlar.Count);
        Assert.Empty(LobjectsDispatchInvoice.RequestProblems([1, 2], [Irs(1, 5), Irs(2, 5)], allowMulti: true));

        // A whitespace-only project is skipped and the first real one, "P2", wins over the
        // default.
        Assert.Equal("P2", LobjectsDispatchInvoice.HeaderProject([Irs(1, 5, proje: " "), Irs(2, 5, proje: "P2")], "VARSAYILAN").code);
        // The dispatch points at invoice 8 while the created invoice is 9, and verification
        // reports two problems.
        Assert.Equal(2, LobjectsDispatchInvoice.VerifyAfterCreate(9, [Irs(1, 5, faturali: true) with { InvoiceRef = 8 }], 3, 4).Count);
        Assert.True(LobjectsDispatchInvoice.IsProjectRequired("Proje kodu zorunlu alandır"));
        Assert.False(LobjectsDispatchInvoice.IsProjectRequired("Cari bulunamadi"));
    }

    [Fact]
    public void Kart_yamasi_farki()
    {
        // Kind trims and lower-cases the input, and rejects kinds it does not know, such as
        // "bank".
        Assert.Equal("customer", LobjectsCardPatch.Kind(" Customer "));
        Assert.Throws<ArgumentException>(() => LobjectsCardPatch.Kind("bank"));
        var once = new Dictionary<string, string?> { ["TAXNR"] = "111  ", ["CITY"] = "Izmir", ["ISPERSCOMP"] = "0" };
        var istek = new Dictionary<string, string?> { [" taxnr"] = "111", ["CITY"] = "Ankara", ["ISPERSCOMP"] = "1", ["TELNRS1"] = "", ["YOK"] = "x" };
        // Worked diff: " taxnr" is normalised to TAXNR, and "111" versus "111  " is unchanged.
        // CITY, which the last dictionary expects to be a value other than the stored one, is
        // rejected. ISPERSCOMP going from 0 to 1 is changed, an empty TELNRS1 with no prior value
        // is unchanged, and the unknown field YOK is left out.
        var fark = LobjectsCardPatch.Diff("customer", once, istek, new Dictionary<string, string?> { ["city"] = "Bursa" })
            .ToDictionary(c => c.Field, c => c.Status);
        Assert.Equal(new Dictionary<string, string> { ["TAXNR"] = "unchanged", ["CITY"] = "rejected", ["ISPERSCOMP"] = "changed", ["TELNRS1"] = "unchanged" }, fark);

        // ISPERSCOMP is looked up as a numeric field, so "1.0" and "1" compare equal, the COM
        // value is the double 1, and SQL text uses a dot decimal separator.
        var sayi = LobjectsCardPatch.Fields("customer")["ISPERSCOMP"];
        Assert.True(LobjectsCardPatch.Same(sayi, "1.0", "1"));
        Assert.Equal(1d, LobjectsCardPatch.ComValue(sayi, "1"));
        Assert.Equal("12.5", LobjectsCardPatch.SqlText(12.5m));
    }

    [Fact]
    public void Fatura_satiri_yamasi_farki_ve_satir_eslesmesi()
    {
        var satirlar = new[]
        {
            new LobjectsInvoiceLinePatch.LineState(10, 1, 0, "600.01", null, "P1", 100, 20, 120),
            new LobjectsInvoiceLinePatch.LineState(11, 2, 0, "600.02", "M1", null, 50, 10, 60),
        };
        var istek = new[]
        {
            new InvoiceLinePatch { LineRef = 10, Fields = new Dictionary<string, string> { ["acc"] = "600.09", ["PROJECT"] = "p1", ["RENK"] = "x" } },
            new InvoiceLinePatch { LineRef = 11, Fields = new Dictionary<string, string> { ["CENTER"] = "M9" }, Expected = new Dictionary<string, string> { ["CENTER"] = "M2" } },
            new InvoiceLinePatch { LineRef = 99, Fields = new Dictionary<string, string> { ["PROJECT"] = "P3" } },
        };
        var fark = LobjectsInvoiceLinePatch.Diff(istek, satirlar.ToDictionary(s => s.Ref), (k, c) => c == "600.09" ? null : "yok");
        Assert.Equal(["changed", "unchanged", "rejected", "rejected", "rejected"], fark.Select(c => c.Status));
        Assert.Equal(("ACCOUNT", "600.01", "600.09"), (fark[0].Field, fark[0].Old, fark[0].New));

        // When refs are supplied, lines match by INTERNAL_REFERENCE: ref 10 goes to index 1 and
        // ref 11 to index 0, following the request order.
        var (bulunan, nasil, _) = LobjectsInvoiceLinePatch.MatchLines([(11, 0), (10, 0)], satirlar);
        Assert.Equal(("INTERNAL_REFERENCE", 1, 0), (nasil, bulunan![10], bulunan[11]));
        // Without refs, lines fall back to matching by position plus TYPE; both lines have type 0,
        // so the match succeeds, while a type 2 in the first position makes Found null.
        Assert.Equal("sira+TYPE", LobjectsInvoiceLinePatch.MatchLines([(null, 0), (null, 0)], satirlar).How);
        Assert.Null(LobjectsInvoiceLinePatch.MatchLines([(null, 2), (null, 0)], satirlar).Found);
    }
}
