using System.Globalization;
using ERP.Shared.Contracts.Ipc;

namespace ERP.Providers.Lobjects.Mapping;

/// <summary>
/// Paired debt applications (close/rollback) — the one place that decides whether a close/rollback outcome is
/// actually true. These helpers take the before/after views of the specific target row and the card, classify
/// them, and build the payload written back over IPC. Pure logic — no COM calls in here.
/// </summary>
internal static class LobjectsDebtClose
{
    /// <summary>
    /// Half a kurus: amount differences at or below this count as equal when judging totals and the
    /// applied shift.
    /// </summary>
    private const decimal Tolerans = 0.005m;

    // ── IPC pre-flight (provider-side copy of the agent's validation — fast typed rejections) ──

    /// <summary>refs must be positive and fit in Logo's int range (transRef is typed long in IPC).</summary>
    public static string? CloseRequestProblem(long transRef, DateTime start, DateTime end)
    {
        var p = RefProblem(transRef);
        if (p != null) return p;
        return start.Date > end.Date ? "Tarih araligi ters (baslangic bitisten sonra)." : null;
    }

    public static string? RollbackRequestProblem(long transRef) => RefProblem(transRef);

    private static string? RefProblem(long transRef)
    {
        if (transRef <= 0) return "Hareket ref'i gecersiz.";
        // Refs are carried as long over IPC, so anything above int.MaxValue is rejected before it
        // can be narrowed.
        if (transRef > int.MaxValue) return "Hareket ref'i Logo sinirini (int) asiyor.";
        return null;
    }

    /// <summary>
    /// Pre-snapshot gate: the target row must exist, be open and non-cancelled before a close is submitted.
    /// Returns a ready "missing"/"nochange" DebtCloseResult (callers must NOT touch Logo) or null to proceed.
    /// </summary>
    public static DebtCloseResult? CloseRowBlock(PaytransState? before)
    {
        if (before == null) return Block("missing", null, "Hareket bu firma/donemde bulunamadi.");
        if (before.Cancelled) return Block("nochange", before, "Hareket iptal edilmis; kapatilmaz.");
        // Open amount is Total minus Paid; zero or negative means already fully applied, e.g. 100
        // - 100 = 0.
        if (before.Total - before.Paid <= 0m) return Block("nochange", before, "Hareketin acik tutari yok (zaten kapali).");
        return null;
    }

    /// <summary>
    /// Pre-snapshot gate: the target row must exist and carry an outstanding application amount.
    /// Callers must NOT touch Logo when this is non-null.
    /// </summary>
    public static DebtCloseResult? RollbackRowBlock(PaytransState? before)
    {
        if (before == null) return Block("missing", null, "Hareket bu firma/donemde bulunamadi.");
        if (before.Paid <= 0m) return Block("nochange", before, "Harekette geri alinacak kapama yok.");
        return null;
    }

    /// <summary>Compares the pre-snapshot against what the caller believes it is about to act on — protects
    /// against pasted cross-firm/period refs and stale rows. Any provided non-null expectation must match;
    /// currency is matched case-sensitively.
    /// Returns a human reason, or null when consistent.</summary>
    public static string? ExpectationProblem(PaytransState before, long? cardRef, int? sign, decimal? open, string? currency)
    {
        var diffs = new List<string>();
        if (cardRef is { } c && c != before.CardRef) diffs.Add($"cari {before.CardRef} (beklenen {c})");
        if (sign is { } s && s != before.Sign) diffs.Add($"isaret {before.Sign} (beklenen {s})");
        // Exact decimal compare with no tolerance: an expected open of 100.00 against an actual
        // 99.999 is a mismatch.
        if (open is { } o && o != before.Total - before.Paid) diffs.Add($"acik tutar {before.Total - before.Paid} (beklenen {o})");
        if (currency != null && !string.Equals(currency, before.Currency, StringComparison.Ordinal)) diffs.Add($"doviz {before.Currency} (beklenen {currency})");
        return diffs.Count > 0
            ? $"Hareket beklenenle uyusmuyor: {string.Join(", ", diffs)}. Baska firma/donem ref'i ya da bayat plan olabilir."
            : null;
    }

    /// <summary>DebtCloseResult for an expectation mismatch (not a Logo rejection — Before==After==the
    /// fresh pre-snapshot).</summary>
    public static DebtCloseResult MismatchResult(PaytransState before, string reason) => new()
    {
        Success = false,
        Outcome = "mismatch",
        Before = before,
        After = before,
        ErrorMessage = reason,
        Checks = new List<string> { reason },
    };

    /// <summary>
    /// Same structured shape, zero Logo side effects — the response to a close/rollback request that fails the
    /// row gate above, so the caller can tell "nothing changed" apart from "the call failed or the wrong row".
    /// </summary>
    private static DebtCloseResult Block(string outcome, PaytransState? before, string reason) => new()
    {
        Success = false,
        Outcome = outcome,
        Before = before,     // null when the ref doesn't exist
        After = before,
        ErrorMessage = reason,
        Checks = new List<string> { reason },
    };

    /// <summary>
    /// Builds the close result from the Logo response. <paramref name="comOk"/>=false means the API rejected the
    /// call — the reason is passed through. <paramref name="cardAfter"/> is null when the card could not be read
    /// back afterwards (outcome unconfirmed).
    /// </summary>
    public static DebtCloseResult CloseResult(bool comOk, PaytransState target, IReadOnlyList<PaytransState> cardBefore,
                                              IReadOnlyList<PaytransState>? cardAfter, int? errorCode, string? error)
        => Result(comOk, target, cardBefore, cardAfter, errorCode, error, closing: true);

    public static DebtCloseResult RollbackResult(bool comOk, PaytransState target, IReadOnlyList<PaytransState> cardBefore,
                                                 IReadOnlyList<PaytransState>? cardAfter, int? errorCode, string? error)
        => Result(comOk, target, cardBefore, cardAfter, errorCode, error, closing: false);

    /// <summary>
    /// Per-ref paid diffs by matching the two card views by Ref; rows present on only one side are reported too.
    /// </summary>
    public static List<PaytransChange> Changes(IReadOnlyList<PaytransState> before, IReadOnlyList<PaytransState>? after)
    {
        if (after == null) return new List<PaytransChange>();
        // ToDictionary throws on duplicate Refs, so each card view must list every Ref once.
        var b = before.ToDictionary(x => x.Ref);
        var a = after.ToDictionary(x => x.Ref);
        // Union plus Order keeps the change list ascending by Ref, so check text is stable between
        // runs.
        return b.Keys.Union(a.Keys).Order()
            .Select(r => (B: b.GetValueOrDefault(r), A: a.GetValueOrDefault(r)))
            .Where(t => t.B == null || t.A == null || t.B.Paid != t.A.Paid)
            .Select(t => new PaytransChange
            {
                Ref = (t.B ?? t.A!).Ref,
                Sign = (t.B ?? t.A!).Sign,
                PaidBefore = t.B?.Paid,
                PaidAfter = t.A?.Paid,
            })
            .ToList();
    }

    /// <summary>
    /// Classifies a close or rollback into failed / unexpected / closed / rolledback / nochange;
    /// Success is true only for closed or rolledback.
    /// </summary>
    private static DebtCloseResult Result(bool comOk, PaytransState target, IReadOnlyList<PaytransState> cardBefore,
        IReadOnlyList<PaytransState>? cardAfter, int? errorCode, string? error, bool closing)
    {
        var changes = Changes(cardBefore, cardAfter);
        var targetAfter = cardAfter?.FirstOrDefault(x => x.Ref == target.Ref);
        // Sums paid movement only on rows with the target's sign, so counter-rows on the other
        // side of the match don't cancel it out. Example: target 0 -> 100 and a split row null ->
        // 0 gives shift 100.
        var shift = changes.Where(d => d.Sign == target.Sign).Sum(d => (d.PaidAfter ?? 0m) - (d.PaidBefore ?? 0m));
        var checks = new List<string>();
        if (changes.Count > 0)
            checks.Add($"Carinin {changes.Count} satiri degisti: {string.Join("; ", changes.Select(d => $"#{d.Ref} {T(d.PaidBefore)} -> {T(d.PaidAfter)}"))}");
        // A row with no before-state appeared after the call; the Logo split note rests on that
        // new ref.
        if (changes.Any(d => d.PaidBefore == null))
            checks.Add("Logo satir boldu (kalan tutar icin yeni hareket satiri acildi).");

        if (!comOk)
        {
            // A rejected call is still reported as failed, but row changes are surfaced because a
            // partial apply may have happened.
            if (changes.Count > 0) checks.Add("DIKKAT: Logo hata verdi ama satirlar degisti (kismi islem olabilir).");
            return new DebtCloseResult
            {
                Success = false,
                Outcome = "failed",
                Before = target,
                After = targetAfter,
                ClosedAmount = shift,
                ChangedRows = changes,
                LogoErrorCode = errorCode,
                ErrorMessage = string.IsNullOrWhiteSpace(error) ? "Logo islemi reddetti (hata metni yok)." : error,
                Checks = checks,
            };
        }

        // Without the after view nothing can be confirmed, so this is never reported as success.
        if (cardAfter == null)
            return new DebtCloseResult
            {
                Success = false,
                Outcome = "unexpected",
                Before = target,
                LogoErrorCode = errorCode,
                ErrorMessage = "Logo islemi kabul etti ama cari sonradan okunamadi; durum dogrulanamadi.",
                Checks = checks,
            };

        // Net-total sanity check — the card's row totals must not change.
        var totalBefore = cardBefore.Sum(x => x.Total);
        var totalAfter = cardAfter.Sum(x => x.Total);
        var totalsOk = Math.Abs(totalBefore - totalAfter) <= Tolerans;
        if (!totalsOk)
            checks.Add($"DIKKAT: carinin hareket toplami degisti ({T(totalBefore)} -> {T(totalAfter)}).");

        // Closing ADDS application to the target row (its Paid grows by the applied amount); rollback
        // SUBTRACTS. A net-zero shift isn't "perfect" — it means Logo accepted the call but matched nothing.
        bool perfect;
        // A close counts only if the target row itself gained Paid and the same-sign shift is
        // positive beyond tolerance; an accepted call that moved nothing falls through to
        // nochange.
        if (closing)
            perfect = targetAfter is { } ta && ta.Paid > target.Paid && shift > Tolerans;
        else
        {
            // On rollback Logo may merge the target into another row of the same slip, so a
            // vanished ref is accepted as long as the shift went negative.
            if (targetAfter == null)
                checks.Add("Hedef satir geri almada birlesti (ref silindi; tutar ayni fisin diger satirinda).");
            perfect = (targetAfter == null || targetAfter.Paid < target.Paid) && shift < -Tolerans;
        }
        // Any change in the card's row totals vetoes success, even when the target moved as
        // expected.
        perfect &= totalsOk;

        string outcome;
        string? reason = null;
        if (perfect)
            outcome = closing ? "closed" : "rolledback";
        else if (changes.Count == 0 && totalsOk)
        {
            outcome = "nochange";
            reason = closing
                ? "Logo islemi kabul etti ama hicbir tutar kapanmadi (eslesecek karsi hareket yok olabilir)."
                : "Logo islemi kabul etti ama kapama geri alinmadi.";
        }
        else
        {
            outcome = "unexpected";
            // Here the call was accepted but the outcome is neither clean nor a no-op, for example
            // rows moved with the wrong sign or totals drifted.
            reason = (targetAfter == null && closing)
                ? "Logo islemi kabul etti ama hedef hareket sonradan okunamadi; durum dogrulanamadi."
                : "Hedef hareket beklenen yonde degismedi ama carinin satirlari degisti; inceleyin.";
        }

        return new DebtCloseResult
        {
            Success = perfect,
            Outcome = outcome,
            Before = target,
            After = targetAfter,
            ClosedAmount = shift,
            ChangedRows = changes,
            LogoErrorCode = errorCode,
            ErrorMessage = reason,
            Checks = checks,
        };
    }

    /// <summary>Amount text for checks (invariant culture); "-" when missing.</summary>
    private static string T(decimal? t) => t?.ToString(CultureInfo.InvariantCulture) ?? "-";

    public static IReadOnlyList<long> CurrencyCodes(string currency)
    {
        // Home = 0/160 (null reads as 0): asking for either returns both; any other code is read alone.
        var n = long.Parse(currency ?? "0", CultureInfo.InvariantCulture);
        // Example: "160" and "0" both give [0, 160]; "1" gives [1].
        return n is 0 or 160 ? new long[] { 0L, 160L } : new[] { n };
    }
}
