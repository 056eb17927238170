/*
 * Implements IKapamaOrtami entirely in memory for demo use. Sifirla builds a fixed set of debt and
 * credit rows for six accounts, AdaylarAsync filters them through Uyar, and the Yazici objects
 * returned by Kapatici and Goruntu read and change those same rows. KapatAsync spends one row's
 * open amount on the same account's open debts and records what each row received, so GeriAlAsync
 * can subtract exactly those amounts. _kilit guards the row list and these records, while
 * KilitAsync adds a separate non-blocking lock per firm and period. Until Sifirla runs, the row
 * list is empty and every query returns nothing.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Logo;
using static BorcTakip.Core.Logo.LogoKesif;
using BorcTakip.Core.Tanimlar;
using Erp.BorcKapama;
using Erp.Logo;

namespace BorcTakip.Core.Demo;

/// <summary>Demo için tam bir <see cref="IKapamaOrtami"/>: site Logo'ya ihtiyaç duymadan tam döngüyü deneyebilsin.</summary>
public sealed class DemoKapamaOrtami : IKapamaOrtami
{
    public const int Firma = 900;
    public const int Donem = 1;
    public const string FirmaAdi = "DEMO TİCARET A.Ş.";

    public static readonly LogoAyarlari Ayarlar =
        new("Data Source=demo;Initial Catalog=DEMO_LOGO", "demo", "", "DEMO", "");

    /// <summary>
    /// Sets "today" for the scenario dates and the year of the single period, so a test clock moves
    /// both.
    /// </summary>
    private readonly TimeProvider _saat;
    private readonly Lock _kilit = new();                      // _satirlar ve _kapamalar için
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _firmaKilitleri = new();
    /// <summary>
    /// Replaced as a whole by Sifirla and updated in place by Degistir, always under _kilit.
    /// </summary>
    private List<PaytransSatiri> _satirlar = [];
    /// <summary>
    /// Keyed by the credit row's Ref; each entry lists every touched row's Ref with the amount
    /// applied, including the credit row itself.
    /// </summary>
    private readonly Dictionary<long, List<(long Ref, decimal Verilen)>> _kapamalar = new();

    public DemoKapamaOrtami(TimeProvider? saat = null) => _saat = saat ?? TimeProvider.System;

    public bool Demo => true;

    /// <summary>Hazır senaryo: altı cari için borç ve alacak satırları; tarihler bugünden geriye.</summary>
    public void Sifirla()
    {
        // Dates are counted back from the clock's local date, so every reset produces rows of the
        // same age.
        DateTime bugun = _saat.GetLocalNow().Date;
        var yeni = new List<PaytransSatiri>();
        long sayac = 1000;
        void Ekle(long cari, int isaret, decimal tutar, int gunOnce)
        {
            // Single throws if the account Ref is not in Cariler.
            var (_, kod, ad) = Cariler.Single(x => x.Ref == cari);
            DateTime tarih = bugun.AddDays(-gunOnce);
            // The counter restarts at 1000 on each reset, so Refs run from 1001 in insertion order
            // and repeat across resets.
            yeni.Add(new PaytransSatiri(++sayac, cari, kod, ad, isaret, tarih, tarih, tutar,
                0m, 0, 5, isaret == 0 ? 8 : 1, 50000 + sayac));
        }

        // 120.01.001
        Ekle(1, 0, 12_000m, 75); Ekle(1, 0, 8_500m, 48); Ekle(1, 0, 4_250m, 20); Ekle(1, 1, 15_000m, 10);
        // 120.01.002
        Ekle(2, 0, 6_800m, 60); Ekle(2, 0, 9_200m, 35); Ekle(2, 1, 16_000m, 7);
        // 120.01.003
        Ekle(3, 0, 2_400m, 40);
        // 120.02.001
        Ekle(4, 0, 18_750m, 90); Ekle(4, 0, 5_000m, 30); Ekle(4, 1, 10_000m, 12);
        // 120.02.002
        Ekle(5, 0, 4_000m, 25); Ekle(5, 1, 4_000m, 5);
        // 120.02.003
        Ekle(6, 0, 22_500m, 55); Ekle(6, 1, 7_500m, 15); Ekle(6, 1, 7_500m, 3);

        // Because Refs repeat after a reset, old rollback records are cleared together with the
        // swap; otherwise GeriAlAsync would subtract from fresh rows that share those Refs.
        lock (_kilit)
        {
            _satirlar = yeni;
            _kapamalar.Clear();
        }
    }

    /// <summary>Satırların kilit altında alınmış, salt okunur anlık kopyası.</summary>
    public IReadOnlyList<PaytransSatiri> Satirlar()
    {
        // A copy taken under the lock lets callers enumerate it while KapatAsync or GeriAlAsync
        // change the live list.
        lock (_kilit) return [.. _satirlar];
    }

    public Task<LogoAyarlari> LogoAsync(CancellationToken ct) => Task.FromResult(Ayarlar);

    public Task<IReadOnlyList<Firma>> FirmalarAsync(LogoAyarlari logo, CancellationToken ct)
    {
        // The single period always covers the current calendar year from January 1 to December 31.
        int yil = _saat.GetLocalNow().Year;
        return Task.FromResult<IReadOnlyList<Firma>>([
            new Firma(Firma, FirmaAdi,
                [new Donem(Donem, new DateTime(yil, 1, 1), new DateTime(yil, 12, 31))])]);
    }

    public Task<IReadOnlyList<PaytransSatiri>> AdaylarAsync(LogoAyarlari logo, KapamaTanimi t, CancellationToken ct)
    {
        // Any firm or period other than the demo constants gets an empty list; otherwise only rows
        // with an open amount that pass Uyar.
        IReadOnlyList<PaytransSatiri> sonuc = t.Firma != Firma || t.Donem != Donem
            ? []
            : Satirlar().Where(x => x.Acik > 0 && Uyar(t, x)).ToList();
        return Task.FromResult(sonuc);
    }

    /// <summary>Tanımın süzgeci: cari kodu tek/aralık/joker, işlem tarihi aralığı.</summary>
    internal static bool Uyar(KapamaTanimi t, PaytransSatiri s)
    {
        string kod = s.CariKodu;
        // Tek compares case-insensitively with the trimmed code and never matches when that code
        // is null. Aralik compares ordinally, and a blank bound leaves that side open, so the
        // range "120.01" to "120.01.999" takes "120.01.001" but not "120.02.001".
        bool kodUygun = t.CariKoduTipi switch
        {
            CariKoduTipi.Tek => string.Equals(kod, t.CariKodu?.Trim(), System.StringComparison.OrdinalIgnoreCase),
            CariKoduTipi.Aralik => (string.IsNullOrWhiteSpace(t.CariKodu) || string.CompareOrdinal(kod, t.CariKodu.Trim()) >= 0)
                && (string.IsNullOrWhiteSpace(t.CariKoduBitis) || string.CompareOrdinal(kod, t.CariKoduBitis.Trim()) <= 0),
            CariKoduTipi.Joker => Joker(kod, t.CariKodu ?? ""),
            _ => true
        };
        if (!kodUygun) return false;
        var tarih = DateOnly.FromDateTime(s.IslemTarihi);
        // Both date bounds are inclusive, and a missing bound does not restrict.
        return (t.TarihBaslangic is not { } basla || tarih >= basla)
            && (t.TarihBitis is not { } bit || tarih <= bit);
    }

    private static bool Joker(string kod, string kalip)
    {
        // Escaping makes every character literal; only the escaped * and ? are turned back into
        // wildcards, so "120.02.*" matches "120.02.003" but not "120.020.1".
        string deseni = "^" + Regex.Escape(kalip.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(kod, deseni, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Each call creates a new Yazici, but all of them work on this instance's rows and records.
    /// </summary>
    public IBorcKapatici Kapatici(LogoAyarlari logo, KapamaTanimi t) => new Yazici(this);
    public ICariGoruntuOkuyucu Goruntu(LogoAyarlari logo, KapamaTanimi t) => new Yazici(this);

    public Task<IAsyncDisposable> KilitAsync(LogoAyarlari logo, KapamaTanimi t, CancellationToken ct)
    {
        string anahtar = LogoKapamaOrtami.KilitAdi(t.Firma, t.Donem);
        SemaphoreSlim s = _firmaKilitleri.GetOrAdd(anahtar, _ => new SemaphoreSlim(1, 1));
        // Wait(0) does not block: if the key's lock is already held, the task's result is null
        // instead of a releaser, so callers must check for null.
        return Task.FromResult<IAsyncDisposable>(s.Wait(0) ? new Birak(s) : null!);
    }

    private sealed class Birak(SemaphoreSlim s) : IAsyncDisposable
    {
        private int _birakildi;
        public ValueTask DisposeAsync()
        {
            // The exchange ensures that disposing twice releases the semaphore only once.
            if (Interlocked.Exchange(ref _birakildi, 1) == 0) s.Release();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// The caller must hold _kilit. IndexOf looks up the row by record equality, so s must be the
    /// current entry in the list.
    /// </summary>
    private void Degistir(PaytransSatiri s, decimal odenen, List<LogoPaytransDegisimi> d)
    {
        // with yeni örnek üretir; s eski Odenen'i tutmaya devam eder (çağıran kilidi tutuyor).
        _satirlar[_satirlar.IndexOf(s)] = s with { Odenen = odenen };
        d.Add(new LogoPaytransDegisimi(s.Ref, s.Isaret, s.Odenen, odenen));
    }

    private sealed class Yazici(DemoKapamaOrtami env) : IBorcKapatici, ICariGoruntuOkuyucu
    {
        public Task<IReadOnlyList<PaytransSatiri>> OkuAsync(long cariRef, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<PaytransSatiri>>(env.Satirlar().Where(s => s.CariRef == cariRef).ToList());

        public Task<LogoBorcKapamaSonucu> KapatAsync(long alacakRef, DateTime bas, DateTime bit, LogoPaytransBeklenen b, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            using Lock.Scope _ = env._kilit.EnterScope();
            PaytransSatiri? alacak = env._satirlar.SingleOrDefault(s => s.Ref == alacakRef);
            // A missing row, or one with nothing open, changes nothing and leaves no rollback
            // record.
            if (alacak is null || alacak.Acik <= 0)
                return Task.FromResult(new LogoBorcKapamaSonucu(true, "nochange", null, null, 0, null, null, [], []));

            var d = new List<LogoPaytransDegisimi>();
            var verilenler = new List<(long Ref, decimal Verilen)>();
            decimal kalan = alacak.Acik;
            // Aynı carinin açık borçları, vadeye ve Ref'e göre sırayla.
            foreach (PaytransSatiri x in env._satirlar.Where(s => s.CariRef == alacak.CariRef && s.Isaret == 0 && s.Acik > 0).OrderBy(s => s.Vade).ThenBy(s => s.Ref).ToList())
            {
                if (kalan <= 0) break;
                decimal ver = Math.Min(kalan, x.Acik);
                // The amount applied to each touched row is kept so GeriAlAsync can take back
                // exactly that amount.
                verilenler.Add((x.Ref, ver));
                env.Degistir(x, x.Odenen + ver, d);
                kalan -= ver;
            }
            // alacak still holds the record read before the loop, so this is its original open
            // amount minus what is left over.
            decimal tamamlanan = alacak.Acik - kalan;   // borçlara dağıtılan toplam
            verilenler.Add((alacak.Ref, tamamlanan));
            env.Degistir(alacak, alacak.Odenen + tamamlanan, d);
            // Replaces any earlier record for the same Ref.
            env._kapamalar[alacakRef] = verilenler;
            return Task.FromResult(new LogoBorcKapamaSonucu(true, tamamlanan > 0 ? "closed" : "nochange", null, null, tamamlanan, null, null, [], d));
        }

        public Task<LogoBorcKapamaSonucu> GeriAlAsync(long alacakRef, LogoPaytransBeklenen b, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            using Lock.Scope _ = env._kilit.EnterScope();
            // Removing the record first makes a second rollback of the same Ref return "nochange".
            if (!env._kapamalar.Remove(alacakRef, out List<(long Ref, decimal Verilen)>? verilenler))
                return Task.FromResult(new LogoBorcKapamaSonucu(true, "nochange", null, null, 0, null, null, [], []));
            var d = new List<LogoPaytransDegisimi>();
            foreach ((long Ref, decimal Verilen) in verilenler)
            {
                PaytransSatiri? s = env._satirlar.SingleOrDefault(x => x.Ref == Ref);
                // Rows that no longer exist are skipped, and the others get back exactly the
                // amount recorded for them.
                if (s is not null)
                    env.Degistir(s, s.Odenen - Verilen, d);
            }
            return Task.FromResult(new LogoBorcKapamaSonucu(true, "rolledback", null, null, 0, null, null, [], d));
        }
    }

    /// <summary>Demo carileri: Ref, kod, ad.</summary>
    public static readonly IReadOnlyList<(long Ref, string Kod, string Ad)> Cariler =
    [
        (1, "120.01.001", "Anadolu Yapı Market Ltd. Şti."),
        (2, "120.01.002", "Ege Gıda Dağıtım A.Ş."),
        (3, "120.01.003", "Marmara Kırtasiye ve Ofis"),
        (4, "120.02.001", "Karadeniz Oto Yedek Parça"),
        (5, "120.02.002", "Akdeniz Turizm Otelcilik"),
        (6, "120.02.003", "İç Anadolu Tarım Makineleri")
    ];
}
