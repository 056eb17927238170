using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace Erp.Security;

/// <summary>Data Protection anahtar halkası: anahtarlar veri klasöründeki bir dizinde kalıcı tutulur, böylece korunmuş sırlar ve bağlantı dosyası yeniden başlatmadan sonra da çözülür.</summary>
public static class AnahtarHalkasi
{
    /// <summary>Anahtar dizinini oluşturur ve Data Protection'ı bu dizine ve verilen uygulama adına bağlar. Windows'ta anahtarlar ayrıca makine DPAPI'siyle şifrelenir.</summary>
    public static IDataProtectionBuilder HazirlaVeKur(IServiceCollection services, string anahtarKlasoru, string uygulamaAdi)
    {
        Directory.CreateDirectory(anahtarKlasoru);
        var b = services.AddDataProtection()
            .SetApplicationName(uygulamaAdi)
            .PersistKeysToFileSystem(new DirectoryInfo(anahtarKlasoru));
        if (OperatingSystem.IsWindows()) b.ProtectKeysWithDpapi(protectToLocalMachine: true);
        return b;
    }
}
