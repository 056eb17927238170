using System.Text.RegularExpressions;
using Erp.Ajan;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace BorcTakip.App.Altyapi;

/// <summary>
/// Müşteri kurulum paketlerinin veri klasöründeki yerini bulur ve indirme ucunu sunar.
/// </summary>
public static partial class MusteriPaketi
{
    public const string Onek = "BorcTakipKurulum-";

    // Üç sayılı sürüm, örneğin 1.2.3.
    [GeneratedRegex(@"^\d+\.\d+\.\d+$")]
    private static partial Regex SurumDeseni();

    public static string Klasor(AjanSecenekleri s) => Path.Combine(s.VeriKlasoruYolu(), "paketler");

    /// <summary>Sürüm deseni tutmazsa null döner; böylece yol klasör dışına çıkamaz.</summary>
    public static string? Yol(string klasor, string surum)
    {
        // Only digits and dots pass, so the name cannot hold path separators or "..".
        if (surum == null || !SurumDeseni().IsMatch(surum)) return null;
        return Path.Combine(klasor, Onek + surum + ".exe");
    }

    public static (string Surum, double Mb)? EnYeni(string klasor)
    {
        if (!Directory.Exists(klasor)) return null;
        // Ordering is by Version.Parse, so 1.10.0 comes before 1.9.0, which string order would get
        // wrong.
        return Directory.GetFiles(klasor, Onek + "*.exe")
            .Select(f => (Surum: Path.GetFileNameWithoutExtension(f)[Onek.Length..], Boyut: new FileInfo(f).Length))
            .Where(x => SurumDeseni().IsMatch(x.Surum))
            .OrderByDescending(x => Version.Parse(x.Surum))
            .Select(x => ((string, double)?)(x.Surum, Math.Round(x.Boyut / 1048576.0, 1)))
            .FirstOrDefault();
    }

    /// <summary>
    /// Paketi "Admin" yetkisiyle indirir; geçersiz sürümde ya da eksik dosyada 404 döner.
    /// </summary>
    public static void MapMusteriPaketi(this WebApplication app) =>
        app.MapGet("/dl/borctakip/{surum}", (string surum, AjanSecenekleri s) =>
        {
            var yol = Yol(Klasor(s), surum);
            return yol != null && File.Exists(yol)
                ? Results.File(yol, "application/vnd.microsoft.portable-executable", Path.GetFileName(yol), enableRangeProcessing: true)
                : Results.NotFound();
        }).RequireAuthorization("Admin");
}
