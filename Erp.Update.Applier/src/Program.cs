using Erp.Licensing.Client;
using Erp.Update.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;

namespace Erp.Update.Applier;

/// <summary>
/// <c>Erp.Update.Applier</c> giriş noktası. Hafif görev konağı olarak çalışır.
/// </summary>
/// <remarks>
/// Çıkış kodları, uygulayıcıyı çağıran Inno adımıyla yapılan sözleşmedir: o
/// adım kodların tamamını ayrı ayrı dallandırır; bir kod eklendiğinde o adımın
/// da birlikte güncellenmesi gerekir.
/// </remarks>
internal static class Program
{
    /// <summary>Ayar dosyasının yolunu veren ortam değişkeni.</summary>
    private const string AyarOrtamDegiskeni = "ERPUPDATE_AYAR";

    /// <summary>
    /// Default file name, used only when neither --ayar nor the environment variable gives a path;
    /// it resolves against the exe folder.
    /// </summary>
    private const string AyarDosyasi = "ayarlar.json";

    /// <summary>
    /// Exit codes 0-7 are the installer contract; both no-op and applied map to 0, so the installer
    /// cannot tell them apart by code.
    /// </summary>
    private const int CikisTamam = 0;
    private const int CikisYapilandirma = 1;
    private const int CikisBaskaOrnek = 2;
    private const int CikisDeployManaged = 3;
    private const int CikisGeriAlindi = 4;
    private const int CikisGeriAlmaBasarisiz = 5;
    private const int CikisKimlikYok = 6;
    private const int CikisHata = 7;

    private static async Task<int> Main(string[] args)
    {
        // Çalışma klasörü exe klasörüdür; göreli ayar yolu buna dayanır
        // (AyarYolu) ve Inno adımıyla kısa yoldan çağrılırken de doğru yere bakmalı.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        // Done before anything writes, so the Turkish text in error lines below is not garbled on
        // the console.
        KonsolunuUtf8Yap();

        var ayarYolu = AyarYolu(args);
        // The logger is not built yet here, so configuration failures go to standard error only.
        if (!File.Exists(ayarYolu))
        {
            Console.Error.WriteLine($"Ayar dosyası bulunamadı: {ayarYolu}");
            return CikisYapilandirma;
        }

        IConfigurationRoot yapilandirma;
        var ayar    = new UygulayiciAyarlari();
        try
        {
            // optional false makes a file that vanished after the existence check throw instead of
            // binding empty defaults.
            yapilandirma = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile(ayarYolu, optional: false, reloadOnChange: false)
                .Build();
            yapilandirma.GetSection("Uygulayici").Bind(ayar);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
                                   or InvalidOperationException)
        {
            Console.Error.WriteLine($"Ayar dosyası okunamadı ({ayarYolu}): {ex.Message}");
            return CikisYapilandirma;
        }

        // The logger needs the bound settings for its folder, so it is built only after binding
        // and before validation; validation errors are then logged.
        Log.Logger = GunlukKur(ayar);
        try
        {
            ayar.Dogrula();

            // Eş zamanlı iki koşu (elle çift tetik, yarışan görev) aynı anda
            // uygulasa birbirinin dosyalarını ezer ya da sonuç dosyalarını
            // yarıştırır. Makine genelinde tek sıra: ikinci koşu hiç dokunmadan
            // çıkar. Ayar Dogrula'dan sonra — kilit adı servis adına bağlı.
            using var kilit = new SureclerArasiKilit(ayar.ServisAdi);
            // Only a real collision returns false; on an unsupported or denied platform the lock
            // reports taken and the run continues.
            if (!kilit.Alindi)
            {
                Log.Warning(
                    "Aynı kurulum için başka bir uygulayıcı koşusu sürüyor; bu koşu atlandı.");
                return CikisBaskaOrnek;
            }

            using var iptal = new CancellationTokenSource();
            Console.CancelKeyPress += (_, olay) =>
            {
                // Cancelling the event keeps the process alive so the token can unwind the run and
                // the finally block can still flush the log.
                olay.Cancel = true;
                iptal.Cancel();
            };

            // Vekil (proxy) ayarı burada yalnız günlükte özetlenir.
            var vekil = new VekilAyari();
            // Bound from a separate section than the one AddErpUpdate reads; it is used here only
            // for the summary line.
            yapilandirma.GetSection("ErpUpdate:Vekil").Bind(vekil);
            Log.Information("Çıkış yolu: {Vekil}", vekil.Ozet);

            var hizmetler = new ServiceCollection();
            // dispose false keeps the static logger alive after the provider is disposed, so the
            // flush in finally still has a target.
            hizmetler.AddLogging(b => b.AddSerilog(Log.Logger, dispose: false));
            hizmetler.AddErpUpdate(yapilandirma, "ErpUpdate");
            hizmetler.AddSingleton(ayar);
            hizmetler.AddSingleton<IServisDenetimi, ServisDenetimi>();
            PaketAkisi.Kaydet(hizmetler);
            hizmetler.AddSingleton<Uygulayici>();

            await using var saglayici = hizmetler.BuildServiceProvider();
            var uygulayici = saglayici.GetRequiredService<Uygulayici>();
            var sonuc = await uygulayici.CalistirAsync(iptal.Token).ConfigureAwait(false);
            Log.Information("Uygulayıcı sonucu: {Sonuc}", sonuc);

            // Any result not listed in Kod maps to the generic error code 7.
            return Kod(sonuc);
        }
        catch (LicenseConfigurationException ex)
        {
            Log.Error("Yapılandırma hatası: {Hata}", ex.Message);
            return CikisYapilandirma;
        }
        catch (OperationCanceledException)
        {
            Log.Warning("Uygulayıcı iptal edildi.");
            // Cancellation is reported as the generic error, not as success or rollback.
            return CikisHata;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Uygulayıcı beklenmeyen bir hatayla durdu.");
            return CikisHata;
        }
        finally
        {
            // Runs on every exit path, including the early "another instance" return, so buffered
            // file writes are not lost.
            await Log.CloseAndFlushAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Sonuç → çıkış kodu (Inno sözleşmesi).</summary>
    private static int Kod(UygulamaSonucu sonuc) => sonuc switch
    {
        UygulamaSonucu.YapilacakYok      => CikisTamam,
        UygulamaSonucu.Uygulandi         => CikisTamam,
        UygulamaSonucu.AtlandiDeployManaged => CikisDeployManaged,
        UygulamaSonucu.GeriAlindi        => CikisGeriAlindi,
        UygulamaSonucu.GeriAlmaBasarisiz => CikisGeriAlmaBasarisiz,
        UygulamaSonucu.KimlikYok         => CikisKimlikYok,
        _                                => CikisHata,
    };

    /// <summary>
    /// Precedence: --ayar argument, then the ERPUPDATE_AYAR variable, then ayarlar.json beside the
    /// exe.
    /// </summary>
    private static string AyarYolu(string[] args)
    {
        // Stops one short of the end so args[i + 1] always exists; a trailing "--ayar" with no
        // value is ignored.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "--ayar", StringComparison.OrdinalIgnoreCase))
                return Path.GetFullPath(args[i + 1]);
        }

        var ortam = Environment.GetEnvironmentVariable(AyarOrtamDegiskeni);
        if (!string.IsNullOrWhiteSpace(ortam)) return Path.GetFullPath(ortam);

        return Path.Combine(AppContext.BaseDirectory, AyarDosyasi);
    }

    /// <summary>Konsol + günlük dönen dosya. Günlük klasörü ayardaki
    /// çalışma klasörüne göre çözülür.</summary>
    private static ILogger GunlukKur(UygulayiciAyarlari ayarlar)
    {
        // The trailing "-" lets the rolling sink insert the date, e.g. uygulayici-20240101.log.
        var gunlukKlasoru = Path.Combine(
            ayarlar.CalismaKlasoruCoz(AppContext.BaseDirectory), "logs", "uygulayici-.log");

        var yapilandirma = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");

        try
        {
            // The sink may not create the folder itself, and a failure here must be caught so the
            // console sink alone remains.
            Directory.CreateDirectory(Path.GetDirectoryName(gunlukKlasoru)!);
            yapilandirma = yapilandirma.WriteTo.File(
                gunlukKlasoru,
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1073741824,
                rollOnFileSizeLimit: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: 30);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Günlük dosyası açılamıyorsa konsol yine de çalışır; asıl işi bu durdurmaz.
            Console.Error.WriteLine($"Günlük dosyası açılamadı ({gunlukKlasoru}): {ex.Message}");
        }

        return yapilandirma.CreateLogger();
    }

    private static void KonsolunuUtf8Yap()
    {
        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch (IOException)
        {
            // Konsol bağlı değilken (zamanlanmış görev) kodlama ayarlanamaz.
        }
        catch (System.Security.SecurityException)
        {
            // Yetki yok — sessizce devam.
        }
    }
}
