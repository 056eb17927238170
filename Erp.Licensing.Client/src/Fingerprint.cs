using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ObtaZa.Core.Api;
using ObtaZa.Core.Crypto;

namespace Erp.Licensing.Client;

/// <summary>Makine parmak izi: donanım parçaları ve onlardan türetilen tek değer.</summary>
/// <param name="Value">Parçaların kanonik JSON'unun SHA-256 özeti (küçük harf hex).</param>
/// <param name="Parts">Makine adı, işlemci ve ağ kartı parçaları.</param>
public sealed record FingerprintInfo(string Value, FingerprintParts Parts)
{
    /// <summary>Parçalardan parmak izini kurar.</summary>
    public static FingerprintInfo From(FingerprintParts parts) =>
        new(Convert.ToHexStringLower(SHA256.HashData(Canonical.Bytes(Canonical.Serialize(parts)))), parts);
}

/// <summary>Bu makinenin parmak izi (süreç başına bir kez hesaplanır).</summary>
public static class Fingerprint
{
    private static readonly Lazy<FingerprintInfo> Hesaplanan = new(() => FingerprintInfo.From(
        new FingerprintParts(Environment.MachineName, Islemci(), Mac())));

    /// <summary>Bu makinenin parmak izi.</summary>
    public static FingerprintInfo Current => Hesaplanan.Value;

    private static string Islemci()
    {
        var model = "";
        try
        {
            if (File.Exists("/proc/cpuinfo"))
                model = File.ReadLines("/proc/cpuinfo").FirstOrDefault(s => s.StartsWith("model name", StringComparison.Ordinal))
                    ?.Split(':', 2)[1].Trim() ?? "";
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        if (model.Length == 0)
            model = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";
        return $"{RuntimeInformation.ProcessArchitecture}|{Environment.ProcessorCount}|{model}";
    }

    private static string Mac()
    {
        try
        {
            // Sanal/geri döngü kartları dışında, ada göre ilk kartın fiziksel adresi.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Select(n => (n.Name, Adres: n.GetPhysicalAddress().ToString()))
                .Where(n => n.Adres.Length > 0 && n.Adres.Any(k => k != '0'))
                .OrderBy(n => n.Name, StringComparer.Ordinal)
                .Select(n => n.Adres)
                .FirstOrDefault() ?? "";
        }
        catch (NetworkInformationException)
        {
            return "";
        }
    }
}
