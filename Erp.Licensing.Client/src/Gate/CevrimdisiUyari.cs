using ObtaZa.Core.Api;

namespace Erp.Licensing.Client.Gate;

/// <summary>
/// Remaining time of an offline grant near its end (§9.7.1.7). Pure helpers based on the
/// supplied current time; applications call these instead of computing the thresholds themselves.
/// </summary>
public static class CevrimdisiUyari
{
    /// <summary>
    /// Is the grant inside the last quarter of its validity? (§9.7.1.7: show a banner when the
    /// offline grant's <see cref="OfflinePayload.ExpiresAt"/> is nearing.)
    /// Last quarter: <c>ExpiresAt - now ≤ (ExpiresAt - IssuedAt) × 0.25</c>.
    /// </summary>
    public static bool AzKaldiMi(OfflinePayload? govde, DateTimeOffset simdi)
    {
        if (govde is null) return false;
        var toplam = govde.ExpiresAt - govde.IssuedAt;
        // Zero or negative validity would make the quarter threshold meaningless, so such a grant
        // always shows the banner.
        if (toplam <= TimeSpan.Zero) return true; // degenerate params → show the banner
        // For a 20-day grant the banner starts once 5 days or less remain, and stays on after
        // expiry.
        return govde.ExpiresAt - simdi <= toplam * 0.25;
    }

    /// <summary>
    /// Remaining full days until the offline grant's <see cref="OfflinePayload.ExpiresAt"/>.
    /// No grant → 0. A positive remaining time is floored to days (e.g. 23.5 h → 0, 26 h → 1,
    /// 49 h → 2); after expiry → 0.
    /// </summary>
    public static int KalanGun(OfflinePayload? govde, DateTimeOffset simdi)
    {
        if (govde is null) return 0;
        var kalan = govde.ExpiresAt - simdi;
        // Floors toward zero, so under a day left gives 0, the same value an expired grant gives.
        return kalan > TimeSpan.Zero ? (int)Math.Floor(kalan.TotalDays) : 0;
    }
}
