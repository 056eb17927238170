using ObtaZa.Core.Api;

namespace Erp.Licensing.Client.Gate;

/// <summary>
/// Kapının o anki tek gerçeği: durum, kaynak, dayanılan grant ya da çevrimdışı dosya, grace bitişi
/// ve gerekçe.
/// </summary>
/// <param name="State">Birleşik lisans durumu.</param>
/// <param name="Source">Kararın kaynağı.</param>
/// <param name="Grant">Dayanılan sunucu kararı (varsa).</param>
/// <param name="Offline">Dayanılan çevrimdışı dosya (varsa).</param>
/// <param name="CheckedAt">Kararın verildiği an.</param>
/// <param name="GraceUntil">Grace penceresinin bittiği an (yalnız Grace'te).</param>
/// <param name="Reason">Kullanıcıya/loga gerekçe.</param>
/// <param name="Enrollment">Bekleyen kurulum kaydı (yalnız InstallationPending'de).</param>
public sealed record LicenseStatus(
    LicenseState State,
    LicenseSource Source,
    GrantPayload? Grant,
    OfflinePayload? Offline,
    DateTimeOffset CheckedAt,
    DateTimeOffset? GraceUntil,
    string? Reason,
    InstallationEnrollmentPayload? Enrollment = null)
{
    /// <summary>Lisans yok: ne grant ne geçerli çevrimdışı dosya.</summary>
    public static LicenseStatus Yok(DateTimeOffset now, string? reason = null) =>
        new(LicenseState.NotFound, LicenseSource.None, null, null, now, null, reason ?? "Lisans bulunamadı.");

    /// <summary>Uygulama çalışabilir mi (geçerli, grace ya da çevrimdışı).</summary>
    public bool Allowed => State is LicenseState.Valid or LicenseState.Grace or LicenseState.Offline;

    /// <summary>Grace bitişine kalan süre; grace yoksa sıfır.</summary>
    public TimeSpan GraceRemaining =>
        State == LicenseState.Grace && GraceUntil is { } bitis && bitis > CheckedAt ? bitis - CheckedAt : TimeSpan.Zero;

    /// <summary>Kararın verdiği modüller (grant ya da çevrimdışı dosya).</summary>
    public IReadOnlyList<GrantModule> Modules => Grant?.Modules ?? Offline?.Modules ?? [];

    /// <summary>Modül lisanslı ve süresi geçmemiş mi (kod büyük/küçük harf duyarsız).</summary>
    public bool HasModule(string moduleCode) =>
        Modul(moduleCode) is { } m && (m.EndsAt is not { } bitis || bitis > CheckedAt);

    /// <summary>Modülün sınırı; modül yoksa ya da sınırsa <see langword="null"/>.</summary>
    public int? LimitOf(string moduleCode) => Modul(moduleCode)?.Limit;

    private GrantModule? Modul(string kod) =>
        Modules.FirstOrDefault(m => string.Equals(m.Code, kod, StringComparison.OrdinalIgnoreCase));
}
