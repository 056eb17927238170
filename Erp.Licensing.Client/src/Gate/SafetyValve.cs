/*
 * Reduces a server grant, an optional offline file and clock readings to one LicenseStatus. Decide
 * checks, in order: a missing grant, a non-Valid server state, the license end date, the freshness
 * window and the grace window. Whatever remains falls to CevrimdisiYaDaKilit, which prefers a
 * valid offline file and otherwise yields Yok or Locked. Every check uses the same effective now,
 * which never goes below LastServerTime.
 */
using ObtaZa.Core.Api;

namespace Erp.Licensing.Client.Gate;

/// <summary>
/// If GraceEligible is false, the grace window is skipped and the Locked message changes. When
/// Reason is set, it replaces the default message in most branches.
/// </summary>
public sealed record SafetyValveInput(
    GrantPayload? Grant,
    LicenseSource GrantSource,
    OfflinePayload? Offline,
    bool OfflineFingerprintMatches,
    DateTimeOffset LocalNow,
    DateTimeOffset? LastServerTime,
    int DefaultGraceHours,
    bool GraceEligible = true,
    string? Reason = null);

public static class SafetyValve
{
    public static LicenseStatus Decide(SafetyValveInput girdi)
    {
        // Yerel saat geri alınırsa son bilinen sunucu zamanı taban olur.
        var now = girdi.LastServerTime is { } sunucu && sunucu > girdi.LocalNow
            ? sunucu
            : girdi.LocalNow;
        var sonuc = girdi.Grant;

        if (sonuc is null)
        {
            return CevrimdisiYaDaKilit(girdi, now, grant: null);
        }

        // Non-Valid server states are returned as they are, before any time check, so an offline
        // file never overrides them.
        if (sonuc.State is not LicenseState.Valid)
        {
            return new LicenseStatus(sonuc.State, girdi.GrantSource, sonuc, null, now,
                null, girdi.Reason ?? $"Sunucu kararı: {sonuc.State}.");
        }

        // The end date is checked before freshness, so an expired license is Locked even inside
        // its TTL. There is no offline fallback on this path.
        if (sonuc.EndsAt is { } bitis && now > bitis)
        {
            return new LicenseStatus(LicenseState.Locked, girdi.GrantSource, sonuc, null, now,
                null, "Lisans süresi doldu.");
        }

        // A negative TtlSec is clamped to 0. For example, ServerTime 10:00 with TtlSec 3600 stays
        // Valid up to and including 11:00.
        var tazelikBitis = sonuc.ServerTime.AddSeconds(Math.Max(0, sonuc.TtlSec));
        if (now <= tazelikBitis)
        {
            return new LicenseStatus(LicenseState.Valid, girdi.GrantSource, sonuc, null, now,
                null, girdi.Reason);
        }

        // TTL bitti: sunucuya ulaşılamıyor → Grace. Grant kendi GraceHours değerini taşıyorsa
        // o, yoksa varsayılan süre kullanılır.
        var grace = sonuc.GraceHours > 0 ? sonuc.GraceHours : Math.Max(0, girdi.DefaultGraceHours);
        // Grace counts from the end of freshness, not from now. With the example above, GraceHours
        // 0 and DefaultGraceHours 24, grace runs until 11:00 the next day.
        var graceBitis = tazelikBitis.AddHours(grace);
        if (girdi.GraceEligible && now <= graceBitis)
        {
            return new LicenseStatus(LicenseState.Grace, girdi.GrantSource, sonuc, null, now,
                graceBitis,
                girdi.Reason ?? "Sunucuya ulaşılamıyor; lisans kararı geçici olarak önbellekten sürüyor.");
        }

        return CevrimdisiYaDaKilit(girdi, now, sonuc);
    }

    /// <summary>
    /// Grant yok veya grace uygulanamaz — geçerli offline dosyası varsa Offline, yoksa kilit.
    /// </summary>
    private static LicenseStatus CevrimdisiYaDaKilit(SafetyValveInput girdi, DateTimeOffset now, GrantPayload? grant)
    {
        var dosya = girdi.Offline;
        if (dosya is not null && Gecerli(dosya, girdi.OfflineFingerprintMatches, now))
        {
            // A valid offline file wins even when a grant exists. The source becomes Offline, but
            // the grant is still reported.
            return new LicenseStatus(LicenseState.Offline, LicenseSource.Offline, grant, dosya, now, GraceUntil: null,
                "Çevrimdışı lisans dosyası ile çalışılıyor.");
        }

        // With no grant the result comes from LicenseStatus.Yok. Otherwise it is Locked, and the
        // message depends on GraceEligible.
        return grant is null
            ? LicenseStatus.Yok(now, girdi.Reason)
            : new LicenseStatus(LicenseState.Locked, girdi.GrantSource, grant, null, now, GraceUntil: null,
                girdi.GraceEligible
                    ? "Grace süresi doldu ve geçerli çevrimdışı lisans dosyası yok."
                    : girdi.Reason ?? "Sunucu isteği reddetti; önbellekteki kararın süresi de doldu.");
    }

    // Offline dosyası kendi dahilinde zaman aralığı içermeli.
    public static bool Gecerli(OfflinePayload dosya, bool parmakIziEslesiyor, DateTimeOffset now)
    {
        // All four conditions must hold, and every bound is inclusive, so now equal to StartsAt
        // passes. A null EndsAt leaves ExpiresAt as the only upper limit.
        return parmakIziEslesiyor
            && now >= dosya.StartsAt
            && (dosya.EndsAt is not { } bitis || now <= bitis)
            && now <= dosya.ExpiresAt;
    }
}
