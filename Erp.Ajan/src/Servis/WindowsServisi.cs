/*
 * Controls a Windows service by running sc.exe with query, start or stop plus the service name,
 * capturing the exit code and the combined output. Durum treats exit code 1060 as a missing
 * service and otherwise parses the output text. Baslat and Durdur turn exit codes into a success
 * flag and a Turkish message. A failure to launch the process becomes code -1 carrying the
 * exception message.
 */
using System.Diagnostics;

namespace Erp.Ajan.Servis;

/// <summary>Windows Servisi kontrolü <c>sc.exe</c> üzerinden: durum sorgulama,
/// başlatma, durdurma.</summary>
public sealed class WindowsServisi
{
    public WindowsServisi(string servisAdi) => Ad = servisAdi;

    public string Ad { get; }

    public ServisDurumu Durum()
    {
        var (kod, cikti) = Sc("query", Ad);
        if (kod == 1060) return ServisDurumu.Yok;       // ERROR_SERVICE_DOES_NOT_EXIST
        return DurumCoz(cikti);
    }

    public (bool Tamam, string Mesaj) Baslat() => Sonuc(Sc("start", Ad));
    public (bool Tamam, string Mesaj) Durdur() => Sonuc(Sc("stop", Ad));

    /// <summary>
    /// The state words are tested in the order RUNNING, STOPPED, START_PENDING, STOP_PENDING; the
    /// first one found wins, and output with none of them gives Bilinmiyor.
    /// </summary>
    internal static ServisDurumu DurumCoz(string cikti) => !cikti.Contains("RUNNING", StringComparison.Ordinal)
            ? !cikti.Contains("STOPPED", StringComparison.Ordinal)
                ? !cikti.Contains("START_PENDING", StringComparison.Ordinal)
                    ? !cikti.Contains("STOP_PENDING", StringComparison.Ordinal)
                        ? ServisDurumu.Bilinmiyor
                        : ServisDurumu.Durduruluyor
                    : ServisDurumu.Baslatiliyor
                : ServisDurumu.Durdu
            : ServisDurumu.Calisiyor;

    /// <summary>
    /// Already running (1056) and already stopped (1062) count as success, so repeated start or
    /// stop calls report Tamam=true. Any other code, including -1, returns the trimmed output as
    /// the message.
    /// </summary>
    private static (bool Tamam, string Mesaj) Sonuc((int Kod, string Cikti) r) => r.Kod switch
    {
        0 => (true, "Tamam"),
        5 => (false, "Yetki yok: bu işlem yönetici hakkı ister."),
        1056 => (true, "Servis zaten çalışıyor."),
        1062 => (true, "Servis zaten durmuş."),
        1060 => (false, "Servis kurulu değil."),
        _ => (false, r.Cikti.Trim())
    };

    private static (int Kod, string Cikti) Sc(params string[] arg)
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var a in arg) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Standard output is read to its end first, then standard error; the two are
            // concatenated so that both DurumCoz and Sonuc see text from either stream.
            string cikti = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(15_000);
            return (p.ExitCode, cikti);
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }
}
