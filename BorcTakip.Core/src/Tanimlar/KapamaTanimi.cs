using Erp.Ajan.Zamanlama;
using Erp.BorcKapama;

namespace BorcTakip.Core.Tanimlar;

/// <summary>
/// Bir "kapatma tanımı": <b>hangi şirket + dönem</b>, hangi filtreyle, hangi tetikleyiciyle,
/// hangi yazma kipiyle ve kime e-posta gideceği.
///
/// Ham alanlar motora doğrudan verilmez; <see cref="Suzgec"/> ile yalnızca türetilmiş
/// <see cref="KapamaSuzgeci"/> verilir — tek çevirim.
///
/// Mutasyon YOK: kayıt <see cref="FirmaDegistir"/>/<see cref="Kopya"/>/<c>with</c> ile yeniden kurulur.
/// </summary>
public sealed record KapamaTanimi
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Ad { get; init; } = "";
    public string Aciklama { get; init; } = "";
    public bool Aktif { get; init; } = true;

    // ── KAPSAM ───────────────────────────────────────────────────
    /// <summary>Hangi Logo firmasında çalışır.</summary>
    public int Firma { get; init; }
    /// <summary>Hangi dönemde çalışır.</summary>
    public int Donem { get; init; }

    /// <summary>
    /// Canlı yazma onayının verildiği firma. <c>null</c> = onaysız. Onay firmaya bağlıdır:
    /// firması değiştirilen tanım onaysız döner (<see cref="FirmaDegistir"/>, <see cref="CanliYazmaOnayliMi"/>).
    /// </summary>
    public int? CanliOnayFirma { get; init; }
    /// <summary>Onayı veren kişinin kodu.</summary>
    public string? CanliOnayVeren { get; init; }
    public DateTimeOffset? CanliOnayZamani { get; init; }

    // ── FİLTRE ───────────────────────────────────────────────────
    public CariKoduTipi CariKoduTipi { get; init; }
    /// <summary>Tek: tam kod. Aralık: başlangıç. Joker: kalıp (ör. "120.A.*").</summary>
    public string? CariKodu { get; init; }
    /// <summary>Yalnız Aralık: bitiş (bkz. <see cref="CariKoduKosulu"/>).</summary>
    public string? CariKoduBitis { get; init; }

    public IReadOnlyList<string> TicariIslemGruplari { get; init; } = Array.Empty<string>();
    /// <summary>Anahtar 1–5.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<string>> OzelKodlar { get; init; }
        = new Dictionary<int, IReadOnlyList<string>>();
    /// <summary>Yetki kodu filtresi.</summary>
    public IReadOnlyList<string> YetkiKodlari { get; init; } = Array.Empty<string>();

    public DateOnly? TarihBaslangic { get; init; }
    public DateOnly? TarihBitis { get; init; }

    /// <summary>Belge dövizlerini ayrı kapsamlara böl (varsayılan açık).</summary>
    public bool DovizAyrimi { get; init; } = true;

    public bool DovizliKapama { get; init; } = false;

    /// <summary>Kapamaya katılmayacak ödeme türleri.</summary>
    public IReadOnlyList<int> HaricOdemeTurleri { get; init; } = [7];

    // ── ÇALIŞMA ZAMANI ───────────────────────────────────────────
    public Tetikleme Tetikleme { get; init; }
    /// <summary>Yalnız Tetikleme.ZamaniGelince için anlamlı.</summary>
    public ZamanlamaAyari Zamanlama { get; init; } =
        new(Aktif: true, Kip: ZamanlamaKipi.Aralik, AralikDakika: 60);
    /// <summary>Yalnız Tetikleme.Otomatik için izleme aralığı (varsayılan 5 dk).</summary>
    public int IzlemeAraligiDk { get; init; } = 5;

    // ── YAZMA ────────────────────────────────────────────────────
    public UygulamaKipi Uygulama { get; init; }
    /// <summary>OnayBekle için öneri geçerliliği (gün).</summary>
    public int OnaySuresiGun { get; init; } = 3;

    // ── E-POSTA ──────────────────────────────────────────────────
    /// <summary>Sonuç e-postasının gideceği grup adları.</summary>
    public IReadOnlyList<string> EpostaGruplari { get; init; } = Array.Empty<string>();
    /// <summary>true: eşleşme çıkmayan çalışmada da e-posta gider.</summary>
    public bool BosCalismadaEposta { get; init; } = false;
    /// <summary>E-postada unvanlar maskelenir.</summary>
    public bool UnvanMaskele { get; init; }

    // ── TÜRETİLMİŞ ───────────────────────────────────────────────
    /// <summary>Canlı yazma onayı var ve bu tanımın firması için verilmiş mi.</summary>
    public bool CanliYazmaOnayliMi =>
        CanliOnayFirma is { } onaylanan && onaylanan == Firma;

    /// <summary>Uygulama kipi yalnız rapor değilse true.</summary>
    public bool YaziyorMu => Uygulama != UygulamaKipi.YalnizRapor;

    /// <summary>
    /// Tanımı başka bir Logo firmasına/dönemine taşı: firma değişirse
    /// <c>CanliOnayFirma</c>/Veren/Zaman <c>null</c>'lanır (onay firmaya bağlı).
    /// </summary>
    public KapamaTanimi FirmaDegistir(int firma, int donem) =>
        firma == Firma
            ? this with { Donem = donem }
            : this with
            {
                Firma = firma,
                Donem = donem,
                CanliOnayFirma = null,
                CanliOnayVeren = null,
                CanliOnayZamani = null,
            };

    /// <summary>Alanları motorun <see cref="KapamaSuzgeci"/>'ne çevirir.</summary>
    public KapamaSuzgeci Suzgec()
    {
        // Special-code keys outside 1–5 are dropped here, as are keys whose lists clean to
        // nothing, so they never reach the engine. For Aralik, both ends are passed as they are
        // and either may be null. Any other CariKoduTipi gives a null code condition.
        return new KapamaSuzgeci
        {
            CariKodu = CariKoduTipi switch
            {
                CariKoduTipi.Tek => CariKoduKosulu.Tek(CariKodu!),
                CariKoduTipi.Aralik => CariKoduKosulu.Aralik(CariKodu, CariKoduBitis),
                CariKoduTipi.Joker => CariKoduKosulu.Joker(CariKodu!),
                _ => null,
            },
            TicariIslemGruplari = Temiz(TicariIslemGruplari),
            OzelKodlar = OzelKodlar
                .Where(k => k.Key is >= 1 and <= 5 && Temiz(k.Value).Count > 0)
                .ToDictionary(k => k.Key, k => (IReadOnlyList<string>)Temiz(k.Value)),
            YetkiKodlari = Temiz(YetkiKodlari), TarihBaslangic = TarihBaslangic, TarihBitis = TarihBitis,
            DovizAyrimi = DovizAyrimi,
            HaricOdemeTurleri = HaricOdemeTurleri,
        };
    }

    /// <summary>Kaydetmeden önceki doğrulama; boş liste = geçerli.</summary>
    public IReadOnlyList<string> Dogrula()
    {
        // Every check appends to the list instead of returning early, so the caller sees all
        // errors at once.
        var hata = new List<string>();
        if (string.IsNullOrWhiteSpace(Ad)) hata.Add("Tanım adı boş olamaz.");
        // Firma and Donem both default to 0, so a definition that was never filled in fails both
        // of these checks.
        if (Firma is < 1 or > 999) hata.Add("Logo firması seçilmeli (1–999).");
        if (Donem is < 1 or > 99) hata.Add("Logo dönemi seçilmeli (1–99).");
        switch (CariKoduTipi)
        {
            // Tek and Joker must have a code, because Suzgec dereferences CariKodu with ! for
            // these types.
            case CariKoduTipi.Tek or CariKoduTipi.Joker:
                if (string.IsNullOrWhiteSpace(CariKodu))
                    hata.Add(CariKoduTipi == CariKoduTipi.Tek ? "Cari kodu boş olamaz." : "Joker kalıbı boş olamaz.");
                break;
            case CariKoduTipi.Aralik:
                // Aralik needs only one end, so an empty end leaves that side of the range open.
                // When both ends are filled, they are compared ordinally after trimming. This
                // means "120.10" sorts before "120.9".
                if (string.IsNullOrWhiteSpace(CariKodu) && string.IsNullOrWhiteSpace(CariKoduBitis))
                    hata.Add("Cari kodu aralığının en az bir ucu dolu olmalı.");
                else if (!string.IsNullOrWhiteSpace(CariKodu) && !string.IsNullOrWhiteSpace(CariKoduBitis)
                         && string.CompareOrdinal(CariKodu.Trim(), CariKoduBitis.Trim()) > 0)
                    hata.Add("Cari kodu aralığı ters (başlangıç bitişten büyük).");
                break;
        }
        // Equal start and end dates are accepted, which gives a single-day range. A missing end
        // leaves that side open.
        if (TarihBaslangic is { } bas && TarihBitis is { } bit && bas > bit)
            hata.Add("Tarih aralığı ters (başlangıç bitişten sonra).");
        // Suzgec silently drops these keys as well. This check is what surfaces them to the user.
        if (OzelKodlar.Keys.Any(k => k is < 1 or > 5))
            hata.Add("Özel kod numarası 1–5 olmalı.");

        // The interval is checked only for Otomatik, so an out-of-range value is tolerated under
        // the other triggers.
        if (Tetikleme == Tetikleme.Otomatik && IzlemeAraligiDk is < 1 or > 1440)
            hata.Add("İzleme aralığı 1–1440 dakika olmalı.");
        // The schedule window is validated only when the trigger is ZamaniGelince, matching where
        // Zamanlama is used.
        if (Tetikleme == Tetikleme.ZamaniGelince && Zamanlama.PencereGecersiz)
            hata.Add("Zamanlamadaki saat aralığı geçersiz.");
        // The approval period only matters for OnayBekle, so it is range-checked only in that
        // mode.
        if (Uygulama == UygulamaKipi.OnayBekle && OnaySuresiGun is < 1 or > 30)
            hata.Add("Onay süresi 1–30 gün olmalı.");
        return hata;
    }

    /// <summary>
    /// Kopya: yeni kimlik, mevcut adlarla (büyük/küçük harf duyarsız) çakışmayan " (kopya)" adı,
    /// pasif ve canlı yazma onaysız.
    /// </summary>
    public KapamaTanimi Kopya(IEnumerable<string> mevcutAdlar)
    {
        // Names are compared case-insensitively under the current culture, so "Tahsilat (kopya)"
        // and "TAHSİLAT (KOPYA)" count as the same name. Duplicate entries in mevcutAdlar do no
        // harm.
        var kümesi = new HashSet<string>(mevcutAdlar, StringComparer.CurrentCultureIgnoreCase);
        var aday = $"{Ad} (kopya)";
        // Numbering starts at 2 because the unnumbered " (kopya)" form is the first choice. If "X
        // (kopya)" and "X (kopya 2)" are taken, the result is "X (kopya 3)".
        for (var s = 2; kümesi.Contains(aday); s++) aday = $"{Ad} (kopya {s})";
        // A `with` copy is shallow, so the copy shares the same list and dictionary instances as
        // the source. Only the identity, name, active flag and the three live-approval fields are
        // reset.
        return this with
        {
            Id = Guid.NewGuid(),
            Ad = aday,
            Aktif = false,
            CanliOnayFirma = null,
            CanliOnayVeren = null,
            CanliOnayZamani = null,
        };
    }

    /// <summary>
    /// Trims each entry, drops entries that are empty after trimming, and removes ordinal
    /// duplicates while keeping first-seen order. For example, [" A", "A", "", "a"] becomes ["A",
    /// "a"].
    /// </summary>
    private static List<string> Temiz(IEnumerable<string> s) =>
        s.Select(x => x.Trim())
         .Where(x => x.Length > 0)
         .Distinct(StringComparer.Ordinal)
         .ToList();
}
