/*
 * Helpers for tests that run their own HTTP servers: BosPort finds a free loopback port, and
 * SunucuBaslatAsync starts a WebApplication on it with in-memory settings and the endpoints the
 * test maps.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BorcTakip.Tests.Ortak;

/// <summary>Testlerin kendi sunucuları için 127.0.0.1'de boş bir TCP portu.</summary>
public static class Ag
{
    public static int BosPort()
    {
        // Port 0 lets the OS choose; the listener is stopped before returning, so the port is only
        // known to be free at that moment.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    /// <summary>Testin kendi sunucusunu (stand-in uç noktaları) verilen adreste, verilen ayarlarla başlatır.</summary>
    public static async Task<WebApplication> SunucuBaslatAsync(string adres, Dictionary<string, string?> ayarlar,
        Action<WebApplication> uclar, Action<WebApplicationBuilder>? hazirla = null)
    {
        var b = WebApplication.CreateBuilder();
        b.WebHost.UseUrls(adres);
        b.Logging.ClearProviders();
        b.Configuration.AddInMemoryCollection(ayarlar);
        // The hook runs before Build so it can add services; the endpoints are mapped after Build,
        // and StartAsync returns once the server is listening.
        hazirla?.Invoke(b);
        var app = b.Build();
        uclar(app);
        await app.StartAsync();
        return app;
    }
}
