using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Erp.Logo.Lobjects;

/// <summary>
/// LOBJECTS.EXE'nin bu makinedeki COM kaydı: kayıtlı yol, varsayılan kurulum kökleri ve
/// worker başlamadan önce kaydın hazırlanması. Yalnız Windows'ta anlamlıdır.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LobjectsKayit
{
    /// <summary>Logo nesnelerinin COM program kimliği.</summary>
    public const string ProgId = "UnityObjects.UnityApplication";

    /// <summary>Kurulum dizinindeki yürütülebilir dosya.</summary>
    public const string ExeAdi = "LOBJECTS.EXE";

    /// <summary>COM kaydındaki LocalServer32 yolu; kayıt yoksa <c>null</c>.</summary>
    public static string? KayitliYol()
    {
        try
        {
            using var progId = Registry.ClassesRoot.OpenSubKey(ProgId + @"\CLSID");
            if (progId?.GetValue(null) is not string clsid) return null;
            using var sunucu = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\LocalServer32");
            // The value may carry arguments ("C:\LOGO\LOBJECTS.EXE /automation"); only the path is kept.
            var deger = (sunucu?.GetValue(null) as string)?.Trim();
            if (string.IsNullOrEmpty(deger)) return null;
            return deger.StartsWith('"') ? deger.Trim('"').Split('"')[0] : deger.Split(" /")[0].Trim();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>Logo'nun kurulduğu olağan kökler.</summary>
    public static IEnumerable<string> VarsayilanKokler()
    {
        foreach (var surucu in new[] { "C:", "D:" })
            yield return surucu + @"\LOGO";
        foreach (var pf in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var kok = Environment.GetFolderPath(pf);
            if (!string.IsNullOrEmpty(kok)) yield return Path.Combine(kok, "LOGO");
        }
    }

    /// <summary>Köklerde (kökte ya da bir alt klasörde) bulunan ilk LOBJECTS.EXE; yoksa <c>null</c>.</summary>
    public static string? Bul(IEnumerable<string> kokler)
    {
        foreach (var kok in kokler.Where(Directory.Exists))
        {
            var dogrudan = Path.Combine(kok, ExeAdi);
            if (File.Exists(dogrudan)) return dogrudan;
            try
            {
                var alt = Directory.EnumerateDirectories(kok).Select(d => Path.Combine(d, ExeAdi)).FirstOrDefault(File.Exists);
                if (alt is not null) return alt;
            }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>
    /// Kayıt yoksa ya da kayıtlı dosya silinmişse, bulunan LOBJECTS.EXE'yi <c>/regserver</c> ile kaydeder.
    /// Kayıt yapılamazsa yalnız günlüğe yazar; worker başlatılırken hata oradan görünür.
    /// </summary>
    public static async Task HazirlaAsync(CancellationToken ct, Action<string>? gunluk = null)
    {
        var kayitli = KayitliYol();
        if (kayitli is not null && File.Exists(kayitli)) return;
        var aday = Bul(VarsayilanKokler());
        if (aday is null)
        {
            gunluk?.Invoke("LOBJECTS.EXE kayıtlı değil ve varsayılan Logo klasörlerinde bulunamadı.");
            return;
        }
        gunluk?.Invoke("LOBJECTS kaydediliyor: " + aday + " /regserver");
        try
        {
            using var p = Process.Start(new ProcessStartInfo(aday, "/regserver") { UseShellExecute = false, CreateNoWindow = true });
            if (p is not null) await p.WaitForExitAsync(ct).WaitAsync(TimeSpan.FromSeconds(30), ct);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or TimeoutException)
        {
            gunluk?.Invoke("LOBJECTS kaydedilemedi: " + ex.Message);
        }
    }
}
