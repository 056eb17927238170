namespace Calsalor.Blazor;

/// <summary>
/// CalsalorDateRange + CalsalorRangeMenu ortak çözücüsü: hazır aralıklar ve özel tarih aralığı tek kaynaktan çözülür.
/// <para>
/// Hafta Pazartesi başlar (ISO hafta, `(dow + 6) % 7`). Aralık başlangıcı dahil, bitiş DIŞARI.
/// </para>
/// </summary>
public static class CalsalorTarihAraligi
{
    /// <summary>
    /// Fallback for unparseable names and for invalid custom ranges.
    /// </summary>
    public const CalsalorAralik Varsayilan = CalsalorAralik.BuAy;

    /// <summary>Geçersiz/boş değer için Varsayilan — `Enum.TryParse + IsDefined` ile savunma.</summary>
    public static CalsalorAralik Parse(string? deger) => Enum.TryParse(deger?.Trim(), true, out CalsalorAralik a) && Enum.IsDefined(a) ? a : Varsayilan;

    /// <summary>
    /// <paramref name="yerelSimdi"/> çağıranın yerel saatindeki ŞU AN'dır (UTC karşılığı için <see cref="Utc"/>).
    /// Aralık başlangıcı dahil, bitiş DIŞARI.
    /// </summary>
    public static (DateTime? Baslangic, DateTime? Bitis) Yerel(CalsalorAralik tur, DateTime yerelSimdi, DateOnly? ozelBas = null, DateOnly? ozelBit = null)
    {
        var bugun = yerelSimdi.Date;
        // Maps Sunday(0)→6 and Monday(1)→0, e.g. on Sunday the week starts six days earlier.
        var pazartesi = bugun.AddDays(-(((int)bugun.DayOfWeek + 6) % 7));
        var buAyBas = new DateTime(bugun.Year, bugun.Month, 1);
        // Quarter start month: May → ((5-1)/3)*3+1 = 4 (April).
        var ceyrekBas = new DateTime(bugun.Year, ((bugun.Month - 1) / 3) * 3 + 1, 1);
        var yilBas = new DateTime(bugun.Year, 1, 1);
        return tur switch
        {
            CalsalorAralik.Bugun => (bugun, bugun.AddDays(1)),
            CalsalorAralik.Dun => (bugun.AddDays(-1), bugun),
            CalsalorAralik.BuHafta => (pazartesi, pazartesi.AddDays(7)),
            CalsalorAralik.GecenHafta => (pazartesi.AddDays(-7), pazartesi),
            CalsalorAralik.BuAy => (buAyBas, buAyBas.AddMonths(1)),
            CalsalorAralik.GecenAy => (buAyBas.AddMonths(-1), buAyBas),
            CalsalorAralik.BuCeyrek => (ceyrekBas, ceyrekBas.AddMonths(3)),
            CalsalorAralik.GecenCeyrek => (ceyrekBas.AddMonths(-3), ceyrekBas),
            CalsalorAralik.BuYil => (yilBas, yilBas.AddYears(1)),
            CalsalorAralik.GecenYil => (yilBas.AddYears(-1), yilBas),
            CalsalorAralik.Son30Gun => (bugun.AddDays(-29), bugun.AddDays(1)),
            // Geçersiz/ters özel tarih güvenli Bu Ay'a düşer.
            CalsalorAralik.Ozel when !OzelGecerli(ozelBas, ozelBit) => Yerel(CalsalorAralik.BuAy, yerelSimdi),
            CalsalorAralik.Ozel => (ozelBas!.Value.ToDateTime(TimeOnly.MinValue), ozelBit!.Value.ToDateTime(TimeOnly.MinValue).AddDays(1)),
            _ => (null, null)
        };
    }

    /// <summary>Özel için iki tarih de dolu VE bas ≤ bit olmalı.</summary>
    public static bool OzelGecerli(DateOnly? bas, DateOnly? bit) => bas is not null && bit is not null && bas <= bit;

    /// <summary>Aralık türü <see cref="CalsalorAralik.BuAy"/>'dan sonra tanımlanan (geniş) türlerden mi.</summary>
    public static bool GenisMi(CalsalorAralik tur) => tur > CalsalorAralik.BuAy;

    /// <summary>
    /// <see cref="Yerel"/> sonucunun başlangıç ve bitişini yerel saat kabul edip UTC'ye çevirir.
    /// </summary>
    public static (DateTime? Baslangic, DateTime? Bitis) Utc(CalsalorAralik tur, DateTime yerelSimdi, DateOnly? ozelBas = null, DateOnly? ozelBit = null)
    {
        // The bounds are treated as the machine's local time zone regardless of their Kind, so the
        // server's zone decides the UTC result.
        static DateTime? Cevir(DateTime? yerel) => yerel is null ? null : DateTime.SpecifyKind(yerel.Value, DateTimeKind.Local).ToUniversalTime();
        var (bas, bit) = Yerel(tur, yerelSimdi, ozelBas, ozelBit);
        return (Cevir(bas), Cevir(bit));
    }

    /// <summary><see cref="Yerel"/> sonucunun gün (<see cref="DateOnly"/>) karşılığı; bitiş yine dışarıda.</summary>
    public static (DateOnly? Baslangic, DateOnly? Bitis) Gun(CalsalorAralik tur, DateTime yerelSimdi, DateOnly? ozelBas = null, DateOnly? ozelBit = null)
    {
        var (bas, bit) = Yerel(tur, yerelSimdi, ozelBas, ozelBit);
        return (bas is null ? null : DateOnly.FromDateTime(bas.Value), bit is null ? null : DateOnly.FromDateTime(bit.Value));
    }

    /// <summary>
    /// <paramref name="simdi"/>'yi <paramref name="ofset"/> saat dilimine çevirip aralığı orada çözer; sınırlar aynı ofsetle döner.
    /// </summary>
    public static (DateTimeOffset? Baslangic, DateTimeOffset? Bitis) Ofsetli(CalsalorAralik tur, DateTimeOffset simdi, TimeSpan ofset, DateOnly? ozelBas = null, DateOnly? ozelBit = null)
    {
        var yerel = simdi.ToOffset(ofset);
        // The clock time in the target offset is resolved, so "today" follows that offset and not
        // the machine's zone.
        var (bas, bit) = Yerel(tur, yerel.DateTime, ozelBas, ozelBit);
        return (bas is null ? null : new DateTimeOffset(bas.Value, ofset), bit is null ? null : new DateTimeOffset(bit.Value, ofset));
    }

    /// <summary><see cref="CalsalorAralik.Ozel"/> için <c>Ozel|bas|bit</c> (<c>yyyy-MM-dd</c>, bitiş dahil) metnini döndürür.</summary>
    public static string OzelMetni(DateOnly bas, DateOnly bit) =>
        $"{CalsalorAralik.Ozel}|{bas.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}|{bit.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary><see cref="OzelMetni"/> biçimindeki metni çözer; geçersiz girdide veya ters aralıkta <c>null</c>.</summary>
    public static (DateOnly Bas, DateOnly Bit)? OzelCoz(string? metin)
    {
        var p = metin?.Split('|');
        // The prefix is compared case-insensitively; OzelMetni writes "Ozel".
        if (p is not { Length: 3 } || !string.Equals(p[0], "Ozel", StringComparison.OrdinalIgnoreCase)) return null;
        var k = System.Globalization.CultureInfo.InvariantCulture;
        return DateOnly.TryParseExact(p[1], "yyyy-MM-dd", k, System.Globalization.DateTimeStyles.None, out var bas)
            && DateOnly.TryParseExact(p[2], "yyyy-MM-dd", k, System.Globalization.DateTimeStyles.None, out var bit)
            && OzelGecerli(bas, bit)
                ? (bas, bit)
                : null;
    }

    /// <summary>"22.10.2025 – 28.10.2025" gibi kapalı ekran özeti; sınırı olmayan aralıkta <c>null</c>.</summary>
    public static string? Ozet(CalsalorAralik tur, DateTime yerelSimdi, DateOnly? ozelBas = null, DateOnly? ozelBit = null)
    {
        var (bas, bit) = Yerel(tur, yerelSimdi, ozelBas, ozelBit);
        if (bas is null || bit is null) return null;
        // The end is exclusive, so one day is removed to show the last included day; a one-day
        // range shows a single date.
        var son = bit.Value.AddDays(-1);
        return bas.Value == son
            ? bas.Value.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : bas.Value.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) + " – " + son.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }
}
