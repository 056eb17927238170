using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Erp.Update.Applier;

/// <summary>
/// <c>sc query</c> çıktısını ayrıştırır. Önce İngilizce durum adlı satır aranır;
/// bulunmazsa yerelleştirilmiş çıktıdaki sayısal durum alanına bakılır.
/// </summary>
public static partial class ServisDurumAyristirma
{
    /// <summary><c>sc</c>'nin "servis yok" çıkış kodu (FAILED 1060).</summary>
    public const int ServisYokKodu = 1060;

    /// <summary>
    /// Matches lines like "STATE : 4  RUNNING"; the 2000 ms timeout bounds matching on unexpected
    /// output.
    /// </summary>
    [GeneratedRegex(
        @"\b(?<k>[1-7])\s+(?:STOPPED|START_PENDING|STOP_PENDING|RUNNING|CONTINUE_PENDING|PAUSE_PENDING|PAUSED)\b",
        RegexOptions.None, 2000)]
    private static partial Regex IngilizceKalip();

    /// <summary>
    /// Fallback for localized output: the first 1-7 number after a colon that is followed by a
    /// word.
    /// </summary>
    [GeneratedRegex(@":\s*(?<k>\d{1,3})\s+\S", RegexOptions.None, 2000)]
    private static partial Regex SayisalAlanKalibi();

    /// <summary>Servis durum kodunu (1–7) karşılığına çevirir.</summary>
    public static ServisDurumu KodaGore(int kod) => kod switch
    {
        1                => ServisDurumu.Durduruldu,
        4                => ServisDurumu.Calisiyor,
        2 or 3 or 5 or 6 => ServisDurumu.Gecis,
        7                => ServisDurumu.Gecis,
        _                => ServisDurumu.Bilinmiyor,
    };

    public static ServisDurumu Coz(string? scQueryCiktisi, int cikisKodu = 0)
    {
        // Checked before the text, because a missing service still prints output that could match
        // the numeric fallback.
        if (cikisKodu == ServisYokKodu) return ServisDurumu.Yok;
        if (string.IsNullOrWhiteSpace(scQueryCiktisi)) return ServisDurumu.Bilinmiyor;

        var eslesme = IngilizceKalip().Match(scQueryCiktisi);
        if (eslesme.Success && int.TryParse(eslesme.Groups["k"].Value, out var kod))
            return KodaGore(kod);

        foreach (Match alan in SayisalAlanKalibi().Matches(scQueryCiktisi))
        {
            // Numbers outside 1-7 (for example a type or exit field) are skipped so the next field
            // can match.
            if (int.TryParse(alan.Groups["k"].Value, out var sayi) && sayi is >= 1 and <= 7)
                return KodaGore(sayi);
        }

        return ServisDurumu.Bilinmiyor;
    }
}

/// <summary><c>sc.exe</c> ile servis denetimi: durum sorgusu, yapılandırma,
/// durdurma ve başlatma; hedef klasörde kalan süreçlerin kapatılması. Tüm
/// çağrılar <see cref="SurecKosucu"/> üzerinden yapılır.
/// </summary>
public sealed class ServisDenetimi : IServisDenetimi
{
    /// <summary>Tek bir <c>sc.exe</c> çağrısının üst süresi ve durum yoklama aralığı.</summary>
    private static readonly TimeSpan KomutZamanAsimi   = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan YoklamaAraligi    = TimeSpan.FromSeconds(1);

    private readonly ILogger<ServisDenetimi>? _g;

    public ServisDenetimi(ILogger<ServisDenetimi>? gunluk = null)
    {
        _g = gunluk;
    }

    /// <inheritdoc />
    public ServisDurumu Durum(string servisAdi)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(servisAdi);
        var sonuc = SurecKosucu.Calistir("sc.exe",
                ["query", servisAdi], KomutZamanAsimi);
        return ServisDurumAyristirma.Coz(sonuc.Cikti, sonuc.Kod);
    }

    /// <inheritdoc />
    public string? Yapilandirma(string servisAdi)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(servisAdi);
        var sonuc = SurecKosucu.Calistir("sc.exe",
                ["qc", servisAdi, "8192"], KomutZamanAsimi);
        return sonuc.Kod == 0 ? sonuc.Cikti : null;
    }

    /// <inheritdoc />
    public bool Durdur(string servisAdi, TimeSpan bekle)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(servisAdi);

        var durum = Durum(servisAdi);
        // A missing service counts as a failed stop, not as stopped.
        if (durum == ServisDurumu.Yok) return false;
        if (durum == ServisDurumu.Durduruldu) return true;

        var sonuc = SurecKosucu.Calistir("sc.exe",
                ["stop", servisAdi], KomutZamanAsimi);
        _g?.LogDebug("sc stop {Servis} → {Kod}", servisAdi, sonuc.Kod);

        // The sc stop exit code is only logged; success is decided by polling the real state.
        return Bekle(servisAdi, ServisDurumu.Durduruldu, bekle);
    }

    /// <inheritdoc />
    public bool Baslat(string servisAdi, TimeSpan bekle)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(servisAdi);
        if (Durum(servisAdi) == ServisDurumu.Calisiyor) return true;
        var sonuc = SurecKosucu.Calistir("sc.exe",
                ["start", servisAdi], KomutZamanAsimi);
        _g?.LogDebug("sc start {Servis} → {Kod}", servisAdi, sonuc.Kod);
        return Bekle(servisAdi, ServisDurumu.Calisiyor, bekle);
    }

    /// <inheritdoc />
    public int SurecleriKapat(string klasor, string surecAdi)
    {
        if (string.IsNullOrWhiteSpace(klasor) || string.IsNullOrWhiteSpace(surecAdi)) return 0;

        // Appending the separator keeps a sibling like C:\App2 from matching the prefix C:\App.
        var hedef   = Path.TrimEndingDirectorySeparator(Path.GetFullPath(klasor))
                    + Path.DirectorySeparatorChar;
        var kapanan = 0;
        System.Diagnostics.Process[] adaylar;
        try { adaylar = System.Diagnostics.Process.GetProcessesByName(surecAdi); }
        catch (InvalidOperationException) { return 0; }

        foreach (var surec in adaylar)
        {
            try
            {
                var yol = surec.MainModule?.FileName;
                // Yol okunamayan (erişim yok ya da süreç bitmekte) işlem asla
                // kapatılmaz — kimin dosyası olduğu bilinmiyor.
                if (yol is null
                    || !yol.StartsWith(hedef, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                _g?.LogWarning(
                    "Hedef klasörde artık süreç bulundu, kapatılıyor: {Yol} (PID {Pid})",
                    yol, surec.Id);
                // entireProcessTree also ends children started from the folder, which may hold
                // files open.
                surec.Kill(entireProcessTree: true);
                // Waits at most 10 seconds; the process is counted as closed even if it has not
                // exited by then.
                surec.WaitForExit(10_000);
                kapanan++;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Sistem süreçlerinde yol okumaya izin verilmez: atla.
            }
            catch (InvalidOperationException)
            {
                // Bu arada kendiliğinden çıktı.
            }
            catch (NotSupportedException)
            {
                // Uzak makine süreci — ayar bunu üretmez, yine de emniyet.
            }
            finally
            {
                // Every Process from GetProcessesByName holds a handle, including the skipped
                // ones, so all are disposed.
                surec.Dispose();
            }
        }

        return kapanan;
    }

    /// <summary>
    /// Süre içinde <paramref name="hedef"/> durumunu yoklar. Süre verilmemişse
    /// 30 saniyelik üst sınır kullanılır; uygulayıcı hiçbir durumda sonsuza dek beklemez.
    /// </summary>
    private bool Bekle(string servisAdi, ServisDurumu hedef, TimeSpan bekle)
    {
        // Zero or negative waits become 30 seconds, so every stop or start wait is bounded.
        var bitis = DateTimeOffset.UtcNow + (bekle > TimeSpan.Zero ? bekle : TimeSpan.FromSeconds(30));
        while (DateTimeOffset.UtcNow < bitis)
        {
            if (Durum(servisAdi) == hedef) return true;
            // Each poll is itself an sc call of up to 45 seconds, so a slow sc can push the loop
            // past the deadline.
            Thread.Sleep(YoklamaAraligi);
        }
        // Son okuma bitiş anındaki geçişi de kapsar.
        return Durum(servisAdi) == hedef;
    }
}
