using System.Diagnostics;
using System.Text;

namespace Erp.Update.Applier;

/// <summary>Dış komut çağrısının sonucu: çıkış kodu ve birleşik çıktı
/// (standart çıktı, ardından hata akışı).</summary>
public readonly record struct SurecSonucu(int Kod, string Cikti);

/// <summary>Harici bir yürütücü başlatır, iki akışın çıktısını belleğe
/// toplar, süre aşımında süreç ağacını öldürür. Başlatılamama ve zaman aşımı
/// eksi kodlarla <see cref="SurecSonucu"/> olarak döner.</summary>
public static class SurecKosucu
{
    /// <summary>
    /// Verilen yürütücüyü verilen argüman listesiyle, verilen süre aşımıyla
    /// çalıştırır.
    /// </summary>
    public static SurecSonucu Calistir(string dosya, IEnumerable<string> argumanlar, TimeSpan zamanAsimi)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dosya);
        ArgumentNullException.ThrowIfNull(argumanlar);

        var bilgi = new ProcessStartInfo(dosya)
        {
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
        };
        foreach (var a in argumanlar) bilgi.ArgumentList.Add(a);

        try
        {
            using var surec  = Process.Start(bilgi);
            if (surec is null)
                return new SurecSonucu(-1, "Süreç başlatılamadı: " + dosya);

            // Both streams are read concurrently before waiting; reading one after exit could
            // deadlock when the other's pipe buffer fills.
            var ciktiGorevi = surec.StandardOutput.ReadToEndAsync();
            var hataGorevi  = surec.StandardError.ReadToEndAsync();
            // The timeout is clamped to 1000 ms .. int.MaxValue, so zero or negative values still
            // wait one second.
            if (!surec.WaitForExit(
                    (int)Math.Clamp(zamanAsimi.TotalMilliseconds, 1000,
                                    int.MaxValue)))
            {
                try { surec.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                catch (SystemException) { }
                // -2 marks a timeout, distinct from -1 for a start failure; neither is a real sc
                // exit code.
                return new SurecSonucu(-2,
                    "Süreç zaman aşımına uğradı: " + dosya);
            }

            // The parameterless wait also blocks until the redirected streams reach end of file,
            // so the read tasks below complete.
            surec.WaitForExit(); // Yönlendirilen akışların da tamamen kapanmasını bekle.
            var cikti = new StringBuilder();
            cikti.Append(ciktiGorevi.GetAwaiter().GetResult());
            // A newline separates standard output from standard error even when either is empty.
            cikti.Append('\n');
            cikti.Append(hataGorevi.GetAwaiter().GetResult());
            return new SurecSonucu(surec.ExitCode, cikti.ToString());
        }
        catch (System.ComponentModel.Win32Exception hata)
        {
            // Başlatma hatası ("dosya bulunamadı" gibi): -1 ve hata metni.
            return new SurecSonucu(-1, hata.Message);
        }
        catch (InvalidOperationException hata)
        {
            // Süreç başlatılamadı ya da durumu okunamadı: -1 ve hata metni.
            return new SurecSonucu(-1, hata.Message);
        }
    }
}
