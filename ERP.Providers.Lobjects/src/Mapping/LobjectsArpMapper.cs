using System.Globalization;
using ERP.Core.Contracts;
using ERP.Core.Models;
using ERP.Core.Models.Entities;

namespace ERP.Providers.Lobjects.Mapping;

/// <summary>
/// Logo LG_{firm}_CLCARD cari satirini kanonik <see cref="ErpArp"/> modeline cevirir.<br/>
/// SqlSelectColumns/SqlFromClause sorgu ifadelerini, FromRow okunan satiri, BuildProvenance ise
/// kaynak etiketini uretir. <see cref="ApplyToLogo"/> kanonik modeli Logo objesine geri yazar;
/// <see cref="ResolveUsage"/> kullanim (browse) bayraklarinin hangi degerle yazilacagini belirler.
/// </summary>
internal static class LobjectsArpMapper
{
    public static string SqlSelectColumns(string? identityColumn = null)
    {                                                                                                       // Kimlik kolonu CLCARD'da
        // Only the two known column names are ever concatenated into the SQL text. Any other
        // non-empty value throws rather than reaching the query, and null or empty selects a typed
        // NULL instead.
        var identityExpr = identityColumn switch                                                             // surume gore NATIDENTNO veya TCKNO;
        {                                                                                                    // ikisi de yoksa SQL NULL.
            "" or null => "CAST(NULL AS VARCHAR(30))",                                                      // Tip tutarliligi icin NULL VARCHAR olarak verilir.
            "NATIDENTNO" or "TCKNO" => "ARP." + identityColumn,
            _ => throw new ArgumentOutOfRangeException(nameof(identityColumn), identityColumn,
                "Beklenmeyen kimlik kolonu; yalniz 'NATIDENTNO', 'TCKNO' veya null kabul edilir."),
        };
        // The aliases here must match the keys FromRow reads. For example, DEFINITION_ is read
        // back as TITLE, and the identity column is always read back as NATIDENTNO whichever
        // source column it came from.
        return
            "ARP.LOGICALREF AS LOGICALREF, " +
            "ARP.CODE AS CODE, ARP.DEFINITION_ AS TITLE, " +
            "ARP.NAME AS NAME, ARP.SURNAME AS SURNAME, ARP.CARDTYPE AS CARDTYPE, " +
            "ARP.TAXNR AS TAXNR, ARP.TAXOFFICE AS TAXOFFICE, " +
            identityExpr + " AS NATIDENTNO, " +
            "ARP.COUNTRY AS COUNTRY, ARP.ACTIVE AS ACTIVE";
    }

    /// <summary>
    /// The ARP alias is the table prefix that SqlSelectColumns uses, so both must be used together.
    /// </summary>
    public static string SqlFromClause(int firmNumber) =>
        "FROM " + LobjectsTableNames.ClCards(firmNumber) + " ARP";

    public static ErpArp FromRow(ErpRow row, ErpProvenance provenance)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(provenance);

        // Code and Title are never null on the model. A missing, DBNull or empty value becomes an
        // empty string, while the other text fields stay null.
        var code = AsString(row, "CODE") ?? string.Empty;
        var title = AsString(row, "TITLE") ?? string.Empty;

        var arp = new ErpArp
        {
            Code = code,
            Title = title,
            Name = AsString(row, "NAME"),
            Surname = AsString(row, "SURNAME"),
            Kind = ParseKind(row),
            TaxNumber = AsString(row, "TAXNR"),
            TaxOffice = AsString(row, "TAXOFFICE"),
            IdentityNo = AsString(row, "NATIDENTNO"),
            CountryCode = AsString(row, "COUNTRY"),
            Status = ParseStatus(row),
            Provenance = provenance,
        };

        // LOGICALREF Logo'nun ic id'si; kanonik alan degil, uzanti olarak tasinir.
        var logicalRef = AsLong(row, "LOGICALREF");
        // The extension is added only when LOGICALREF is present and parses as an integer. A
        // missing or unparsable value leaves Extensions untouched.
        if (logicalRef is not null)
        {
            arp.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
            {
                Name = "LOGICALREF",
                Kind = ErpFieldKind.Number,
                Origin = ErpFieldOrigin.Legacy,
                Value = logicalRef,
            };
        }

        return arp;
    }

    /// <summary>Kaynak etiketini saglayici yeteneklerinden olusturur.</summary>
    public static ErpProvenance BuildProvenance(IErpCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        return new ErpProvenance
        {
            ProviderName = capabilities.ProviderName,
            ProviderVersion = capabilities.ProviderVersion,
            BackendVersion = capabilities.BackendVersion,
            SchemaFingerprint = capabilities.SchemaFingerprint,
            CapturedAt = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>
    /// Kanonik <paramref name="arp"/> alanlarini Logo veri nesnesine yazar. Zorunlu alanlar
    /// hata firlatarak, istege bagli alanlar ise aday adlarla denenerek yazilir; hicbir adayla
    /// yazilamayan alanlar <paramref name="skipped"/> listesine eklenir.
    /// </summary>
    public static void ApplyToLogo(dynamic dataObj, ErpArp arp, ICollection<string>? skipped = null, long? paymentRef = null, bool isNew = false)
    {
        // The cast to object makes this call bind statically instead of going through the dynamic
        // binder.
        ArgumentNullException.ThrowIfNull((object?)dataObj);
        ArgumentNullException.ThrowIfNull(arp);

        // Zorunlu alanlar: yazilamazsa hata firlatilir.
        LobjectsDataAccess.SetShorthand(dataObj, "Code", arp.Code);                 // CODE
        // TITLE is tried first and DEFINITION_ second. If neither can be set, the call is expected
        // to fail, because this is a required field.
        LobjectsDataAccess.SetFirst(dataObj, arp.Title, "TITLE", "DEFINITION_"); // TITLE/DEFINITION_
        if (arp.Name is not null) LobjectsDataAccess.SetShorthand(dataObj, "Name", arp.Name);
        if (arp.Surname is not null) LobjectsDataAccess.SetShorthand(dataObj, "Surname", arp.Surname);
        // CARDTYPE: ErpArpKind tam sayi degeri 1..4 olarak yazilir.
        LobjectsDataAccess.SetFirst(dataObj, (int)arp.Kind, "CardType", "ACCOUNT_TYPE");
        if (arp.TaxNumber is not null) LobjectsDataAccess.SetFirst(dataObj, arp.TaxNumber, "TaxNr", "TAX_ID");
        if (arp.TaxOffice is not null) LobjectsDataAccess.SetFirst(dataObj, arp.TaxOffice, "TaxOffice", "TAX_OFFICE"); // metin (kod degil)
        if (arp.IdentityNo is not null)
        {
            // SetRequired: hicbir adayla yazilamazsa son hata firlatilir.
            SetRequired(dataObj, arp.IdentityNo,
                "NatIdentNo", "TCKNO");
        }
        if (arp.CountryCode is not null) LobjectsDataAccess.SetShorthand(dataObj, "Country", arp.CountryCode);
        // Only Active writes 0. Every other status writes 1.
        LobjectsDataAccess.SetFirst(dataObj, arp.Status == ErpRecordStatus.Active ? 0 : 1, "Active", "RECORD_STATUS"); // Kanonik Active <-> 0

        // Istege bagli alanlar: aday adlardan ilk yazilabilene yazilir, olmazsa skipped'e eklenir.
        TrySet(dataObj, skipped, nameof(arp.Address1), arp.Address1,    // basit metin alanlari
            "Address1", "ADDR1", "ADDRESS1");
        TrySet(dataObj, skipped, nameof(arp.Address2), arp.Address2,
            "Address2", "ADDR2", "ADDRESS2");
        TrySet(dataObj, skipped, nameof(arp.PostalCode), arp.PostalCode,
            "PostCode", "POSTCODE", "POSTAL_CODE");
        TrySet(dataObj, skipped, nameof(arp.City), arp.City, "City", "CITY");
        TrySet(dataObj, skipped, nameof(arp.Town), arp.Town, "Town", "TOWN");
        // CountryName targets the same Country field as CountryCode. So it is written only when no
        // code was written above, and a code always wins.
        if (arp.CountryCode is null)
            TrySet(dataObj, skipped, nameof(arp.CountryName), arp.CountryName, "Country", "COUNTRY");
        TrySet(dataObj, skipped, nameof(arp.Phone1), arp.Phone1,
            "TelNrs1", "TELNRS1", "TELEPHONE1");
        TrySet(dataObj, skipped, nameof(arp.Phone2), arp.Phone2,
            "TelNrs2", "TELNRS2", "TELEPHONE2");
        TrySet(dataObj, skipped, nameof(arp.Email), arp.Email,
            "EMailAddr", "EMAILADDR", "E_MAIL");
        TrySet(dataObj, skipped, nameof(arp.SpecialCode1), arp.SpecialCode1,
            "SpeCode", "SPECODE", "AUXIL_CODE");
        TrySet(dataObj, skipped, nameof(arp.SpecialCode2), arp.SpecialCode2, "SpeCode2", "SPECODE2");
        TrySet(dataObj, skipped, nameof(arp.SpecialCode3), arp.SpecialCode3, "SpeCode3", "SPECODE3");
        TrySet(dataObj, skipped, nameof(arp.SpecialCode4), arp.SpecialCode4, "SpeCode4", "SPECODE4");
        TrySet(dataObj, skipped, nameof(arp.SpecialCode5), arp.SpecialCode5, "SpeCode5", "SPECODE5");
        TrySet(dataObj, skipped, nameof(arp.AccountingCode), arp.AccountingCode, "AccountingCode");
        // Boolean/nullable alanlar yalniz deger varsa yazilir:
        if (arp.IsPersonCompany is { } ipc) TrySet(dataObj, skipped, nameof(arp.IsPersonCompany), ipc ? 1 : 0, "PersComp", "ISPERSCOMP", "PERSCOMPANY");
        TrySet(dataObj, skipped, nameof(arp.TaxOfficeCode), arp.TaxOfficeCode, "TAXOFFCODE");
        if (arp.EInvoiceUser is { } eiu) TrySet(dataObj, skipped, nameof(arp.EInvoiceUser), eiu ? 1 : 0, "ACCEPTEINV", "ACCEPT_EINV");
        if (arp.EInvoiceProfile is { } eip) TrySet(dataObj, skipped, nameof(arp.EInvoiceProfile), eip, "PROFILEID", "PROFILE_ID");
        TrySet(dataObj, skipped, nameof(arp.EInvoicePostLabel), arp.EInvoicePostLabel, "POSTLABELCODE", "POST_LABEL");
        TrySet(dataObj, skipped, nameof(arp.EArchiveEmail), arp.EArchiveEmail, "EARCEMAILADDR1");
        TrySet(dataObj, skipped, nameof(arp.AuthCode), arp.AuthCode, "CYPHCODE", "AUTH_CODE");
        TrySet(dataObj, skipped, nameof(arp.Contact), arp.Contact, "INCHARGE", "CONTACT");
        TrySet(dataObj, skipped, nameof(arp.CellPhone), arp.CellPhone, "CELLPHONE");
        TrySet(dataObj, skipped, nameof(arp.Fax), arp.Fax, "FAXNR", "FAX");
        TrySet(dataObj, skipped, nameof(arp.WebAddress), arp.WebAddress, "WEBADDR", "WEB_URL");
        TrySet(dataObj, skipped, nameof(arp.District), arp.District, "DISTRICT");
        // PaymentRef: odeme plani LOGICALREF'i; cagiran taraf dogrudan verir.
        if (paymentRef is { } payRef) TrySet(dataObj, skipped, "PaymentPlanCode", (int)payRef, "PAYMENTREF");
        if (arp.RiskLimit is { } rl) TrySet(dataObj, skipped, nameof(arp.RiskLimit), (double)rl, "ACC_RISK_LIMIT", "ACCRISKLIMIT");
        // Kullanim (browse) bayraklari: acik deger her zaman, varsayilan yalniz yeni kartta yazilir.
        foreach (var (field, value, column) in ResolveUsage(arp, isNew))
            TrySet(dataObj, skipped, field, value ? 1 : 0, column);
    }

    /// <summary>
    /// Alis/satis/ithalat/ihracat/finans kullanim bayraklarinin hangi Logo kolonlarina hangi
    /// degerle yazilacagini hesaplar. Acikca verilen deger her zaman yazilir; verilmeyenler
    /// yalniz yeni kartta <see cref="ErpArpUsage.Default"/> varsayilaniyla doldurulur.
    /// </summary>
    public static IReadOnlyList<(string Field, bool Explicit, string Column)> ResolveUsage(ErpArp arp, bool isNew)
    {
        ArgumentNullException.ThrowIfNull(arp);
        // The defaults depend on the card kind and on whether the country counts as foreign. They
        // are computed every time but used only for unset flags on new cards.
        var usage = ErpArpUsage.Default(arp.Kind, ErpArpUsage.IsForeign(arp.CountryCode, arp.CountryName));
        var list = new List<(string, bool, string)>(5);
        Add(nameof(arp.PurchaseBrowse), arp.PurchaseBrowse, usage.Purchase, "PURCHBRWS");
        Add(nameof(arp.SalesBrowse), arp.SalesBrowse, usage.Sales, "SALESBRWS");
        Add(nameof(arp.ImportBrowse), arp.ImportBrowse, usage.Import, "IMPBRWS");
        Add(nameof(arp.ExportBrowse), arp.ExportBrowse, usage.Export, "EXPBRWS");
        Add(nameof(arp.FinanceBrowse), arp.FinanceBrowse, usage.Finance, "FINBRWS");
        return list;
        void Add(string field, bool? explicitValue, bool fallback, string column)
        {
            // An explicit value is written on both new and existing cards. For example,
            // PurchaseBrowse = false on an update still writes 0.
            if (explicitValue is { } e) list.Add((field, e, column));
            else if (isNew) list.Add((field, fallback, column));   // guncellemede mevcut deger korunur
        }
    }

    /// <summary>
    /// Degeri aday adlardan ilk yazilabilene yazar; hicbiri yazilamazsa son hatayi firlatir.
    /// </summary>
    private static void SetRequired(dynamic dataObj, object value, params string[] candidates)
    {
        // Candidates are tried in order and the first successful write stops the loop. Only the
        // last failure is rethrown, so errors from earlier candidates are lost.
        Exception? last = null;
        foreach (var c in candidates)
        {
            try { LobjectsDataAccess.SetShorthand(dataObj, c, value); return; }
            catch (Exception ex) { last = ex; }
        }
        throw last!;
    }

    /// <summary>
    /// Bos deger gecerlidir; aksi halde bosluklar kirpildiktan sonra yalniz rakamlardan olusan
    /// 10 veya 11 haneli degerler kabul edilir.
    /// </summary>
    public static bool IsValidTrTaxNumber(string? taxNumber)
    {
        if (string.IsNullOrWhiteSpace(taxNumber)) return true;                        // bos kabul edilir
        // Only surrounding whitespace is trimmed. Inner spaces fail the digit check, so "123
        // 4567890" is rejected.
        var v = taxNumber.AsSpan().Trim();
        // Ten digits are accepted, and so are eleven. For example, " 1234567890 " passes, but
        // "123456789012" (12 digits) and "12345" fail.
        if (v.Length is < 10 or > 11) return false;
        foreach (var ch in v) { if (!char.IsDigit(ch)) return false; }
        return true;
    }

    /// <summary>Degeri aday adlardan ilk yazilabilene yazar; hicbiri olmazsa alani <paramref name="skipped"/>'e ekler.</summary>
    private static void TrySet(dynamic dataObj, ICollection<string>? skipped, string field, object? value, params string[] candidates)
    {
        // Null and "" are skipped without being added to skipped. A whitespace-only string is
        // still written. Booleans arrive here already converted, so false is written as 0, not
        // skipped.
        if (value is null || value is string s && string.IsNullOrEmpty(s)) return;     // null/bos: atlanir
        foreach (var c in candidates)
        {
            try { LobjectsDataAccess.SetShorthand(dataObj, c, value); return; }
            catch { continue; }
        }
        // With a null skipped collection, fields that could not be written are dropped silently.
        skipped?.Add(field);
    }

    // ------------------------------------------------------------------ rows

    private static string? AsString(ErpRow row, string col)
    {
        if (!row.TryGetValue(col, out var v) || v is null or System.DBNull) return null;
        // Non-string values are formatted with the invariant culture, so a decimal renders as
        // "12.5" regardless of the server locale.
        var s = v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        // Trailing padding from fixed-width columns is removed. An all-space value therefore comes
        // back as "", not null.
        return string.IsNullOrEmpty(s) ? null : s.TrimEnd();
    }

    /// <summary>
    /// Fractional values are truncated toward zero, so 3.9 becomes 3 and -3.9 becomes -3. Strings
    /// that do not parse as integers give null.
    /// </summary>
    private static long? AsLong(ErpRow row, string col) =>
        !row.TryGetValue(col, out var v) || v is null or System.DBNull
            ? null
            : v switch
            {
                long l => l,
                int i => i,
                short s => s,
                byte b => b,
                decimal m => (long)m,
                double d => (long)d,
                _ => long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer,
                     CultureInfo.InvariantCulture, out var p) ? p : null,
            };

    private static ErpArpKind ParseKind(ErpRow row)
    {
        // A null CARDTYPE, or any value outside 1..4, maps to Unknown. When written back, Kind is
        // cast to its integer value, so this mapping must stay aligned with the ErpArpKind
        // numbering.
        var ct = AsLong(row, "CARDTYPE");
        return ct switch
        {
            1 => ErpArpKind.Customer,
            2 => ErpArpKind.Supplier,
            3 => ErpArpKind.Mixed,
            4 => ErpArpKind.Other,
            _ => ErpArpKind.Unknown,
        };
    }

    /// <summary>
    /// Only an ACTIVE value of exactly 0 means Active. A null, 1 or any other number is Passive.
    /// </summary>
    private static ErpRecordStatus ParseStatus(ErpRow row) =>
        AsLong(row, "ACTIVE") == 0 ? ErpRecordStatus.Active : ErpRecordStatus.Passive;
}
