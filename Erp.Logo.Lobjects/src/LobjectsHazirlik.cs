/*
 * Checks connection settings before the channel is used. It returns the first failing rule's
 * message instead of throwing, and BosUzanti supplies an empty dictionary.
 */
using System.Collections.Generic;

namespace Erp.Logo.Lobjects;

public static class LobjectsHazirlik
{
    public static (bool Tamam, string? Hata) Ayar(LogoBaglantiAyari a)
    {
        // The comparison is exact and case-sensitive, so "lobjects" fails.
        if (a.Kanal != "LObjects")
            return (false, "Logo kanalı LObjects değil (Logo bağlantı ayarları).");
        if (string.IsNullOrWhiteSpace(a.LogoKullanici))
            return (false, "Logo kullanıcı kodu tanımsız.");
        if (string.IsNullOrWhiteSpace(a.LoginUzantisi))
            return (false, "LObjects lisansör dizesi tanımsız (appsettings Logo:LoginUzantisi).");
        return (true, null);
    }

    public static Dictionary<string, object?> BosUzanti() => [];
}
