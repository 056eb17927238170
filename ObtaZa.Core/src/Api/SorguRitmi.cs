/*
 * Computes the query interval in seconds. It uses a positive plan override, or else a default
 * picked from the days left until the end date. The value is clamped to between one hour and
 * thirty days, then cut so the next query does not fall after the end date.
 */
namespace ObtaZa.Core.Api;

/// <summary>
/// Paketin taşıyacağı sorgu penceresi.
/// </summary>
public static class SorguRitmi
{
    /// <summary>Dakikada bir sorarken istek patlaması olmasın, minimum 1 saat.</summary>
    public const int TabanSec = 3600;

    public const int TavanSec = 2592000;

    public const int SaatlikSec = 3600;
    public const int AltiSaatlikSec = 21600;
    public const int GunlukSec = 86400;
    public const int HaftalikSec = 604800;

    private const int UzunEsikGun = 60;
    private const int OrtaEsikGun = 15;
    private const int KisaEsikGun = 4;

    public static int Hesapla(
        DateTimeOffset now,
        DateTimeOffset? bitis,
        int? planEzmesi = null,
        bool sonDilim = false)
    {
        var aralik = planEzmesi is > 0 ? planEzmesi.Value : Varsayilan(now, bitis, sonDilim);
        if (aralik < TabanSec)
        {
            aralik = TabanSec;
        }

        if (aralik > TavanSec)
        {
            aralik = TavanSec;
        }

        if (bitis is { } b)
        {
            var kalanSn = (b - now).TotalSeconds;
            if (kalanSn < aralik)
            {
                // For example, 5000 seconds left turns a daily 86400 into 5000, while 1800 seconds
                // left or a past end date gives 3600.
                aralik = kalanSn <= SaatlikSec ? SaatlikSec : (int)kalanSn;
            }
        }

        return aralik;
    }

    /// <summary>
    /// Non-positive input gives 7200. Otherwise the window is twice the interval capped at
    /// TavanSec, so 86400 gives 172800.
    /// </summary>
    public static int OnbellekPenceresiSec(int sorguAraligiSec) =>
        sorguAraligiSec > 0 ? 2 * Math.Min(sorguAraligiSec, TavanSec) : 7200;

    static int Varsayilan(DateTimeOffset now, DateTimeOffset? bitis, bool sonDilim)
    {
        if (sonDilim)
        {
            return SaatlikSec;
        }

        if (bitis is not { } son)
        {
            return HaftalikSec;
        }

        // Over 60 days gives weekly, 15 to 60 days daily, 4 to under 15 days six-hourly, and under
        // 4 days hourly.
        var gunKaldi = (son - now).TotalDays;
        if (gunKaldi > UzunEsikGun)
        {
            return HaftalikSec;
        }

        if (gunKaldi >= OrtaEsikGun)
        {
            return GunlukSec;
        }

        if (gunKaldi >= KisaEsikGun)
        {
            return AltiSaatlikSec;
        }

        return SaatlikSec;
    }
}
