/*
 * Checks TCP ports against the machine's active TCP listeners and finds the next port nobody is
 * listening on.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Erp.Ajan.Servis;

/// <summary>Port yardımcıları: port dolu mu, sıradaki boş port.</summary>
public static class PortKontrol
{
    public static bool Dolu(int port) => IPGlobalProperties.GetIPGlobalProperties()
        .GetActiveTcpListeners().Any(e => e.Port == port);

    /// <summary>
    /// Scans bas through ust inclusive and re-queries the listeners for each port; e.g. with 5000
    /// and 5001 in use, bas 5000 returns 5002. It throws when every port is taken or bas exceeds
    /// ust.
    /// </summary>
    public static int IlkBos(int bas, int ust = 65000)
    {
        for (int p = bas; p <= ust; p++)
            if (!Dolu(p)) return p;
        throw new InvalidOperationException("Boş port bulunamadı.");
    }

    /// <summary>Adres loopback mi.</summary>
    public static bool YerelMi(IPAddress? a) => a is not null && IPAddress.IsLoopback(a);
}
