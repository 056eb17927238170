using Erp.Ajan.Ayarlar;
using Erp.Ajan.Calisma;
using Erp.Ajan.Eposta;
using Erp.Ajan.Guncelleme;
using Erp.Ajan.Isler;
using Erp.Ajan.Lisans;
using Erp.Ajan.Veri;
using Erp.Licensing.Client;
using Erp.Licensing.Client.Gate;
using Erp.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Erp.Ajan;

public static class AjanServisKaydi
{
    /// <summary>Ürünün ajanını kurar: seçenekleri doğrular, veri dizinini oluşturur; Windows Hizmeti, Serilog günlüğü, anahtar halkası, ayar/çalışma/e-posta depoları, şema kurucu, zamanlayıcı, lisans ve güncelleyici kayıtlarını ekler. Geçersiz seçeneklerde <see cref="InvalidOperationException"/> fırlatır.</summary>
    public static AjanSecenekleri AddErpAjan(this WebApplicationBuilder builder, Action<AjanSecenekleri> yapilandir)
    {
        var s = new AjanSecenekleri();
        yapilandir(s);
        var hatalar = s.Hatalar();
        if (hatalar.Count > 0) throw new InvalidOperationException("AjanSecenekleri geçersiz: " + string.Join(" ", hatalar));

        // Veri dizini önce oluşturulur — dosya günlüğü ve anahtar deposu burada.
        string kok = s.VeriKlasoruYolu();
        Directory.CreateDirectory(kok);

        builder.Host.UseWindowsService(o => o.ServiceName = s.ServisAdi);

        builder.Host.UseSerilog((b, lc) => GunlukYapilandir(lc, b.Configuration, s), writeToProviders: false, preserveStaticLogger: false);

        AnahtarHalkasi.HazirlaVeKur(builder.Services, Path.Combine(kok, "keys"), "ERP." + s.UrunKodu);

        var sv = builder.Services;
        sv.AddSingleton(s); // AjanSecenekleri
        sv.AddSingleton<DosyaAjanBaglanti>();
        sv.AddSingleton<IAjanBaglanti>(sp => sp.GetRequiredService<DosyaAjanBaglanti>());
        sv.AddSingleton<AjanSql>();
        sv.AddSingleton<IAyarDeposu, SqlAyarDeposu>();
        sv.AddSingleton<ISirKoruyucu, DataProtectionSirKoruyucu>();
        sv.AddSingleton<AjanAyarlari>();
        sv.AddSingleton<ICalismaDeposu, SqlCalismaDeposu>();
        sv.AddSingleton<IEpostaDefteri, SqlEpostaDefteri>();
        sv.AddSingleton<CalismaArsivi>();
        sv.AddSingleton<IEpostaGonderici, EpostaGonderici>();
        sv.AddSingleton<EpostaRaporlayici>();
        sv.AddSingleton<AjanCalistirici>();
        sv.AddSingleton<AjanSemaKurucu>();
        sv.AddHostedService(sp => sp.GetRequiredService<AjanSemaKurucu>());
        sv.AddSingleton<AjanZamanlayici>(); // görev zamanlayıcı — hem tekil hem barındırılan hizmet.
        sv.AddHostedService(sp => sp.GetRequiredService<AjanZamanlayici>());
        sv.AddSingleton(TimeProvider.System);

        // LİSANS: geliştirmede (Ajan:Lisans:Gelistirme) sabit lisans; aksi halde lisans istemcisi.
        if (builder.Environment.IsDevelopment() && builder.Configuration.GetValue<bool>("Ajan:Lisans:Gelistirme"))
        {
            var moduller = builder.Configuration.GetSection("Ajan:Lisans:Moduller").Get<string[]>() ?? Array.Empty<string>();
            sv.AddSingleton<IAjanLisans>(new SabitLisans(moduller, "Gelistirme"));
            sv.AddSingleton<IAjanKurulumKaydi, KapaliKurulumKaydi>();
        }
        else
        {
            sv.AddSingleton<ObtaZaAjanLisans>();
            sv.AddSingleton<IAjanLisans>(sp => sp.GetRequiredService<ObtaZaAjanLisans>());
            sv.AddSingleton<IAjanKurulumKaydi>(sp => sp.GetRequiredService<ObtaZaAjanLisans>());
            sv.AddSingleton<IAjanLisansOlaylari>(sp => sp.GetRequiredService<ObtaZaAjanLisans>());
            sv.TryAddSingleton<ErpLicensingOptions>(sp => sp.GetRequiredService<ObtaZaAjanLisans>().EkranSecenekleri);
            sv.TryAddSingleton<IOfflineStore>(sp => sp.GetRequiredService<ObtaZaAjanLisans>().CevrimdisiDepo);
        }

        // GÜNCELLEYİCİ: ayar yazıcısı; otomatik güncelleyici açıksa başlatıcı da eklenir.
        sv.AddSingleton<GuncelleyiciAyarYazici>();
        if (s.OtomatikGuncelleyici) sv.AddHostedService<GuncelleyiciAyarBaslatici>();
        return s;
    }

    /// <summary>Güncelleyici ayar yazıcısını ve bağımlılıklarını (kayıtlı değilse) ekler; <paramref name="baslatici"/> ve <c>OtomatikGuncelleyici</c> açıksa başlatıcıyı barındırılan hizmet olarak ekler.</summary>
    public static IServiceCollection AddAjanGuncelleyici(this IServiceCollection sv, AjanSecenekleri s, bool baslatici = true)
    {
        sv.TryAddSingleton(s);
        sv.TryAddSingleton<AjanSql>();
        sv.TryAddSingleton<AjanAyarlari>();
        sv.TryAddSingleton(TimeProvider.System);
        sv.TryAddSingleton<GuncelleyiciAyarYazici>();
        if (baslatici && s.OtomatikGuncelleyici) sv.AddHostedService<GuncelleyiciAyarBaslatici>();
        return sv;
    }

    /// <summary>Ürün işini (<see cref="IAjanIsi"/>) hem kendi tipiyle hem <see cref="IAjanIsi"/> olarak tekil kaydeder.</summary>
    public static IServiceCollection AddAjanIsi<T>(this IServiceCollection sv) where T : class, IAjanIsi
    {
        sv.AddSingleton<T>();
        sv.AddSingleton<IAjanIsi>(sp => sp.GetRequiredService<T>());
        return sv;
    }

    /// <summary>Ürünün ek şema betiğini kaydeder; <see cref="AjanSemaKurucu"/> Ajan şemasıyla birlikte kurar.</summary>
    public static IServiceCollection AddAjanSemasi(this IServiceCollection sv, string betik) => sv.AddSingleton(new AjanEkSema(betik));

    /// <summary>Ajanın günlüğü — konsola ve veri kökü altındaki <c>logs</c> klasörüne (günlük döner, 31 dosya saklanır) yazar.</summary>
    public static LoggerConfiguration GunlukYapilandir(LoggerConfiguration lc, IConfiguration cfg, AjanSecenekleri s) =>
        lc.MinimumLevel.Information().MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Warning)
          .ReadFrom.Configuration(cfg)
          .Enrich.FromLogContext()
          .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
          .WriteTo.File(Path.Combine(s.VeriKlasoruYolu(), "logs", s.UrunKodu.ToLowerInvariant() + "-.log"),
              rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31, fileSizeLimitBytes: 1_073_741_824,
              shared: true,
              outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
}
