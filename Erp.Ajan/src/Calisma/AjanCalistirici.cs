/*
 * Runs one job by code from start to finish. It stores a run record marked as running, gets an
 * archive folder, runs the job and turns any exception into an error result, archives the HTML
 * report and attachments, and sends the e-mail report. It then closes the record with end time,
 * status, summary and e-mail outcome, and raises CalismaBitti. Every step after the job has its
 * own try/catch or uses CancellationToken.None, so a failed or cancelled run still gets its record
 * closed.
 */
using System.Text;
using Erp.Ajan.Eposta;
using Erp.Ajan.Isler;
using Microsoft.Extensions.Logging;

namespace Erp.Ajan.Calisma;

/// <summary>Kayıtlı işleri çalıştırır: çalışma kaydını ve arşiv klasörünü açar, işi hatasını yakalayarak koşturur, raporu ve ekleri arşivler, e-posta raporunu gönderir, kaydı kapatır ve <see cref="CalismaBitti"/>'yi duyurur.</summary>
public sealed class AjanCalistirici(IEnumerable<IAjanIsi> isler, ICalismaDeposu depo, CalismaArsivi arsiv,
    EpostaRaporlayici raporlayici, TimeProvider saat, ILogger<AjanCalistirici> log)
{
    /// <summary>
    /// Copied once at construction, so Bul always searches the same list.
    /// </summary>
    public IReadOnlyList<IAjanIsi> Isler { get; } = isler.ToList();

    /// <summary>Bir çalışma kaydı kapandığında (başarılı ya da hatalı).</summary>
    public event Action<CalismaKaydi>? CalismaBitti;

    /// <summary>Koduyla iş; yoksa null.</summary>
    public IAjanIsi? Bul(string kod) => Isler.FirstOrDefault(i => string.Equals(i.Kod, kod, StringComparison.OrdinalIgnoreCase));

    public async Task<CalismaKaydi> CalistirAsync(string kod, Tetik tetik, string kullanici,
        IReadOnlyDictionary<string, string>? parametreler = null, CancellationToken ct = default)
    {
        // An unknown code throws before any record is stored.
        var isi = Bul(kod) ?? throw new ArgumentException("Tanımsız iş: " + kod, nameof(kod));
        var id = Guid.NewGuid();
        var baslangic = saat.GetLocalNow();
        var klasor = arsiv.Klasor(id, baslangic);
        // Starts with no end time, an empty summary and status Suruyor; the `with` copy after the
        // job fills these in.
        var kayit = new CalismaKaydi(id, isi.Kod, tetik, kullanici, baslangic, null, CalismaKaydi.Suruyor, "", null,
            null, null, klasor, new Dictionary<string, string>());
        await depo.BaslatAsync(kayit, ct);
        log.LogInformation("{Is} başladı ({Tetik}, {Kullanici}).", isi.Kod, tetik, kullanici);

        IsSonucu sonuc;
        try
        {
            sonuc = await isi.CalistirAsync(new IsBaglami(id, tetik, kullanici, baslangic, klasor,
                parametreler ?? new Dictionary<string, string>()), ct);
        }
        catch (Exception e)
        {
            log.LogError(e, "{Is} hata verdi", isi.Kod);
            // Cancellation also lands here: it is recorded as an error with the summary "İptal
            // edildi." and is not rethrown.
            sonuc = new IsSonucu(IsDurumu.Hata, e is OperationCanceledException ? "İptal edildi." : "İş hata verdi.", Hata: e.Message);
        }

        // Arşiv ve e-posta hataları çalışmayı düşürmez; kayıt her durumda kapanır.
        try
        {
            if (sonuc.RaporHtml is { Length: > 0 } html)
                await arsiv.YazAsync(klasor, "rapor.html", Encoding.UTF8.GetBytes(html), CancellationToken.None);
            foreach (var ek in sonuc.EklerVeyaBos)
                await arsiv.YazAsync(klasor, ek.DosyaAdi, ek.Icerik, CancellationToken.None);
        }
        catch (Exception e) { log.LogWarning(e, "{Is} çıktıları arşivlenemedi", isi.Kod); }

        (string? Durum, string? Hata) eposta;
        // A failing reporter becomes (EpostaRaporlayici.Hata, message), so the run record is still
        // closed.
        try { eposta = await raporlayici.GonderAsync(isi, kayit, sonuc, CancellationToken.None); }
        catch (Exception e) { eposta = (EpostaRaporlayici.Hata, e.Message); }

        kayit = kayit with
        {
            Bitis = saat.GetLocalNow(), Durum = sonuc.Durum.ToString(), Ozet = sonuc.Ozet, Hata = sonuc.Hata,
            EpostaDurumu = eposta.Durum, EpostaHata = eposta.Hata, Degerler = sonuc.DegerlerVeyaBos,
        };
        await depo.BitirAsync(kayit, CancellationToken.None);
        log.LogInformation("{Is} bitti: {Durum} — {Ozet}", isi.Kod, kayit.Durum, kayit.Ozet);
        // Handlers run synchronously here; an exception from one would escape CalistirAsync after
        // the record was already stored.
        CalismaBitti?.Invoke(kayit);
        return kayit;
    }
}
