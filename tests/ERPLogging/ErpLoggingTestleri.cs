/*
 * Tests the logging pipeline: host registration with file and upload sinks, correlation scopes
 * under parallel tasks, file rollover, and spooling of failed uploads. InitializeAsync starts a
 * small real HTTP server whose batch endpoint queues received JSON in _gelen, or answers with
 * _durum when that is not 200, so a test can simulate an outage by changing the field. xUnit
 * builds a new instance per test, so each test gets its own temp folder and server, both removed
 * in DisposeAsync. Bekle polls because uploads happen on a background flush.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ERP.Logging;
using ERP.Logging.DependencyInjection;
using ERP.Logging.Enrichers;
using ERP.Logging.Sinks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xunit;

namespace BorcTakip.Tests.ERPLogging;

public class ErpLoggingTestleri : IAsyncLifetime
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("erp-log-").FullName;
    private readonly ConcurrentQueue<JsonElement> _gelen = new();
    /// <summary>
    /// Read by the request handler on server threads and set by the test thread.
    /// </summary>
    private int _durum = 200;
    private WebApplication _sunucu = null!;
    private string _adres = "";

    public async Task InitializeAsync()
    {
        // Testin kendi yükleme uç noktası: gelen batch'leri saklar, _durum ile hata verdirilebilir.
        var b = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose a free port; the real address is read from Urls after start.
        b.WebHost.UseUrls("http://127.0.0.1:0");
        _sunucu = b.Build();
        _sunucu.MapPost("/api/logs/batch", async (HttpRequest r) =>
        {
            // The body is read before the status check, so failing requests are consumed too.
            var govde = await JsonSerializer.DeserializeAsync<JsonElement>(r.Body);
            if (_durum != 200) return Results.StatusCode(_durum);
            _gelen.Enqueue(govde);
            return Results.Ok();
        });
        await _sunucu.StartAsync();
        _adres = _sunucu.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await _sunucu.DisposeAsync();
        Directory.Delete(_klasor, true);
    }

    private static async Task Bekle(Func<bool> kosul)
    {
        // Up to 100 tries at 100 ms, about ten seconds; the final assert re-evaluates the
        // condition.
        for (var i = 0; i < 100 && !kosul(); i++) await Task.Delay(100);
        Assert.True(kosul());
    }

    /// <summary>
    /// Flattens every received batch's "batch" array into its "message" strings, in arrival order.
    /// </summary>
    private IEnumerable<string> Mesajlar() =>
        _gelen.SelectMany(g => g.GetProperty("batch").EnumerateArray()).Select(e => e.GetProperty("message").GetString()!);

    [Fact]
    public async Task AddErpLogging_olaylari_dosyaya_ve_buluta_zenginlestirip_yazar()
    {
        var hb = Host.CreateApplicationBuilder();
        // Removes the default providers so only those added afterwards receive events.
        hb.Logging.ClearProviders();
        hb.Services.Configure<CloudUploadSinkOptions>(o =>
        {
            o.CloudBaseUrl = _adres; o.SpoolDirectory = Path.Combine(_klasor, "spool"); o.AgentId = "ajan1"; o.FlushIntervalSeconds = 1;
        });
        // The "Gurultu" rule at Error is expected to silence the Warning from "Gurultu.Alt", and
        // the Debug message is also absent, which leaves exactly one line.
        hb.Services.AddErpLogging(o => o.CategoryLevels["Gurultu"] = LogLevel.Error, l => l
            .AddRollingFileSink(o => { o.DirectoryPath = Path.Combine(_klasor, "log"); o.FileNamePrefix = "t"; })
            .AddCloudUploadSink());
        using (var host = hb.Build())
        {
            await host.StartAsync();
            var fabrika = host.Services.GetRequiredService<ILoggerFactory>();
            using (CorrelationContext.BeginScope("kor-1"))
            using (fabrika.CreateLogger("Is").BeginScope("Siparis 42"))
            {
                fabrika.CreateLogger("Is").LogInformation("Kayit {Sira} islendi", 3);
                fabrika.CreateLogger("Gurultu.Alt").LogWarning("gizli");
                fabrika.CreateLogger("Is").LogDebug("ayrinti");
            }
            // The host is stopped and disposed before reading, so the file and upload are expected
            // to be complete.
            await host.StopAsync();
        }

        // TrimStart removes a possible UTF-8 byte order mark before parsing.
        var satir = JsonDocument.Parse(File.ReadAllLines(Directory.GetFiles(Path.Combine(_klasor, "log")).Single()).Single().TrimStart('\uFEFF')).RootElement;
        Assert.Equal("Kayit 3 islendi", satir.GetProperty("msg").GetString());
        Assert.Equal("kor-1", satir.GetProperty("props").GetProperty("correlationId").GetString());
        Assert.Equal(3, satir.GetProperty("props").GetProperty("Sira").GetInt32());
        Assert.Equal("Siparis 42", satir.GetProperty("scopes")[0].GetString());

        Assert.Equal(["Kayit 3 islendi"], Mesajlar());
        Assert.Equal("ajan1", _gelen.Single().GetProperty("agent").GetString());
    }

    [Fact]
    public async Task Korelasyon_kapsami_paralel_islerde_ayri_kalir()
    {
        using (CorrelationContext.BeginScope("istek"))
        {
            // The barrier holds both tasks inside their own scopes at the same moment, so a value
            // shared across threads would show the same id twice.
            using var ikisiBasladi = new Barrier(2);
            var gorulen = await Task.WhenAll(new[] { "is-1", "is-2" }.Select(id => Task.Run(() =>
            {
                using (CorrelationContext.BeginScope(id))
                {
                    ikisiBasladi.SignalAndWait();
                    return CorrelationContext.Current;
                }
            })));
            // WhenAll keeps input order, giving "is-1 is-2".
            Assert.Equal("is-1 is-2", string.Join(' ', gorulen));
            Assert.Equal("istek", CorrelationContext.Current);
        }
        Assert.Null(CorrelationContext.Current);
    }

    [Fact]
    public async Task Dosya_boyut_asinca_yeni_dosyaya_gecer_eskiler_silinir()
    {
        // Each message is "satir N" plus 60 characters, so a 300-byte file fills after a few
        // events and only the newest two files may remain.
        var sink = new RollingFileSink(Options.Create(new RollingFileSinkOptions
        {
            DirectoryPath = _klasor, FileNamePrefix = "r", MaxFileSizeBytes = 300, MaxFileCount = 2, UseJsonLines = false,
        }));
        for (var i = 0; i < 12; i++)
        {
            await sink.WriteAsync(new ErpLogEvent
            {
                Timestamp = DateTimeOffset.UtcNow, Level = LogLevel.Information, Category = "C", EventId = default,
                Message = "satir " + i + new string('x', 60),
            }, default);
            await Task.Delay(5);
        }
        // Disposing closes the current file so it can be read.
        await sink.DisposeAsync();

        var dosyalar = Directory.GetFiles(_klasor).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(2, dosyalar.Length);
        Assert.All(dosyalar, d => Assert.Matches(@"^r-\d{8}-\d{3}\.log$", d));
        var icerik = string.Concat(dosyalar.Select(d => File.ReadAllText(Path.Combine(_klasor, d!))));
        Assert.Contains("satir 11", icerik);
        // Absence of "satir 0" shows the oldest file was deleted.
        Assert.DoesNotContain("satir 0", icerik);
    }

    [Fact]
    public async Task Gonderilemeyen_batch_spool_edilir_sunucu_donunce_yeniden_gonderilir()
    {
        var spool = Path.Combine(_klasor, "spool");
        // Set before the sink exists so the first flush is refused.
        _durum = 503;
        await using var sink = new CloudUploadSink(Options.Create(new CloudUploadSinkOptions
        {
            CloudBaseUrl = _adres, SpoolDirectory = spool, FlushIntervalSeconds = 1,
        }));
        ErpLogEvent Olay(string m) => new()
        {
            Timestamp = DateTimeOffset.UtcNow, Level = LogLevel.Warning, Category = "C", EventId = new EventId(5, "E"), Message = m,
        };

        await sink.WriteAsync(Olay("ilk"), default);
        // The refused batch is expected to land as one spool file.
        await Bekle(() => Directory.GetFiles(spool).Length == 1);
        Assert.Empty(_gelen);

        _durum = 200;
        await sink.WriteAsync(Olay("ikinci"), default);
        await Bekle(() => _gelen.Count == 2);
        // The spooled batch is resent before the new one, so its message comes first.
        Assert.Equal(["ilk", "ikinci"], Mesajlar());
        Assert.Empty(Directory.GetFiles(spool));
    }
}
