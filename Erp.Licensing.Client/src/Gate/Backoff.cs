namespace Erp.Licensing.Client.Gate;

/// <summary>
/// Steady-state rhythm + circuit breaker: pure functions — easy to test,
/// jitter is provided from outside.
/// </summary>
public static class Backoff
{
    /// <summary>Floor for every delay (even right after startup backoff doesn't go below this).</summary>
    public static readonly TimeSpan MinDelay = TimeSpan.FromSeconds(30);
    /// <summary>Max backoff interval.</summary>
    public static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Number of consecutive failures to trip the circuit. An open circuit is an
    /// observable flag; polling does not stop.
    /// </summary>
    public const int CircuitThreshold = 5;

    /// <summary>Failure backoff jitter bandwidth: delay × [0.8, 1.2].</summary>
    private const double JitterBand = 0.4;

    /// <summary>Steady rhythm jitter bandwidth: delay × [0.9, 1.1].</summary>
    private const double RitimJitterBandi = 0.2;

    /// <summary>
    /// Next delay at consecutive failure t = base × 2^(t-1) (base = MinDelay, max 30 min),
    /// multiply by random [0.8, 1.2].
    /// </summary>
    public static TimeSpan Next(int consecutiveFailures, int ttlSec, double jitter01)
    {
        if (consecutiveFailures <= 0)
        {
            // "Steady state": ttl/2, never below the floor.
            var steady = TimeSpan.FromSeconds(Math.Max(0, ttlSec) / 2.0);
            // The floor keeps a small or missing ttl from polling too often: a ttl of 40 gives
            // 20s, which is raised to 30s.
            return steady < MinDelay ? MinDelay : steady;
        }

        // Capping the exponent stops Math.Pow growing without bound for very long failure runs;
        // the 30 min clamp below sets the real ceiling.
        var exp = Math.Min(consecutiveFailures - 1, 30); // overflow is not a concern at max backoff
        var baseSec = MinDelay.TotalSeconds * Math.Pow(2, exp);
        if (baseSec > MaxDelay.TotalSeconds) baseSec = MaxDelay.TotalSeconds;
        // With t=3, base = 30 × 4 = 120s, and jitter01 = 0.5 gives 120 × 1.0 = 120s; jitter01 = 0
        // gives 96s.
        var withJitter = TimeSpan.FromSeconds(baseSec * (0.8 + JitterBand * Math.Clamp(jitter01, 0.0, 1.0)));
        // At t=1 with jitter01 = 0 the value is 24s, so this floor is what holds the first retry
        // at 30s.
        return withJitter < MinDelay ? MinDelay : withJitter;
    }

    /// <summary>
    /// STEADY RHYTHM (NO failure) delay: <c>SorguAraligi</c> × [0.9, 1.1] jitter, never below the
    /// 30s floor. <c>SorguAraligi ≤ 0</c>: the 30s floor.
    /// </summary>
    public static TimeSpan Ritim(int sorguAraligiSec, double jitter01)
    {
        var baz = Math.Max(0, sorguAraligiSec);
        // Factor = 0.9 + 0.2 × jitter01; for example 600s with jitter01 = 1 gives 660s.
        var ritim = TimeSpan.FromSeconds(baz * (1.0 - RitimJitterBandi / 2 + RitimJitterBandi * Math.Clamp(jitter01, 0.0, 1.0)));
        return ritim < MinDelay ? MinDelay : ritim;
    }

    /// <summary>Is the circuit open?</summary>
    public static bool IsCircuitOpen(int consecutiveFailures) => consecutiveFailures >= CircuitThreshold;
}
