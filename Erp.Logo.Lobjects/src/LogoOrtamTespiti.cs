using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Erp.Logo.Lobjects;

/// <summary>Logo Object Server ortamını bu makinedeki izlerden toplar.</summary>
public static class LogoOrtamTespiti
{
    /// <summary>Logo ortamına ait hizmet adları.</summary>
    public static readonly string[] BridgeServisleri = { "ERP Gateway", "ERP Logo Host" };

    [SupportedOSPlatform("windows")]
    public static LogoOrtamBilgisi Tespit()
    {
        // A registered path that no longer exists is dropped, and the default roots are searched
        // instead.
        var kayitli = LobjectsKayit.KayitliYol();
        string? aday = null;
        if (kayitli is null || !System.IO.File.Exists(kayitli))
        {
            kayitli = null;
            aday = LobjectsKayit.Bul(LobjectsKayit.VarsayilanKokler());
        }

        // Only services found in the registry are passed on.
        return Birlestir(kayitli, aday, BridgeServisleri.Where(ServisVar));
    }

    /// <summary>
    /// Tespitin saf kısmı — OS yok, dosya yok, SCM yok: yalnız mantık.
    /// </summary>
    public static LogoOrtamBilgisi Birlestir(string? kayitliYol, string? aday,
        IEnumerable<string> servisler)
    {
        // The registered path takes priority over the searched candidate.
        var yol = kayitliYol ?? aday;
        // Service names are compared without regard to case.
        var bridge = servisler.Any(s => BridgeServisleri.Contains(s, StringComparer.OrdinalIgnoreCase));
        return new LogoOrtamBilgisi(yol is not null, yol, bridge);
    }

    /// <summary>
    /// Hizmet kayıtlı mı — <b>yalnız kayıt defterine bakılır</b>; erişim reddedilirse yok sayılır.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool ServisVar(string ad)
    {
        try
        {
            // A registry key means only that the service is registered, not that it is running.
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ad);
            return k is not null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        { return false; }
    }
}
