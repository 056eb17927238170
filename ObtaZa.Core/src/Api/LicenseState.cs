namespace ObtaZa.Core.Api;

/// <summary>
/// Lisans denetim katmanının birleşik durum değeri.
/// </summary>
public enum LicenseState
{
    /// <summary>
    /// Each value is given explicitly, so reordering or adding members never changes the number a
    /// name maps to.
    /// </summary>
    Valid = 0, // Geçerli
    Grace = 1, // Ek süre içinde
    Offline = 2, // Çevrimdışı
    NotStarted = 3, // Henüz başlamamış
    Expired = 4, // Süresi Dolmuş
    Suspended = 5, // Askıda
    Revoked = 6, // İptal Edilmiş
    SeatLimit = 7, // Koltuk sınırı
    DeviceLimit = 8, // Cihaz sınırı
    ModuleNotLicensed = 9, // Modül verilmemiş
    UsageLimitExceeded = 10, // Kullanım sınırı aşıldı
    NotFound = 11, // Lisans Bulunamadı
    Tampered = 12, // İmza Kırılmış / Verisi Tahrif Edilmiş
    InstallationPending = 13, // Kurulum kaydı onay bekliyor
    Locked = 14, // Kilitli (ek süre bitti ya da sunucu reddetti)
}
/// <summary>
/// GET /v1/update-check yanıtındaki "reason" değerleri.
/// </summary>
public static class UpdateReason
{
    /// <summary>
    /// These strings are what goes in UpdatePayload.Reason. Changing one changes the text that
    /// clients receive.
    /// </summary>
    public const string Target = "target";
    public const string TargetNeedsApproval = "target_needs_approval";
    public const string ModeOff = "mode_off";
    public const string NoTarget = "no_target";
    public const string NoTargetUrgentOnly = "no_target_urgent_only";
    public const string PinnedReached = "pinned_reached";
    public const string PinnedInvalid = "pinned_invalid";
}
