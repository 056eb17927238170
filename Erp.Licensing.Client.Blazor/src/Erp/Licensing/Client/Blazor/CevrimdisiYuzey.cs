using ObtaZa.Core.Api;

using Erp.Licensing.Client.Gate;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Erp.Licensing.Client.Blazor;

/// <summary>
/// Sayfalar ve bileşenler arasında paylaşılan durum: seçenekler ve çevrimdışı
/// belge deposu. Her sayfa bunları kendisi kurardı; tek yerde tutulunca
/// "kayıtlı belge" kavramı da tek kişilik olur — istek dosyasının yazıldığı
/// yerle ödenen dosyanın okunduğu yer farklı olamaz.
/// </summary>
public sealed class CevrimdisiYuzey
{
    public CevrimdisiYuzey(IServiceProvider sp)
    {
        ArgumentNullException.ThrowIfNull(sp);

        // Registered options take precedence; the configuration section is only a fallback when
        // none are registered.
        Secenekler = sp.GetService<ErpLicensingOptions>() ?? Oku(sp.GetService<IConfiguration>());

        // Depo kaydı zaten varsa aynısı kullanılır; yoksa dosya deposu kurulur.
        Depo = (sp.GetService<IOfflineStore>() ?? new FileOfflineStore(
            Secenekler,
            sp.GetService<ILogger<FileOfflineStore>>()));
    }

    public ErpLicensingOptions Secenekler { get; }

    public IOfflineStore Depo { get; }

    /// <summary>
    /// Geçerli (cihaz eşleşen) ödeme; yoksa ya da o cihaza ait değilse
    /// <see langword="null"/>. Lisans yazılımını denemek yalnızca diske
    /// erişir; kapı sunucuyla konuşmaya hiç gerek duymaz — sunucu yoksa bile
    /// çevrimdışı belgesi olan istemci açılır.
    /// </summary>
    public OfflinePayload? GecerliGovde()
    {
        try
        {
            var okunan = Depo.Read();
            // A stored document made for another device counts as absent, so it is never shown or
            // warned about.
            return okunan is not null && okunan.FingerprintMatches ? okunan.Payload : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Erişilemeyen/bozuk depo "ödeme yok" demek.
            return null;
        }
    }

    /// <summary>Gizli anahtar bu yüzeye hiçbir zaman girmez; depo yolu ve
    /// sürüm bilgisi yeterli.</summary>
    private static ErpLicensingOptions Oku(IConfiguration? cfg)
    {
        var s = new ErpLicensingOptions();
        if (cfg is not null)
        {
            cfg.GetSection("ErpLicensing").Bind(s);
        }
        // The key is always blanked after binding, so a configured value never reaches this
        // surface.
        s.ApiKey = "";
        return s;
    }
}
