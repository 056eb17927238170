using System.Globalization;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects.Mapping;

/// <summary>
/// Pure plumbing for dispatch→invoice workflows — NO COM here; callers do the Logo calls and these helpers
/// judge/validate/build messages.
/// </summary>
internal static class LobjectsDispatchInvoice
{
    public const string KindSales = "sales";
    public const string KindPurchase = "purchase";

    /// <summary>Single-waybill billing method name.</summary>
    public const string MethodDispatchBilling = "DispatchBilling";

    /// <summary>Multi-waybill → ONE invoice method name (DISPATCHES child).</summary>
    public const string MethodDataObject = "DataObject.DISPATCHES";

    /// <summary>sales | purchase → canonical, else ArgumentException (fail closed).</summary>
    public static string Kind(string kind) => (kind ?? "").Trim().Replace('ı', 'i').Replace('ş', 's').ToUpperInvariant() switch
    {
        "SALES" or "SATIS" => KindSales,
        "PURCHASE" or "ALIS" => KindPurchase,
        _ => throw new ArgumentException($"Bilinmeyen irsaliye turu: '{kind}' (sales | purchase).", nameof(kind)),
    };

    /// <summary>INVOICE data object type: sales 19, purchase 18.</summary>
    public static int InvoiceDataObjectType(string kind) => Kind(kind) == KindSales ? 19 : 18;

    /// <summary>DISPATCH data object type: sales 17, purchase 16.</summary>
    public static int DispatchDataObjectType(string kind) => Kind(kind) == KindSales ? 17 : 16;

    /// <summary>Dispatch TRCODEs allowed into this invoice path. Sales: 7 and 8; purchase: 1.</summary>
    public static readonly IReadOnlySet<int> SalesTrCodes = new HashSet<int> { 7, 8 };
    public static readonly IReadOnlySet<int> PurchaseTrCodes = new HashSet<int> { 1 };

    public static IReadOnlySet<int> TrCodes(string kind) => Kind(kind) == KindSales ? SalesTrCodes : PurchaseTrCodes;

    /// <summary>Default dispatch TRCODE when nothing is asked: sales 8, purchase 1.</summary>
    public static int DefaultDispatchTrCode(string kind) => Kind(kind) == KindSales ? 8 : 1;

    /// <summary>Logo LONG_DATE pack = day + 256*month + 65536*year.</summary>
    public static int PackDate(DateOnly d) => d.Day + 256 * d.Month + 65536 * d.Year;

    /// <summary>FICHENO is NOT NULL: documents may have no printed number; stored as "~".</summary>
    public static string Number(string n) => string.IsNullOrWhiteSpace(n) ? "~" : n.Trim();

    /// <summary>Pre-flight on a dispatch header BEFORE Logo is touched: not-found / cancelled / already billed
    /// (BILLED=1 or INVOICEREF > 0) / wrong kind / no client / no lines.
    /// Returns the human reason, or null when it may enter an invoice.</summary>
    public static string? Problem(DispatchInfo d, string kind)
    {
        // A header with TRCODE 0 and no number is treated as a lookup miss, not a real dispatch.
        if (d.TrCode == 0 && string.IsNullOrEmpty(d.Number)) return "Irsaliye bulunamadi (firma/donem).";
        if (d.Cancelled) return "Irsaliye iptal edilmis.";
        // Either flag alone means billed; the invoice ref is shown only when it is set.
        if (d.Billed || d.InvoiceRef > 0) return d.InvoiceRef <= 0 ? "Zaten faturalanmis." : $"Zaten faturalanmis (fatura ref {d.InvoiceRef}).";
        if (!TrCodes(kind).Contains(d.TrCode)) return $"Irsaliye turu kapsam disi (TRCODE {d.TrCode}; {(Kind(kind) == KindSales ? "satis: 7, 8" : "alis: 1")}).";
        if (d.ClientRef <= 0) return "Irsaliyede cari yok.";
        if (d.LineCount == 0) return "Irsaliyede satir yok.";
        return null;
    }

    /// <summary>Structural problems with a create request, judged from the found headers (Logo must never see them).
    /// allowMulti gates the multi-waybill path.</summary>
    public static IReadOnlyList<string> RequestProblems(IReadOnlyList<long> refs, IReadOnlyList<DispatchInfo> found, bool allowMulti)
    {
        var problems = new List<string>();
        if (refs.Count == 0) { problems.Add("Irsaliye secilmedi."); return problems; }
        // Duplicates are reported but the checks go on, so one call can return several problems.
        if (refs.Distinct().Count() != refs.Count) problems.Add("Ayni irsaliye birden cok kez verildi (mukerrer).");
        // Refs without a client (ClientRef <= 0) are ignored here; Problem reports them per
        // header.
        if (found.Select(d => d.ClientRef).Where(c => c > 0).Distinct().Count() > 1)
            problems.Add("Irsaliyeler farkli carilere ait — tek faturada birlesmez.");
        // Counts distinct refs, so the same waybill given twice trips only the duplicate rule, not
        // the multi-waybill gate.
        if (refs.Distinct().Count() > 1 && !allowMulti)
            problems.Add("Birden cok irsaliyeyi tek faturaya baglama (DISPATCHES yolu) pilotla dogrulanana dek kapali — irsaliye basina fatura kesin.");
        return problems;
    }

    /// <summary>Post-create verification: the invoice exists, every named dispatch is billed by it.</summary>
    public static IReadOnlyList<string> VerifyAfterCreate(long invoiceRef, IReadOnlyList<DispatchInfo> after, int dispatchCountBefore, int dispatchCountAfter)
    {
        var p = new List<string>();
        // The invoice checks still run with a missing ref, but the link check is skipped since
        // there is nothing to compare against.
        if (invoiceRef <= 0) p.Add("Fatura referansi bulunamadi (irsaliyenin INVOICEREF'i bos).");
        foreach (var d in after)
        {
            if (!d.Billed) p.Add($"Irsaliye {d.Number ?? d.LogicalRef.ToString(CultureInfo.InvariantCulture)} faturalandi olarak isaretlenmedi (BILLED=0).");
            if (invoiceRef > 0 && d.InvoiceRef != invoiceRef) p.Add($"Irsaliye {d.Number} baska faturaya bagli (INVOICEREF {d.InvoiceRef} ≠ {invoiceRef}).");
        }
        // A change in the client's dispatch count hints that Logo made a new waybill instead of
        // linking the existing one.
        if (dispatchCountAfter != dispatchCountBefore)
            p.Add($"Carinin irsaliye sayisi degisti ({dispatchCountBefore} → {dispatchCountAfter}): Logo var olan irsaliyeyi baglamak yerine yeni irsaliye olusturmus olabilir.");
        return p;
    }

    /// <summary>Totals parity check between the dispatch and the invoice; callers report without writing.</summary>
    public static IReadOnlyList<string> CompareTotals(decimal invNet, decimal invVat, decimal invGross,
                                                      decimal dspNet, decimal dspVat, decimal dspGross, decimal tolerance = 0.01m)
    {
        var p = new List<string>();
        // Each total is judged alone; the default tolerance of 0.01 lets one kurus of rounding
        // through.
        if (Math.Abs(invNet - dspNet) > tolerance) p.Add($"Net toplam farkli: fatura {invNet:0.00}, irsaliye {dspNet:0.00}.");
        if (Math.Abs(invVat - dspVat) > tolerance) p.Add($"KDV farkli: fatura {invVat:0.00}, irsaliye {dspVat:0.00}.");
        if (Math.Abs(invGross - dspGross) > tolerance) p.Add($"Brut toplam farkli: fatura {invGross:0.00}, irsaliye {dspGross:0.00}.");
        return p;
    }

    /// <summary>Messages that mean "Logo requires a project code".</summary>
    public static bool IsProjectRequired(string? message) => LobjectsInvoiceLinePatch.IsProjectRequired(message);

    /// <summary>Effective invoice project code: first non-blank dispatch header project, then first non-blank
    /// dispatch line project, then the default project.</summary>
    public static (string? code, string? from) HeaderProject(IReadOnlyList<DispatchInfo> dispatches, string? defaultProject)
    {
        // Header projects across all dispatches win over any line project, so order inside
        // dispatches decides which header is used.
        foreach (var d in dispatches)
        {
            var v = Norm(d.Project);
            if (v != null) return (v, $"irsaliye {d.Number ?? d.LogicalRef.ToString(CultureInfo.InvariantCulture)} basligi");
        }
        foreach (var d in dispatches)
        {
            var v = Norm(d.LineProject);
            if (v != null) return (v, $"irsaliye {d.Number ?? d.LogicalRef.ToString(CultureInfo.InvariantCulture)} satiri");
        }
        var def = Norm(defaultProject);
        return def is null ? (null, null) : (def, "varsayilan proje");
    }

    /// <summary>User-facing blocker text when Logo demands a project the chain has none for.</summary>
    public static string ProjectRequiredMessage(IReadOnlyList<DispatchInfo> dispatches, bool singleWithoutDataObject = false)
    {
        // Header and line values share one distinct list for the message; null means blank after
        // trimming.
        var headers = dispatches.SelectMany(d => new[] { Norm(d.Project), Norm(d.LineProject) })
            .Where(p => p != null).Distinct().ToList();
        return "Logo proje kodu istiyor (32563 «Proje Kodu bilgisi girilmelidir»): irsaliyelerde "
            + (headers is { Count: > 0 } ? "proje " + string.Join(", ", headers!) : "proje yok")
            + (singleWithoutDataObject
                ? " — DispatchBilling proje almaz; irsaliyeye proje girin ya da coklu irsaliye (DISPATCHES) yolunu acip varsayilan proje verin."
                : " — irsaliyeye proje girin ya da varsayilan proje kodu verin (WizLog Ayarlar ▸ Toplu fatura ▸ varsayilan proje).");
    }

    /// <summary>Header-side project field names.</summary>
    public static readonly string[] HeaderProjectXml = { "PROJECT_CODE" };
    /// <summary>Line-side project field names.</summary>
    public static readonly string[] LineProjectXml = { "PROJECT_CODE" };

    /// <summary>Header project of a create request (ProjectCode ▸ first non-blank line ProjectCode).</summary>
    public static string? DispatchHeaderProject(DispatchCreateRequest r)
        => Norm(r.ProjectCode) ?? r.Lines?.Select(l => Norm(l.ProjectCode)).FirstOrDefault(p => p != null);

    /// <summary>A written header project must read back equal (case-insensitive). Null = consistent.</summary>
    public static string? VerifyHeaderProject(string? written, string? actual)
    {
        var w = Norm(written);
        // Nothing written means nothing to verify; "ABC " against "abc" passes after trimming and
        // ignoring case.
        if (w == null || string.Equals(w, Norm(actual), StringComparison.OrdinalIgnoreCase)) return null;
        return $"Baslik projesi tutmadi: yazilan '{w}', Logo'da '{Norm(actual) ?? "bos"}'.";
    }

    private static string? Norm(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Undo verification after deleting the invoice: every targeted dispatch is no longer billed.</summary>
    public static IReadOnlyList<string> VerifyAfterUndo(IReadOnlyList<long> refs, IReadOnlyList<DispatchInfo> after)
    {
        var p = new List<string>();
        foreach (var r in refs)
        {
            var d = after.FirstOrDefault(x => x.LogicalRef == r);
            // A missing row or an empty header counts as gone, matching the not-found rule in
            // Problem.
            if (d is null || d.TrCode == 0 && string.IsNullOrEmpty(d.Number))
                p.Add($"Irsaliye ref {r} artik yok (fatura silinirken irsaliye de silinmis olabilir).");
            else if (d.Billed || d.InvoiceRef > 0)
                p.Add($"Irsaliye {d.Number} hala faturali (BILLED={(d.Billed ? 1 : 0)}, INVOICEREF={d.InvoiceRef}).");
        }
        return p;
    }

    /// <summary>Belge numarası Logo'nun DOCODE alanına (32) sığmalı; sığmazsa <see cref="ArgumentException"/>.</summary>
    public static void EnsureInvoiceNumberAvailable(string? documentNumber)
    {
        if (documentNumber is { Length: > 32 })
            throw new ArgumentException($"Belge numarasi 32 karakterden uzun: '{documentNumber}'.");
    }

    /// <summary>Faturanın ortak irsaliye türü: ilk sıfırdan büyük TRCODE (yoksa 0).</summary>
    public static int CommonMultiType(IReadOnlyList<DispatchInfo> dispatches)
        => dispatches.Select(d => d.TrCode).FirstOrDefault(t => t > 0);

    /// <summary>DispatchBilling'in dört açıklama satırı; eksikler boş metin.</summary>
    public static string[] Notes(DispatchInvoiceCreateRequest r)
        => Enumerable.Range(0, 4).Select(i => i < r.Notes.Count ? r.Notes[i] ?? "" : "").ToArray();
}
