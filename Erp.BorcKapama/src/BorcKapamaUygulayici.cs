using System.Collections.Concurrent;
using System.Globalization;
using Erp.Logo;

namespace Erp.BorcKapama;

/// <param name="TarihBaslangic">Başlangıç tarihi; null verilirse açık başlangıç (1900-01-01) kullanılır.</param>
/// <param name="TarihBitis">Bitiş tarihi; null verilirse açık bitiş (2099-12-31) kullanılır.</param>
/// <param name="DovizliKapamaIzni">Açık olmadan yalnız TL cariler kapatılır, dövizli cariler atlanır.</param>
public sealed record UygulamaSecenekleri
{
    public DateOnly? TarihBaslangic { get; init; }
    public DateOnly? TarihBitis { get; init; }
    public bool DovizliKapamaIzni { get; init; }
}

/// <summary>Tek alacaktaki sonuç. <paramref name="Logo"/> null ise Logo'dan sonuç alınmadı (atlandı ya da çağrı hata verdi).</summary>
public sealed record SatirSonucu(CariPlani Cari, PaytransSatiri Alacak, SatirDurumu Durum, LogoBorcKapamaSonucu? Logo, string? Aciklama);

/// <summary>
/// Carinin paytrans satırlarının kapama çağrısı öncesi ve sonrası görünümü. <paramref name="Sonra"/>,
/// caride hiç kapama çağrısı yapılmadıysa ya da sonraki okuma başarısız olduysa null olur.
/// </summary>
public sealed record CariGoruntusu(CariPlani Cari, IReadOnlyList<PaytransSatiri> Once, IReadOnlyList<PaytransSatiri>? Sonra);

/// <summary>
/// Uygulama sonucu. <paramref name="Durduruldu"/>, Logo'dan gelen bir belirsizlikte, bir hatada ya da iptalde
/// true olur; bu durumda kalan satırlar "Atlandi" olarak listelenir.
/// </summary>
public sealed record UygulamaSonucu(IReadOnlyList<SatirSonucu> Satirlar, bool Durduruldu, string? DurmaNedeni,
    IReadOnlyList<CariGoruntusu>? Goruntuler = null, int Firma = 0, int Donem = 0)
{
    public int KapananSatir => Satirlar.Count(s => s.Durum == SatirDurumu.Kapandi);

    /// <summary>
    /// Çalışmada görüntülenmiş cariler. Görüntü okuyucu verilmediyse boş döner.
    /// </summary>
    public IReadOnlyList<CariGoruntusu> CariGoruntuleri => Goruntuler ?? [];
}

/// <summary>
/// Aynı firma ve dönem için borç kapama çalışması sürerken gelen yeni çalışmanın reddi.
/// </summary>
public sealed class BorcKapamaMesgulException : InvalidOperationException
{
    public BorcKapamaMesgulException(int firma, int donem)
        : base($"Firma {firma} dönem {donem} için başka bir borç kapama çalışması sürüyor.") { }
}

internal static class CalismaKilidi
{
    private sealed class Birak(SemaphoreSlim kilit) : IDisposable
    {
        private int _birakildi;

        public void Dispose()
        {
            // The exchange guard makes a second Dispose a no-op, so the semaphore is released only
            // once and its count never rises above one.
            if (Interlocked.Exchange(ref _birakildi, 1) == 0) kilit.Release();
        }
    }

    private static readonly ConcurrentDictionary<(int Firma, int Donem), SemaphoreSlim> Kilitler = new();

    public static async Task<IDisposable> AlAsync(int firma, int donem)
    {
        // One semaphore per company and period pair is created on first use and kept in a static
        // map, so the lock holds only within this process, not across processes.
        var kilit = Kilitler.GetOrAdd((firma, donem), _ => new SemaphoreSlim(1, 1));
        // A zero timeout means a second run for the same company and period is refused at once
        // with BorcKapamaMesgulException instead of waiting in a queue.
        if (!await kilit.WaitAsync(0).ConfigureAwait(false))
            throw new BorcKapamaMesgulException(firma, donem);
        return new Birak(kilit);
    }
}

public static class BorcKapamaUygulayici
{
    /// <param name="plan">Uygulanacak kapama planı.</param>
    /// <param name="goruntu">Verilirse her carinin paytrans satırları kapama çağrısından önce ve (çağrı yapıldıysa)
    /// sonra okunur. Önceki okuma başarısız olursa çalışma durur.</param>
    public static async Task<UygulamaSonucu> UygulaAsync(
        KapamaPlani plan,
        int firma,
        int donem,
        IBorcKapatici kapatici,
        UygulamaSecenekleri secenek,
        ICariGoruntuOkuyucu? goruntu = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(kapatici);
        ArgumentNullException.ThrowIfNull(secenek);

        using var _ = await CalismaKilidi.AlAsync(firma, donem).ConfigureAwait(false);

        // A given date becomes midnight of that day, so the end date is passed as the start of its
        // day.
        DateTime bas = secenek.TarihBaslangic?.ToDateTime(TimeOnly.MinValue) ?? AcikBaslangic;
        DateTime bit = secenek.TarihBitis?.ToDateTime(TimeOnly.MinValue) ?? AcikBitis;

        var sonuc = new List<SatirSonucu>();
        var goruntuler = new List<CariGoruntusu>();
        string? durma = null;

        foreach (var cari in plan.Cariler)
        {
            // Alacaklar AlacakSirasi'ndaki sırayla işlenir.
            var alacaklar = cari.AlacakSirasi
                .Select(r => cari.Alacaklar.First(a => a.Ref == r))
                .ToList();

            // Cancellation is checked between customers as well, so every customer after the
            // cancel point is reported as skipped instead of being left out of the result.
            if (durma is null && ct.IsCancellationRequested) durma = "İptal edildi.";
            if (durma is not null)
            {
                Atla(sonuc, cari, alacaklar, "Çalışma durduruldu: " + durma);
                continue;
            }

            // A foreign-currency customer is skipped whole, its before view is not read, and the
            // run carries on with the next customer.
            if (!secenek.DovizliKapamaIzni && !cari.YalnizTl)
            {
                Atla(sonuc, cari, alacaklar, "Dövizli kapama Logo'da doğrulanmadı; yalnız TL cariler kapatılır.");
                continue;
            }

            // Carinin hareketleri kapamadan önce okunur; okunamazsa çalışma durur ve cari atlanır.
            IReadOnlyList<PaytransSatiri>? once = null;
            if (goruntu is not null)
            {
                try { once = await goruntu.OkuAsync(cari.CariRef, ct).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    // A failed before read stops the run, because without that view the closing
                    // calls on this customer could not be compared afterwards.
                    durma = ex is OperationCanceledException ? "İptal edildi." : "Cari hareketleri okunamadı: " + ex.Message;
                    Atla(sonuc, cari, alacaklar, "Çalışma durduruldu: " + durma);
                    continue;
                }
            }

            bool cariAtla = false;       // bu caride önceki bir satır başarısız oldu
            bool cagriYapildi = false;   // carinin en az bir satırı için kapama çağrısı yapıldı

            foreach (var alacak in alacaklar)
            {
                if (durma is not null)
                {
                    sonuc.Add(new SatirSonucu(cari, alacak, SatirDurumu.Atlandi, null, "Çalışma durduruldu: " + durma));
                    continue;
                }
                if (cariAtla)
                {
                    sonuc.Add(new SatirSonucu(cari, alacak, SatirDurumu.Atlandi, null, "Bu caride önceki satır başarısız oldu."));
                    continue;
                }
                // İptal yalnız henüz çağrılmamış satırlarda yoklanır.
                if (ct.IsCancellationRequested)
                {
                    durma = "İptal edildi.";
                    sonuc.Add(new SatirSonucu(cari, alacak, SatirDurumu.Atlandi, null, "Çalışma durduruldu: " + durma));
                    continue;
                }

                // The expected values carry the customer, the open amount and the currency
                // rendered with the invariant culture, so the text does not depend on the
                // machine's locale.
                var beklenen = new LogoPaytransBeklenen(
                    alacak.CariRef,
                    1,
                    alacak.Acik,
                    alacak.Doviz.ToString(CultureInfo.InvariantCulture));

                // This is set before the call so that a call that throws still counts as made, and
                // the after view is still read.
                cagriYapildi = true;
                LogoBorcKapamaSonucu logo;
                try
                {
                    // Çağrı başladıktan sonra iptal edilmez: Logo yazmış olabilir.
                    logo = await kapatici.KapatAsync(alacak.Ref, bas, bit, beklenen, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Aynı alacak yeniden gönderilmesin diye çalışma durdurulur.
                    durma = "Logo çağrısı hata verdi: " + ex.Message;
                    // After a thrown call, the other lines of this customer and all later
                    // customers are marked skipped by the stop check at the top of the loop.
                    sonuc.Add(new SatirSonucu(cari, alacak, SatirDurumu.Basarisiz, null, ex.Message));
                    continue;
                }

                // Any result text not in the known list, including an empty one, maps to
                // Basarisiz, so only this customer's remaining lines are skipped and the run goes
                // on.
                var durum = Durum(logo.Sonuc);
                sonuc.Add(new SatirSonucu(cari, alacak, durum, logo, logo.Hata));

                // Beklenmeyen sonuçta çalışma durur; başarısız satırda yalnız bu carinin kalan satırları atlanır.
                if (durum == SatirDurumu.Beklenmeyen)
                {
                    durma = "Beklenmeyen Logo sonucu (cari " + cari.CariKodu + ", alacak " + alacak.Ref + "); inceleyin.";
                }
                else if (durum == SatirDurumu.Basarisiz)
                {
                    // A failed line leaves a possible write on this customer unknown, so its later
                    // lines are skipped, while other customers are still processed.
                    cariAtla = true;
                }
            }

            // Sonraki görünüm yalnız caride en az bir kapama çağrısı yapıldıysa okunur.
            if (once is not null)
            {
                IReadOnlyList<PaytransSatiri>? sonra = null;
                // If no call was made, Sonra stays null and the view only records the before
                // state.
                if (cagriYapildi)
                {
                    // Çağrıların etkisinin tek kanıtı olduğu için iptal edilmeden okunur.
                    try { sonra = await goruntu!.OkuAsync(cari.CariRef, CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception ex)
                    {
                        // The ??= keeps an earlier stop reason, and otherwise stops the run
                        // because the effect of calls on this customer cannot be shown.
                        durma ??= "Kapama sonrası cari hareketleri okunamadı (bu cari geri alınamaz): " + ex.Message;
                    }
                }
                goruntuler.Add(new CariGoruntusu(cari, once, sonra));
            }
        }

        // Goruntuler is null when no reader was given, so CariGoruntuleri returns an empty list
        // instead of an empty captured list.
        return new UygulamaSonucu(sonuc, Durduruldu: durma is not null, DurmaNedeni: durma,
            Goruntuler: goruntu is null ? null : goruntuler, Firma: firma, Donem: donem);
    }

    internal static SatirDurumu Durum(string sonuc) => sonuc switch
    {
        "closed" => SatirDurumu.Kapandi,
        "nochange" => SatirDurumu.Degismedi,
        "mismatch" => SatirDurumu.Uyusmuyor,
        "unexpected" => SatirDurumu.Beklenmeyen,
        _ => SatirDurumu.Basarisiz,
    };

    /// <summary>Kullanıcı tarih sınırı vermediyse kullanılan açık uçlar.</summary>
    private static readonly DateTime AcikBaslangic = new(1900, 1, 1);
    private static readonly DateTime AcikBitis = new(2099, 12, 31);

    private static void Atla(List<SatirSonucu> sonuc, CariPlani cari, IEnumerable<PaytransSatiri> alacaklar, string neden)
    {
        foreach (var a in alacaklar)
            sonuc.Add(new SatirSonucu(cari, a, SatirDurumu.Atlandi, null, neden));
    }
}
