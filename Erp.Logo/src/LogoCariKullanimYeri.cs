/*
 * Holds five usage flags for a Logo account, one each for purchase, sales, import, export and
 * finance, and turns text into those flags and back. Coz returns the type-based defaults from
 * Varsayilan when the input is empty. Otherwise it normalizes the input with Sade and compares it
 * with the code, Turkish label and English label of each entry in Secenekler. If none of those
 * match, it reads the input as a list of separated flag names. Ozet renders the flags back as
 * readable text.
 */
namespace Erp.Logo;

/// <summary>
/// Bir carinin Logo'da hangi işlemlerde kullanılabileceğini belirten bayraklar:
/// alış, satış, ithalat, ihracat ve finans.
/// </summary>
public sealed record LogoCariKullanimYeri(
    bool Alis,
    bool Satis,
    bool Ithalat,
    bool Ihracat,
    bool Finans)
{
    /// <summary>UI/uyumluluk kodu; <see cref="Secenekler"/> ile aynı anahtarlar.</summary>
    public static class Kodlar
    {
        /// <summary>
        /// These keys are matched only after Sade normalization, so the underscores and letter case
        /// do not take part in the comparison.
        /// </summary>
        public const string Otomatik = "OTOMATIK";
        public const string AlisSatis = "ALIS_SATIS";
        public const string YalnizSatis = "SATIS";
        public const string YalnizAlis = "ALIS";
        public const string Ihracat = "IHRACAT";
        public const string Ithalat = "ITHALAT";
        public const string DisTicaret = "DIS_TICARET";
        public const string Finans = "FINANS";
    }

    /// <summary>Cari türünden makul bir varsayılan.</summary>
    public static LogoCariKullanimYeri Varsayilan(int tur, bool yurtDisi = false)
    {
        // A type of 3 counts as both purchase-like and sales-like, so Varsayilan(3, true) sets all
        // five flags. A type outside 1–3 sets only finance.
        var alisLike = tur is 2 or 3;
        var satisLike = tur is 1 or 3;
        return new LogoCariKullanimYeri(alisLike, satisLike, yurtDisi && alisLike, yurtDisi && satisLike, true);
    }

    /// <summary>
    /// Kod, Türkçe/İngilizce ad ya da ayraçlarla ayrılmış bayrak listesi olarak gelen girdiyi çözer;
    /// tanınmayan girdide null döner.
    /// </summary>
    public static LogoCariKullanimYeri? Coz(string deger, int tur, bool yurtDisi = false)
    {
        var deger2 = (deger ?? "").Trim();
        // Null or whitespace-only input is not rejected; it falls back to the defaults for the
        // account type.
        if (deger2.Length == 0) return Varsayilan(tur, yurtDisi);
        // For example, "Alış + satış" becomes "ALISSATIS", which equals the normalized ALIS_SATIS
        // code and selects that entry.
        var sade = Sade(deger2);
        foreach (var (kod, tr, en, o) in Secenekler)
        {
            // The OTOMATIK entry stores no flags, so matching it yields the type-based defaults
            // instead.
            if (sade == Sade(kod) || sade == Sade(tr) || sade == Sade(en)) return o ?? Varsayilan(tur, yurtDisi);
        }

        var alis = false; var satis = false; var ithalat = false; var ihracat = false; var finans = false;
        // For example, "Satış + ihracat" matches no entry as a whole. It splits into SATIS and
        // IHRACAT, which set sales and export while finance stays false.
        foreach (var parca in deger2.Split(new[] { ',', ';', '+', '/', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (Sade(parca))
            {
                case "ALIS": case "PURCHASE": case "PURCHBRWS": alis = true; break;
                case "SALESBRWS": case "SATIS": case "SALES": satis = true; break;
                case "ITHALAT": case "IMPBRWS": case "IMPORT": ithalat = true; break;
                case "IHRACAT": case "EXPBRWS": case "EXPORT": ihracat = true; break;
                case "FINANCE": case "FINBRWS": case "FINANS": finans = true; break;
                // One unrecognized token rejects the whole input, even when the other tokens were
                // valid.
                default: return null;
            }
        }

        // Input made only of separators, such as "+;", produces no tokens and returns null here.
        return !(alis || satis || ithalat || ihracat || finans) ? null : new LogoCariKullanimYeri(alis, satis, ithalat, ihracat, finans);
    }

    public string Ozet(bool ingilizce = false)
    {
        var parcalar = new List<string>(5);
        if (Alis) parcalar.Add(ingilizce ? "Purchase" : "Alış");
        if (Satis) parcalar.Add(ingilizce ? "Sales" : "Satış");
        if (Ithalat) parcalar.Add(ingilizce ? "Import" : "İthalat");
        if (Ihracat) parcalar.Add(ingilizce ? "Export" : "İhracat");
        if (Finans) parcalar.Add(ingilizce ? "Finance" : "Finans");
        // Names are always joined in the fixed order purchase, sales, import, export, finance,
        // whatever order the input used.
        if (parcalar.Count > 0) return string.Join(" + ", parcalar);
        return ingilizce ? "none" : "hiçbiri";
    }

    /// <summary>Türkçe/İngilizce ekranda gösterilebilecek, hazır kullanım örnekleri.</summary>
    public static IReadOnlyList<(string Kod, string Tr, string En, LogoCariKullanimYeri? O)> Secenekler { get; } = new (string, string, string, LogoCariKullanimYeri?)[]
    {
        (Kodlar.Otomatik, "Cari türüne göre (önerilen)", "By account type (recommended)", null),
        (Kodlar.AlisSatis, "Alış + satış + finans", "Purchase + sales + finance", new LogoCariKullanimYeri(true, true, false, false, true)),
        (Kodlar.YalnizSatis, "Satış + finans", "Sales + finance", new LogoCariKullanimYeri(false, true, false, false, true)),
        (Kodlar.YalnizAlis, "Alış + finans", "Purchase + finance", new LogoCariKullanimYeri(true, false, false, false, true)),
        (Kodlar.Ihracat, "Satış + ihracat + finans", "Sales + export + finance", new LogoCariKullanimYeri(false, true, false, true, true)),
        (Kodlar.Ithalat, "Alış + ithalat + finans", "Purchase + import + finance", new LogoCariKullanimYeri(true, false, true, false, true)),
        (Kodlar.DisTicaret, "Hepsi (alış, satış, ithalat, ihracat, finans)", "All (purchase, sales, import, export, finance)", new LogoCariKullanimYeri(true, true, true, true, true)),
        (Kodlar.Finans, "Yalnız finans", "Finance only", new LogoCariKullanimYeri(false, false, false, false, true)),
    };

    /// <summary>Karşılaştırma için Türkçe harfleri sadeleştirir, büyük harfe çevirir ve harf/rakam dışını atar.</summary>
    private static string Sade(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s.Trim())
        {
            // Dotted and dotless i in both cases all map to 'I', so "İthalat", "ithalat" and
            // "ITHALAT" compare equal.
            var c = ch switch
            {
                'i' or 'İ' or 'I' or 'ı' => 'I',
                'ş' or 'Ş' => 'S',
                'ç' or 'Ç' => 'C',
                'ğ' or 'Ğ' => 'G',
                'ü' or 'Ü' => 'U',
                'ö' or 'Ö' => 'O',
                _ => char.ToUpperInvariant(ch),
            };
            // Spaces and punctuation are dropped, which lets labels such as "Satış + finans"
            // compare as "SATISFINANS".
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }

        return sb.ToString();
    }
}
