/*
 * Reads a file or directory's access rules on Windows and reports every Allow rule for an identity
 * outside a fixed SID set. The path overload turns the rules into SID and allow pairs and passes
 * them to the pure overload, which filters them, looks up display names and joins them into one
 * message. A null result means nothing was found; read failures and non-Windows hosts return a
 * message instead.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Erp.Ajan.Guncelleme;

// Anahtar dosyası/klasöründeki erişim denetimi. Yalnız okur, hiçbir şeyi değiştirmez.
public static class GuncelleyiciAcl
{
    // İzinli SID'ler: SYSTEM, Administrators, TrustedInstaller, Creator Owner
    public static readonly IReadOnlySet<string> IzinliSidler = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "S-1-5-18",                // SYSTEM
        "S-1-5-32-544",            // Administrators
        "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464", // NT SERVICE\TrustedInstaller
        "S-1-3-0",                 // Creator Owner
    };

    // Sorun yoksa null, varsa açıklama döner
    public static string? Sorun(string yol)
    {
        // A non-null result means the check counts as a problem, not a pass.
        if (!OperatingSystem.IsWindows())
            return "ACL denetimi yalnız Windows'ta yapılabilir.";
        try
        {
            var kurallar = Kurallar(yol);
            return Sorun(kurallar);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            // Only the exception type name is reported, not its message or the path.
            return $"ACL okunamadı ({e.GetType().Name})";
        }
    }

    [SupportedOSPlatform("windows")]
    private static List<(string Sid, bool Izin)> Kurallar(string yol)
    {
        AuthorizationRuleCollection kurallar;
        // A path that exists as neither a directory nor a file goes to FileInfo, whose read
        // throws; the catch in the caller handles it.
        if (Directory.Exists(yol))
            kurallar = new DirectoryInfo(yol).GetAccessControl(AccessControlSections.Access)
                .GetAccessRules(true, true, typeof(SecurityIdentifier));
        else
            kurallar = new FileInfo(yol).GetAccessControl(AccessControlSections.Access)
                .GetAccessRules(true, true, typeof(SecurityIdentifier));

        // Inherited and explicit rules are both kept, and deny rules are kept with Izin false.
        var liste = new List<(string Sid, bool Izin)>();
        foreach (FileSystemAccessRule k in kurallar)
            liste.Add((k.IdentityReference.Value, k.AccessControlType == AccessControlType.Allow));
        return liste;
    }

    // Saf çekirdek: izinli listede olmayan SID'lere izin veren kuralları bildirir
    public static string? Sorun(IEnumerable<(string Sid, bool Izin)> kurallar)
    {
        // Example: (S-1-5-18, allow), (X, allow), (X, allow) and (Y, deny) give X's name once, and
        // the deny rule for Y is skipped.
        var dısarıdaki = kurallar
            .Where(k => k.Izin && !IzinliSidler.Contains(k.Sid))
            .Select(k => Ad(k.Sid))
            .Distinct()
            .ToList();
        return dısarıdaki.Count > 0
            ? "izinli olmayan erişim: " + string.Join(", ", dısarıdaki)
            : null;
    }

    /// <summary>
    /// The raw SID is returned when translation throws or the host is not Windows.
    /// </summary>
    private static string Ad(string sid)
    {
        if (!OperatingSystem.IsWindows())
            return sid;
        try
        {
            return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
        }
        catch (Exception e) when (e is IdentityNotMappedException or SystemException)
        {
            return sid; // çözülemeyen SID olduğu gibi gösterilir
        }
    }
}
