/*
 * Inspects the update applier's local install without any network access. It checks for the
 * install folder, the applier executable and its settings file, then reads the time and the last
 * six non-empty lines of the newest applier log. IO and access errors while reading the log leave
 * the log fields empty, but the file-existence checks still run.
 */
using BorcTakip.Guncelleme;

namespace BorcTakip.App.Altyapi;

/// <summary>
/// Güncelleme uygulayıcısının yerel kurulumuna bakar — ağa çıkmaz.
/// Klasörü, uygulayıcıyı, ayar dosyasını ve son günlüğün son satırlarını okur.
/// </summary>
public sealed record GuncellemeDurumu(bool Kurulu, bool UygulayiciVar, bool AyarVar, string? SonGunluk, IReadOnlyList<string> SonSatirlar)
{
    public static async Task<GuncellemeDurumu> OkuAsync(CancellationToken ct = default)
    {
        var klasor = GuncelleyiciSabitleri.Klasor;
        // When the folder is missing, log reading is skipped and both existence checks below come
        // out false.
        bool kurulu = Directory.Exists(klasor);
        string? son = null;
        IReadOnlyList<string> satirlar = [];
        if (kurulu)
            try
            {
                // Günlükler logs klasörü varsa orada, yoksa kurulum klasöründe aranır.
                var gunlukKlasoru = new DirectoryInfo(Path.Combine(klasor, "logs"));
                var adayKlasor = gunlukKlasoru.Exists ? gunlukKlasoru : new DirectoryInfo(klasor);
                var g = adayKlasor.GetFiles("uygulayici-*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (g != null)
                {
                    son = g.LastWriteTime.ToString("dd.MM.yyyy HH:mm");
                    // FileShare.ReadWrite allows reading a log the applier still has open for
                    // writing.
                    using var fs = new FileStream(g.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var okuyucu = new StreamReader(fs);
                    // TrimEnd removes the '\r' of CRLF lines, blank lines are dropped, and fewer
                    // than six lines are returned if the log is shorter.
                    satirlar = (await okuyucu.ReadToEndAsync(ct)).Split('\n')
                        .Select(x => x.TrimEnd()).Where(x => x.Length > 0).TakeLast(6).ToList();
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        return new(kurulu, File.Exists(Path.Combine(klasor, "Erp.Update.Applier.exe")), File.Exists(Path.Combine(klasor, "ayarlar.json")), son, satirlar);
    }
}
