using System.Globalization;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects.Mapping;

/// <summary>
/// Banka fisi (TrCode 4, gonderilen havale/EFT) kurallari, tek yerde.
///
/// <para>ANAHTAR (runtime-dogrulanmis, acik kurallarda yok):
/// banka hareketi <c>BNFLINE</c> + BELIRTECI'SIZ KALEM <c>CLFLINE</c> (karsi
/// muavin, TRANSTYPE 1, TRCODE 21, SIGN 0 borc). Satir<c>LINEEXP</c>,
/// <c>DOCODE</c>, <c>IBAN</c> de BNFLINE'da — ayni fisle LogoDesk'te 4-5daki
/// satirlarda (aciklama/belge/IBAN) GORULDU. BNFICHE basligi: SIGN 1,
/// MODULENR 7, GENEXP1, CREDITTOT; BNFLINE: BANKPROCTYPE 2, TRANSDUEDATE,
/// TRNET, TRCURR/TRRATE/ACCOUNTED, LINENET/LINENETFC.</para>
/// </summary>
internal static class LobjectsBankVoucher
{
    /// <summary>BNFICHE.LOGICALREF DATA_OBJECT_TYPE — kural: 24.</summary>
    public const int DataObjectType = 24;

    /// <summary>Fis turu 4 = Gonderilen Havale/EFT.</summary>
    public const int TrCodeSentTransfer = 4;

    /// <summary>BNFICHE.MODULENR / BNFLINE.MODULENR — kural: 7 = Banka.</summary>
    public const int ModuleNr = 7;

    /// <summary>Banka hesabinin 1 = BORC (alacagi artirir) olarak islenmesi
    /// kural: BNFICHE.SIGN &amp; BNFLINE.SIGN 1. ("islem isareti", sayim notu:
    /// 1 = BORC.)</summary>
    public const int Sign = 1;

    /// <summary>BNFLINE.TRANSTYPE — 1 = cari islemi.</summary>
    public const int TransTypeArp = 1;

    /// <summary>BNFLINE.BANKPROCTYPE — kural: 2.</summary>
    public const int BankProcType = 2;

    // Cross-link (muavin, belirteci'siz) — runtime dogrulama gercegi: LOGO
    // banka satiri icin CLFLINE.TRCODE 21, BORC = 0 yazdi ("belirteci'siz =
    // otomatik"; LogoObjects ozellik adi EXTLINEEXP, runtime'da dogrulandi).
    public const int ArpTrCode = 21;
    public const int ArpSign = 0;

    /// <summary>
    /// These length limits match the ones checked in Validate; LineMax caps the number of lines.
    /// </summary>
    public const int NumberMax = 16;
    public const int HeaderNoteMax = 50;
    public const int CodeMax = 16;
    public const int LineNoteMax = 200;
    public const int DocNoMax = 32;
    public const int IbanMax = 50;
    public const int LineMax = 999;

    /// <summary>Fis numarasi: dolu ise onu, degilse "~" (otomatik).</summary>
    public static string Number(string? n) =>
        string.IsNullOrWhiteSpace(n) ? "~" : n.Trim();

    /// <summary>Istek dogrulamasi — canli komutdan <b>once</b> cagrilir
    /// (sayac gerceklenmesin).</summary>
    public static List<string> Validate(BankVoucherRequest r)
    {
        var e = new List<string>();
        if (r.TrCode != TrCodeSentTransfer)
            e.Add(string.Create(CultureInfo.InvariantCulture,
                $"Fis turu {r.TrCode} desteklenmiyor (yalniz 4 = Gonderilen Havale/EFT)."));
        if (r.Date == default)
            e.Add("Fis tarihi bos.");
        var n = Number(r.Number);
        // "~" asks for an automatic number, so the length limit applies only to an explicit
        // number.
        if (n != "~" && n.Length > NumberMax)
            e.Add($"Fis numarasi {NumberMax} karakterden uzun.");
        if (string.IsNullOrWhiteSpace(r.BankAccountCode))
            e.Add("Banka hesap kodu bos.");
        else if (r.BankAccountCode.Trim().Length > CodeMax)
            e.Add($"Banka hesap kodu {CodeMax} karakterden uzun.");
        if (r.Description is { } hd && hd.Trim().Length > HeaderNoteMax)
            e.Add($"Fis aciklamasi {HeaderNoteMax} karakterden uzun.");

        // A null Lines list is treated as empty, so it is reported as "no lines" rather than
        // throwing.
        var lines = r.Lines ?? Array.Empty<BankVoucherLineRequest>();
        if (lines.Count == 0)
            e.Add("Fis satiri yok.");
        if (lines.Count > LineMax)
            e.Add($"Satir sayisi {LineMax}'u asiyor.");
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            // Errors use 1-based line positions, e.g. index 0 is reported as "Satir 1".
            var at = (i + 1).ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(l.ArpCode))
                e.Add($"Satir {at}: cari kodu bos.");
            else if (l.ArpCode.Trim().Length > CodeMax)
                e.Add($"Satir {at}: cari kodu {CodeMax} karakterden uzun.");
            // Zero and negative amounts are rejected first; only positive amounts go on to the
            // 2-decimal check, e.g. 10.005 fails because rounding gives 10.00 (or 10.01).
            if (l.Amount <= 0m)
                e.Add($"Satir {at}: tutar sifirdan buyuk olmali.");
            else if (decimal.Round(l.Amount, 2) != l.Amount)
                e.Add($"Satir {at}: tutar en fazla 2 ondalik (kurus) olmali.");
            if (l.Description is { } ld && ld.Trim().Length > LineNoteMax)
                e.Add($"Satir {at}: aciklama {LineNoteMax} karakterden uzun.");
            if (l.DocumentNumber is { } dd && dd.Trim().Length > DocNoMax)
                e.Add($"Satir {at}: belge no {DocNoMax} karakterden uzun.");
            if (l.Iban is { } id && id.Trim().Length > IbanMax)
                e.Add($"Satir {at}: IBAN {IbanMax} karakterden uzun.");
        }

        // An empty list means the request passed; every error is collected so the caller sees them
        // all at once.
        return e;
    }

    /// <summary>Toplam (alacak) = satirlarin toplami (kural 8).</summary>
    public static decimal Total(BankVoucherRequest r) =>
        (r.Lines ?? Array.Empty<BankVoucherLineRequest>()).Sum(l => l.Amount);

    /// <summary>Baslik (BNFICHE) alanlari — YALIN: kitap para birimi
    /// varsayilan (tek-doviz kural); banka alacagi = satirlarin toplami
    /// (belirteci'siz muavin cift-kaydi dogal dengeleniyor). Kimlik/tarih
    /// uylusum, kalanlari kesif.</summary>
    public static void ApplyHeader(LobjectsFieldWriter w, BankVoucherRequest r)
    {
        // Identity fields are FICHENO, DATE_ and TRCODE; "~" from Number lets the system assign
        // the number.
        w.Write("baslik.FICHENO", Number(r.Number), identity: true, "FICHENO", new[] { "NUMBER" });
        w.Write("baslik.DATE_", r.Date.ToDateTime(TimeOnly.MinValue), identity: true, "DATE_", new[] { "DATE" });
        w.Write("baslik.TRCODE", r.TrCode, identity: true, "TRCODE", new[] { "TYPE" });
        w.Write("baslik.SIGN", Sign, identity: false, "SIGN", new[] { "SIGN" });
        w.Write("baslik.MODULENR", ModuleNr, identity: false, "MODULENR", new[] { "MODULENR" });
        if (!string.IsNullOrWhiteSpace(r.Description))
            w.Write("baslik.GENEXP1", r.Description.Trim(), identity: false, "GENEXP1", new[] { "NOTES1" });
        // The credit total is the sum of line amounts, converted to double for the field writer.
        w.Write("baslik.CREDITTOT", (double)Total(r), identity: false, "CREDITTOT", new[] { "TOTAL_CREDIT" });
    }

    /// <summary>Satir (BNFLINE) alanlari — belirteci'sizlik: muavin (CLFLINE)
    /// alanlari YAZILMAZ, LOGO otomatik olusturur (runtime dogruladi).</summary>
    public static void ApplyLine(
        LobjectsFieldWriter w, BankVoucherRequest r, BankVoucherLineRequest l)
    {
        w.Write("satir.TRANSTYPE", TransTypeArp, identity: true, "TRANSTYPE", new[] { "TYPE" });
        w.Write("satir.TRCODE", r.TrCode, identity: true, "TRCODE", new[] { "TRCODE" });
        w.Write("satir.MODULENR", ModuleNr, identity: false, "MODULENR", new[] { "MODULENR" });
        w.Write("satir.SIGN", Sign, identity: false, "SIGN", new[] { "SIGN" });
        // BankAccountCode and ArpCode are dereferenced without a null check, so Validate must have
        // passed before this is called.
        w.Write("satir.banka hesabi", r.BankAccountCode.Trim(),
            identity: true, null, new[] { "BANKACC_CODE" });
        w.Write("satir.cari", l.ArpCode.Trim(),
            identity: true, null, new[] { "ARP_CODE" });
        w.Write("satir.DATE_", r.Date.ToDateTime(TimeOnly.MinValue), identity: false, "DATE_", new[] { "DATE" });
        // Tutarlar: LOGO gercegi (gozleme) — kitap dovizinde AMOUNT DOLU
        // olmadan fis gecersiz; TRNET zorunlu kesif.
        w.Write("satir.AMOUNT", (double)l.Amount,
            identity: true, "AMOUNT", new[] { "CREDIT" }, true);
        // TRNET receives the same value as AMOUNT, since a single book currency is assumed.
        w.Write("satir.TRNET", (double)l.Amount, identity: false, "TRNET", new[] { "TC_AMOUNT" });
        w.Write("satir.BANKPROCTYPE", BankProcType, identity: false, "BANKPROCTYPE", new[] { "BANK_PROC_TYPE" });
        w.Write("satir.TRANSDUEDATE", (l.DueDate ?? r.Date).ToDateTime(TimeOnly.MinValue),
            identity: false, "TRANSDUEDATE", new[] { "DUE_DATE" });
        if (!string.IsNullOrWhiteSpace(l.Description))
            w.Write("satir.LINEEXP", l.Description.Trim(), identity: false, "LINEEXP", new[] { "DESCRIPTION" });
        if (!string.IsNullOrWhiteSpace(l.DocumentNumber))
            w.Write("satir.DOCODE", l.DocumentNumber.Trim(), identity: false, "DOCODE", new[] { "DOC_NUMBER" });
        if (!string.IsNullOrWhiteSpace(l.Iban))
            w.Write("satir.IBAN", l.Iban.Trim(), identity: false, "IBAN", new[] { "IBAN" });
    }

    /// <summary>Kaydettikten sonra okuyup dogrular (OZET STANDARDI + RAPOR
    /// STANDARDI, runtime livefichelocal: "FIS BASLIGI" + "FIS SATIRLARI"
    /// gercek format). Uyumsuzluk KRITIK (fis gecersiz olusabilir) ya da
    /// UYARI (otomatik alan farki) — ikisi de fisi geri cevirir.</summary>
    public static (List<string> Critical, List<string> Warnings, List<string> Checks)
        Verify(
            BankVoucherRequest r,
            BankVoucherInfoResult info,
            long bankAccountRef,
            IReadOnlyDictionary<string, long> arpRefs,
            IReadOnlyList<long> lineBankAccRefs,
            IReadOnlyList<long> lineClientRefs)
    {
        var crit = new List<string>();
        var warn = new List<string>();
        var chk = new List<string>();
        // Every check is recorded in chk with a tick or cross; a failed one also goes to crit or
        // warn depending on the critical flag, which defaults to true.
        void ln(bool ok, string text, bool critical = true)
        {
            chk.Add((ok ? "✓ " : "✗ ") + text);
            if (!ok) (critical ? crit : warn).Add(text);
        }

        ln(info.Found, "BNFICHE satiri var");
        // Without the header row, info.Lines and the counts are meaningless, so verification stops
        // after this single critical entry.
        if (!info.Found) return (crit, warn, chk);

        ln(info.TrCode == r.TrCode,
            string.Create(CultureInfo.InvariantCulture, $"BNFICHE.TRCODE {info.TrCode} = {r.TrCode}"));
        ln(!info.Cancelled, "BNFICHE.CANCELLED 0");

        var lines = r.Lines ?? Array.Empty<BankVoucherLineRequest>();
        ln(info.LineCount == lines.Count,
            string.Create(CultureInfo.InvariantCulture, $"BNFLINE satir sayisi {info.LineCount} = {lines.Count}"));
        // Each BNFLINE should yield exactly one automatic CLFLINE, so the cari movement count must
        // equal the request line count.
        ln(info.ArpLineCount == lines.Count,
            string.Create(CultureInfo.InvariantCulture, $"CLFLINE cari hareketi (MODULENR 7) {info.ArpLineCount} = {lines.Count}"));
        // CREDITTOT is compared within half a kurus, since the header total is written as a double
        // and can come back with rounding noise; a mismatch here is only a warning, not critical.
        ln(Math.Abs(info.CreditTotal - Total(r)) < 0.005m,
            string.Create(CultureInfo.InvariantCulture, $"BNFICHE.CREDITTOT {info.CreditTotal:0.00} = {Total(r):0.00}"), false);

        // Only the overlapping lines are compared; a count difference is already reported as
        // critical by the BNFLINE count check above.
        for (var k = 0; k < Math.Min(lines.Count, info.Lines.Count); k++)
        {
            var l = lines[k];
            var li = info.Lines[k];
            var at = (k + 1).ToString(CultureInfo.InvariantCulture);
            // A line whose cari code is missing from arpRefs gets 0, and the CLIENTREF check below
            // requires a ref greater than 0, so an unresolved code always fails as critical.
            var clientRef = arpRefs.TryGetValue(l.ArpCode.Trim(), out var cr) ? cr : 0L;
            ln(li.TransType == TransTypeArp, $"satir {at}: TRANSTYPE {li.TransType} = 1 (cari)");
            ln(li.TrCode == r.TrCode, $"satir {at}: TRCODE {li.TrCode} = {r.TrCode}");
            ln(li.Sign == Sign, $"satir {at}: SIGN {li.Sign} = {Sign} (banka alacak)");
            // The k bound guards against a shorter lineClientRefs list; a missing entry counts as
            // a mismatch, not an exception.
            ln(k < lineClientRefs.Count && lineClientRefs[k] == clientRef && clientRef > 0,
                $"satir {at}: CLIENTREF = {l.ArpCode.Trim()}");
            ln(k < lineBankAccRefs.Count && lineBankAccRefs[k] == bankAccountRef && bankAccountRef > 0,
                $"satir {at}: BNACCREF = {r.BankAccountCode.Trim()}");
            // Line amounts use the same half-kurus tolerance; Validate has already limited them to
            // 2 decimals, so any real difference is at least 0.01 and is still caught.
            ln(Math.Abs(li.Amount - l.Amount) < 0.005m,
                string.Create(CultureInfo.InvariantCulture, $"satir {at}: AMOUNT {li.Amount:0.00} = {l.Amount:0.00}"));
            // Belirteci'sizlik: otomatik muavin satiri beklenen sekilde
            // (runtime gercegi: TRCODE 21, SIGN 0 borc).
            ln(li.ArpTrCode == ArpTrCode && li.ArpSign == ArpSign,
                string.Create(CultureInfo.InvariantCulture,
                    $"satir {at}: cari hareketi CLFLINE TRCODE {li.ArpTrCode} / SIGN {li.ArpSign} = {ArpTrCode} / {ArpSign} (cari borc)"));
            // IBAN, LINEEXP and DOCODE are compared only when the request supplied them, matching
            // ApplyLine, which writes them only when non-blank.
            if (!string.IsNullOrWhiteSpace(l.Iban))
                ln(string.Equals(li.Iban?.Trim(), l.Iban.Trim(), StringComparison.OrdinalIgnoreCase),
                    $"satir {at}: IBAN", critical: false);
            // The due date falls back to the voucher date when the line has none, the same rule
            // ApplyLine uses when writing TRANSDUEDATE.
            ln(li.DueDate == (l.DueDate ?? r.Date), $"satir {at}: TRANSDUEDATE (valor)", critical: false);
            if (!string.IsNullOrWhiteSpace(l.Description))
                ln(string.Equals(li.Description?.Trim(), l.Description.Trim(), StringComparison.Ordinal),
                    $"satir {at}: LINEEXP", critical: false);
            if (!string.IsNullOrWhiteSpace(l.DocumentNumber))
                ln(string.Equals(li.DocumentNumber?.Trim(), l.DocumentNumber.Trim(), StringComparison.Ordinal),
                    $"satir {at}: DOCODE", critical: false);
        }

        return (crit, warn, chk);
    }
}
