using System.IO.Compression;
using System.Security.Cryptography;
using Erp.Update.Client;
using Microsoft.Extensions.DependencyInjection;
using ObtaZa.Core.Api;

namespace Erp.Update.Applier;

/// <summary>
/// Paketin yolu: künye denetimi, indirme (boyut ve SHA-256 doğrulamasıyla) ve hazırlık klasörüne
/// açma. Her adım başarıda null, aksi halde sebep kodu döndürür (<c>bad_*</c> sebepleri sunucuya
/// bildirilir).
/// </summary>
public static class PaketAkisi
{
    /// <summary>Paket indirmesinin DI'daki istemci adı.</summary>
    public const string HttpClientName = "ErpUpdatePaket";

    /// <summary>Büyük paket yavaş hatta da inebilsin.</summary>
    private static readonly TimeSpan IndirmeZamanAsimi = TimeSpan.FromMinutes(30);

    /// <summary>İndirme istemcisini kaydeder; vekil ayarı güncelleme istemcisininkiyle aynıdır.</summary>
    public static IServiceCollection Kaydet(IServiceCollection hizmetler)
    {
        hizmetler.AddHttpClient(HttpClientName, http => http.Timeout = IndirmeZamanAsimi)
            .ConfigurePrimaryHttpMessageHandler(sp => VekilAyari.Handler(sp.GetRequiredService<ErpUpdateOptions>().Vekil));
        return hizmetler;
    }

    /// <summary>İmzası doğrulanmış künyenin paket alanları kullanılabilir mi.</summary>
    public static string? KunyeSebebi(UpdatePayload kunye)
    {
        ArgumentNullException.ThrowIfNull(kunye);
        if (!VersionSort.TryCompute(kunye.Version, out _)) return "bad_version: " + kunye.Version;
        if (kunye.Package is null
            || !Uri.TryCreate(kunye.Package.Url, UriKind.Absolute, out var adres) || adres.Scheme is not ("http" or "https"))
            return "bad_url: " + kunye.Package?.Url;
        if (kunye.Package.Sha256 is not { Length: 64 } ozet || !ozet.All(Uri.IsHexDigit)) return "bad_sha256: " + kunye.Package.Sha256;
        if (kunye.Package.Size <= 0) return "bad_size: " + kunye.Package.Size;
        return null;
    }

    /// <summary>
    /// Paketi <paramref name="zip"/> dosyasına indirir; boyut künyedekini aşarsa indirme kesilir,
    /// sonunda boyut ve SHA-256 künyeyle karşılaştırılır.
    /// </summary>
    public static async Task<string?> IndirAsync(HttpClient http, UpdatePackage paket, string zip, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        long boyut = 0;
        byte[] ozet;
        try
        {
            using var yanit = await http.GetAsync(paket.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!yanit.IsSuccessStatusCode) return $"download_failed: http {(int)yanit.StatusCode}";
            await using var kaynak = await yanit.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var dosya = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var tampon = new byte[81920];
            int okunan;
            while ((okunan = await kaynak.ReadAsync(tampon, ct).ConfigureAwait(false)) > 0)
            {
                boyut += okunan;
                if (boyut > paket.Size) return $"bad_size: {paket.Size} bayt beklenirken daha fazlası geldi";
                hash.AppendData(tampon, 0, okunan);
                await dosya.WriteAsync(tampon.AsMemory(0, okunan), ct).ConfigureAwait(false);
            }
            ozet = hash.GetHashAndReset();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            return "download_failed: " + ex.Message;
        }
        if (boyut != paket.Size) return $"bad_size: {paket.Size} bayt beklenirken {boyut} geldi";
        if (!string.Equals(Convert.ToHexString(ozet), paket.Sha256, StringComparison.OrdinalIgnoreCase))
            return "bad_sha256: indirilen paketin özeti künyedekiyle uyuşmuyor";
        return null;
    }

    /// <summary>
    /// Paketi boş <paramref name="klasor"/>'e açar; içinde uygulama dosyası
    /// (<paramref name="uygulamaExe"/>) yoksa paket kurulumu silip geçmesin diye reddedilir.
    /// </summary>
    public static string? Ac(string zip, string klasor, string uygulamaExe)
    {
        try
        {
            if (Directory.Exists(klasor)) Directory.Delete(klasor, recursive: true);
            // Klasör dışına yazan girdi (../) IOException ile reddedilir.
            ZipFile.ExtractToDirectory(zip, klasor);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return "extract_failed: " + ex.Message;
        }
        return File.Exists(Path.Combine(klasor, uygulamaExe)) ? null : "package_missing_exe: " + uygulamaExe;
    }
}
