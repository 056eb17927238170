namespace Erp.Logo;

/// <summary>Logo'ya yazma öncesi kapı — firma-bazlı koruma.</summary>
public static class LogoYazmaKapisi
{
    /// <summary>Verilen bağlantı ayarının firması için yazma iznini denetler.</summary>
    public static (bool Serbest, string? Neden) Denetle(LogoBaglantiAyari a)
    {
        // This check must come first: non-positive numbers never enter either set, so company 0
        // would otherwise pass as unprotected.
        if (a.Firma <= 0) return (false, "Logo firma numarası tanımsız.");
        if (!a.FirmaKorunan) return (true, null);
        if (a.CanliOnayFirma == a.Firma) return (true, null);
        // A company that is both protected and unlisted gets the live-company message, not the
        // allow-list one.
        if (!a.KorunanKume.Contains(a.Firma) && a.IzinliKume.Count > 0)
            return (false, $"Firma {a.Firma} yazma izin listesinde değil (izinli: {string.Join(", ", a.IzinliKume.Order())}): yazma için Logo bağlantı ayarlarından yönetici onayı gerekir.");
        return (false, $"Firma {a.Firma} CANLI (korunan) firma: yazma için Logo bağlantı ayarlarından yönetici onayı gerekir.");
    }

    /// <summary>Firma değişince yönetici onayı sıfırlanır — onay yalnızca aynı firma için kalır.</summary>
    public static int? OnayKoru(int? oncekiOnay, int yeniFirma) => oncekiOnay == yeniFirma ? oncekiOnay : null;
}

public sealed class LogoYazmaReddi(string neden) : Exception(neden);
