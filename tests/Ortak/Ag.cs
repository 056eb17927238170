using System.Net;
using System.Net.Sockets;

namespace BorcTakip.Tests.Ortak;

/// <summary>Testlerin kendi sunucuları için 127.0.0.1'de boş bir TCP portu.</summary>
public static class Ag
{
    public static int BosPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }
}
