using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Calsalor.Blazor;

/// <summary>Temizleme ayarları.</summary>
public sealed record CalsalorTemizlikSecenekleri
{
    /// <summary>Biçim dönüşümlerinde kullanılan kültür (varsayılan Türkçe). Ondalık ayırıcı bunun <c>NumberFormat</c>'ından okunur.</summary>
    public CultureInfo Kultur { get; init; } = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Akıllı tırnak / tipografik tire kuralı uygulansın mı (varsayılan <see langword="false"/>).</summary>
    public bool TirnakVeTireNormalize { get; init; }

    /// <summary>Sayı/tarih/e-posta/kimlik/IBAN alanlarında bozuk girdi <see cref="CalsalorGirdiHatasi"/> olarak raporlansın mı.</summary>
    public bool Dogrula { get; init; } = true;

    /// <summary>Varsayılan ayarlar (tek kez kurulur, tüm çağrılar bunu paylaşır).</summary>
    public static CalsalorTemizlikSecenekleri Varsayilan { get; } = new();
}

/// <summary>
/// <para>Forma/dosyadan gelen metni ekranda görülmeyen karakterlerden ve biçim bozukluklarından arındıran SAF yardımcı.</para>
/// <para>Ele alınanlar: başta-sondaki/çift boşluk, NBSP, sıfır genişlikli karakter ve BOM, kontrol karakteri, akıllı tırnak/uzun tire,
/// Excel'in yazdığı sayı/tarih/TCKN/IBAN biçimleri. Yapılan her işlem adediyle birlikte raporlanır.</para>
/// </summary>
public static partial class CalsalorGirdiTemizleyici
{
    /// <summary>Geçici yer tutucu (boşluk yerine kullanılır; özel kullanım alanındaki U+E000).</summary>
    private const char Yer = '\uE000';

    [GeneratedRegex(@"^[+-]?\d+(?:[.,]\d+)?[Ee][+-]?\d+$")]
    private static partial Regex BilimselRx();

    [GeneratedRegex(@"^\d{5}$")]
    private static partial Regex SeriRx();

    /// <summary>
    /// Tek bir metni temizler ve raporlar.
    /// </summary>
    public static CalsalorTemizlikSonucu Temizle(string? metin, CalsalorAlanTuru tur, CalsalorTemizlikSecenekleri? secenekler = null)
    {
        // When no options are given, the single shared default instance is used.
        var s = secenekler ?? CalsalorTemizlikSecenekleri.Varsayilan;
        var giris = metin ?? string.Empty;
        var say = new Sayac();
        var g = Karakterler(giris, tur == CalsalorAlanTuru.CokSatir, s.TirnakVeTireNormalize, say);
        g = Bosluklar(g, tur == CalsalorAlanTuru.CokSatir, say);
        var hata = CalsalorGirdiHatasi.Yok;
        switch (tur)
        {
            case CalsalorAlanTuru.Kimlik: (g, hata) = KimlikIsle(g, s, say); break;
            case CalsalorAlanTuru.Iban: (g, hata) = IbanIsle(g, s, say); break;
            case CalsalorAlanTuru.Kod:
                // Code fields are only flagged for scientific notation and never converted,
                // because their digits may already be lost.
                g = ExcelIsaretiKaldir(g, say);
                if (BilimselRx().IsMatch(g)) hata = CalsalorGirdiHatasi.BilimselGosterim;
                break;
            case CalsalorAlanTuru.Sayi: (g, hata) = SayiIsle(g, s, say); break;
            case CalsalorAlanTuru.Tarih: (g, hata) = TarihIsle(g, s, say); break;
            case CalsalorAlanTuru.Eposta: (g, hata) = EpostaIsle(g, s, say); break;
        }
        // An empty result never carries an error, whatever the type handler reported, so a blank
        // field is always valid.
        if (g.Length == 0) hata = CalsalorGirdiHatasi.Yok;
        return new CalsalorTemizlikSonucu(giris, g, say.Liste(), hata);
    }

    /// <summary>Tüm metinleri temizler (tablo yapıştırmak / içe aktarım için; metinlerin sırası korunur).</summary>
    public static IReadOnlyList<CalsalorTemizlikSonucu> TemizleToplu(IEnumerable<string?> metinler, CalsalorAlanTuru tur, CalsalorTemizlikSecenekleri? secenekler = null)
    {
        ArgumentNullException.ThrowIfNull(metinler);
        return metinler.Select(m => Temizle(m, tur, secenekler)).ToList();
    }

    /// <summary>
    /// Sonuçları bulgu türüne göre toplar (gösterim için; çağıranın bütün satırı tekrar dolaşmasına gerek kalmasın diye).
    /// Aynı bulgu birden çok satırda geçiyorsa adedi toplanır.
    /// </summary>
    public static CalsalorTemizlikRaporu Ozetle(IEnumerable<CalsalorTemizlikSonucu> sonuclar)
    {
        ArgumentNullException.ThrowIfNull(sonuclar);
        // The input is materialised once, so a lazy sequence is not enumerated once per count.
        var liste = sonuclar as IReadOnlyCollection<CalsalorTemizlikSonucu> ?? sonuclar.ToList();
        var bulgular = liste.SelectMany(x => x.Islemler).GroupBy(k => k.Islem)
            .OrderBy(g => g.Key)
            .Select(g => new CalsalorTemizlikKaydi(g.Key, g.Sum(k => k.Adet))).ToList();
        return new CalsalorTemizlikRaporu(liste.Count, liste.Count(x => x.Degisti), liste.Count(x => !x.Gecerli), bulgular);
    }

    /// <summary>Temizlenip Türkçe harf dönüşümüyle büyük harfe çevrilmiş hâli — mükerrer / karşılaştırma anahtarı olarak.</summary>
    public static string MukerrerAnahtar(string? metin, CultureInfo? kultur = null)
    {
        var k = kultur ?? CultureInfo.GetCultureInfo("tr-TR");
        // The given culture is used only for uppercasing. Cleaning always uses the single-line
        // rules and default options.
        return Temizle(metin, CalsalorAlanTuru.TekSatir).Metin.ToUpper(k);
    }

    /// <summary>İki metin temizlendikten sonra Türkçe büyük harf dönüşümüyle eşit mi (ı/i, ş/Ş…).</summary>
    public static bool TurkceEsit(string? a, string? b) => string.Equals(MukerrerAnahtar(a), MukerrerAnahtar(b), StringComparison.Ordinal);

    // ---------------------------------------------------------------------
    // Karakter temizliği
    //   CR tek başına ve CRLF çifti TEK satır sonu sayılır; LF, NEL ve Unicode satır/paragraf ayırıcıları da satır sonudur.
    //   Akıllı tırnaklar ve Unicode tire ailesi (– — −) yalnız tırnak/tire normalizasyonu açıkken sadeleştirilir.
    // ---------------------------------------------------------------------
    private static string Karakterler(string g, bool cokSatir, bool tirnakTire, Sayac say)
    {
        var sb = new StringBuilder(g.Length);
        for (var i = 0; i < g.Length; i++)
        {
            var c = g[i];
            switch (c)
            {
                case '\r':
                    // A CR counts only in single-line fields. In a multi-line field it just
                    // becomes '\n', the normal break there.
                    say.Ekle(CalsalorTemizlikIslemi.SatirSonu, !cokSatir ? 1 : 0);
                    // Skipping the LF of a CRLF pair makes the pair give a single break and a
                    // single count.
                    if (i + 1 < g.Length && g[i + 1] == '\n') i++;
                    // In a single-line field a break becomes the placeholder, not a space. This
                    // lets SatirBosluk tell replaced characters from typed spaces, so neither is
                    // counted twice.
                    sb.Append(cokSatir ? '\n' : Yer);
                    break;
                case '\n':
                case '\x85': // NEL
                case '\u2028':
                case '\u2029':
                    // A plain LF in a multi-line field is normal and adds 0. NEL and U+2028/U+2029
                    // are always counted, because they are replaced in both field kinds.
                    say.Ekle(CalsalorTemizlikIslemi.SatirSonu, cokSatir && c == '\n' ? 0 : 1); // çok satırlı alanda \n zaten normal, sayılmaz
                    sb.Append(cokSatir ? '\n' : Yer);
                    break;
                case '\t':
                    say.Ekle(CalsalorTemizlikIslemi.Sekme);
                    sb.Append(Yer);
                    break;
                case '\u00a0': // NBSP — ekranda görünmeyen bölünmez boşluk
                case '\u2007': // sayı boşluğu (figure space)
                case '\u202f': // dar bölünmez boşluk
                    say.Ekle(CalsalorTemizlikIslemi.BolunmezBosluk);
                    sb.Append(Yer);
                    break;
                case '\u200b':
                case '\u200c':
                case '\u200d':
                case '\u2060': // sıfır genişlikli: kopyalarken araya girer, silinir
                    say.Ekle(CalsalorTemizlikIslemi.SifirGenislik);
                    break;
                case '\ufeff': // dosyanın/hücrenin başına düşer
                    say.Ekle(CalsalorTemizlikIslemi.Bom);
                    break;
                case '\xad': // yumuşak tire: değeri bozar, siliniyor
                    say.Ekle(CalsalorTemizlikIslemi.YumusakTire);
                    break;
                default:
                    // The quote and dash rules run only when the option is on. Their `continue`
                    // goes to the next character, skipping the control check and the plain append.
                    if (tirnakTire)
                    {
                        switch (c)
                        {
                            // Akıllı çift tırnaklar
                            case '”' or '“' or '„' or '«' or '»':
                                say.Ekle(CalsalorTemizlikIslemi.AkilliTirnak);
                                sb.Append('"');
                                continue;
                            // Akıllı tek tırnaklar — aynı türde sayılır
                            case '‘' or '’' or '‚':
                                say.Ekle(CalsalorTemizlikIslemi.AkilliTirnak);
                                sb.Append('\'');
                                continue;
                            case '–' or '—' or '−': // uzun tire ve eksi işareti
                                say.Ekle(CalsalorTemizlikIslemi.UzunTire);
                                sb.Append('-');
                                continue;
                        }
                    }

                    // Control characters, LRM/RLM and the bidi embedding, override and isolate
                    // marks are dropped. They are invisible but change how the value reads or
                    // compares.
                    if (char.IsControl(c) || c is '\u200e' or '\u200F' || c is '\x202a' or '\x202b' or '\x202c' or '\x202d' or '\x202e' || c is '\x2066' or '\x2067' or '\x2068' or '\x2069')
                    {
                        say.Ekle(CalsalorTemizlikIslemi.KontrolKarakteri);
                        break;
                    }

                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>Satırın her iki ucundaki boşlukları siler ve ARKA ARKAYA boşlukları TEK boşluğa indirir. Çok satırlı alanda her satır ayrı temizlenir, baştaki ve sondaki boş satırlar silinir.</summary>
    private static string Bosluklar(string g, bool cokSatir, Sayac say)
    {
        if (!cokSatir)
        {
            return SatirBosluk(g, say);
        }

        // Splitting on '\n' alone is enough, because Karakterler has already turned every break in
        // a multi-line field into '\n'.
        var satirlar = g.Split('\n').Select(x => SatirBosluk(x, say)).ToList();
        // Baştaki boş satırlar atlanır
        var bas = 0;
        while (bas < satirlar.Count && satirlar[bas].Length == 0)
        {
            bas++;
        }

        var son = satirlar.Count - 1;
        while (son >= bas && satirlar[son].Length == 0)
        {
            son--;
        }

        // Sondaki boş satırlar atlanır, silinen satır sonları sayılır
        say.Ekle(CalsalorTemizlikIslemi.SatirSonu, bas > son ? satirlar.Count - 1 : satirlar.Count - (son - bas + 1));
        return bas > son ? string.Empty : string.Join('\n', satirlar.Skip(bas).Take(son - bas + 1));
    }

    private static string SatirBosluk(string g, Sayac say)
    {
        static bool Bosluk(char n) => n is ' ' or Yer;
        var bas = 0;
        while (bas < g.Length && Bosluk(g[bas]))
        {
            bas++;
        }

        var son = g.Length - 1;
        while (son >= bas && Bosluk(g[son]))
        {
            son--;
        }

        // Kenarlardaki sıradan boşluklar sayılır
        var kenar = 0;
        for (var i = 0; i < g.Length; i++)
        {
            // Only ordinary spaces are counted as edge spaces. Edge placeholders are dropped too,
            // but they were already counted by Karakterler.
            if ((i < bas || i > son) && g[i] == ' ')
            {
                kenar++;
            }
        }

        say.Ekle(CalsalorTemizlikIslemi.BasSonBosluk, kenar);
        var sb = new StringBuilder(son - bas + 1);
        var ortaFazla = 0;
        for (var i = bas; i <= son; i++)
        {
            if (!Bosluk(g[i]))
            {
                sb.Append(g[i]);
                continue;
            }

            var j = i;
            var uzun = 0;
            var bolunmez = false;
            while (j <= son && Bosluk(g[j]))
            {
                if (g[j] == ' ')
                {
                    uzun++;
                }
                else
                {
                    bolunmez = true;
                }

                j++;
            }

            // In a run that holds a placeholder (a tab, break or special space), every ordinary
            // space counts as extra, because the placeholder was already counted in its own
            // category. Otherwise one space is kept: "a␠␠␠b" counts 2, and "a␠NBSP␠b" also counts
            // 2.
            ortaFazla += bolunmez ? uzun : uzun - 1;
            sb.Append(' ');
            i = j - 1;
        }

        say.Ekle(CalsalorTemizlikIslemi.CiftBosluk, ortaFazla);
        return sb.ToString();
    }

    private static string ExcelIsaretiKaldir(string t, Sayac say)
    {
        // Length > 1 keeps a lone apostrophe as the value. Otherwise the text marker is removed
        // along with the spaces after it.
        if (t.Length > 1 && t[0] == '\'')
        {
            say.Ekle(CalsalorTemizlikIslemi.ExcelMetinIsareti);
            return t[1..].TrimStart();
        }

        return t;
    }

    private static string AraBosluklariKaldir(string t, Sayac say)
    {
        var n = t.Count(c => c == ' ');
        if (n == 0)
        {
            return t;
        }

        say.Ekle(CalsalorTemizlikIslemi.AraBosluk, n);
        return t.Replace(" ", string.Empty, StringComparison.Ordinal);
    }

    // Rakamlar
    // ---------------------------------------------------------------------
    private static (string G, CalsalorGirdiHatasi H) KimlikIsle(string t, CalsalorTemizlikSecenekleri s, Sayac say)
    {
        t = ExcelIsaretiKaldir(t, say);
        if (BilimselRx().IsMatch(t))
        {
            // A scientific-notation value is returned before spaces are removed. Its digits are
            // already lost, so no other check applies.
            return (t, CalsalorGirdiHatasi.BilimselGosterim); // Excel bilimsel gösterime çevirmiş, rakamlar GÜVENİLMEZ
        }

        t = AraBosluklariKaldir(t, say);
        if (!s.Dogrula || t.Length == 0)
        {
            return (t, CalsalorGirdiHatasi.Yok);
        }

        if (!t.All(char.IsAsciiDigit))
        {
            return (t, CalsalorGirdiHatasi.KimlikKarakter);
        }

        // 9 digits usually means Excel dropped a leading zero, 10 is checked as a tax number and
        // 11 as an identity number. Any other length is an error.
        var hata = t.Length switch
        {
            9 => CalsalorGirdiHatasi.KimlikBastakiSifir, // Baştaki sıfır düşmüş
            10 => CalsalorKimlikDogrulayici.VknGecerli(t) ? CalsalorGirdiHatasi.Yok : CalsalorGirdiHatasi.VknSaglama,
            11 => CalsalorKimlikDogrulayici.TcknGecerli(t) ? CalsalorGirdiHatasi.Yok : CalsalorGirdiHatasi.TcknSaglama,
            _ => CalsalorGirdiHatasi.KimlikUzunluk,
        };
        return (t, hata);
    }

    private static (string G, CalsalorGirdiHatasi H) IbanIsle(string t, CalsalorTemizlikSecenekleri s, Sayac say)
    {
        t = ExcelIsaretiKaldir(t, say);
        if (BilimselRx().IsMatch(t))
        {
            return (t, CalsalorGirdiHatasi.BilimselGosterim);
        }

        t = AraBosluklariKaldir(t, say);

        // Invariant uppercasing keeps 'i' as 'I'. Turkish rules would give 'İ' and break the IBAN.
        var u = t.ToUpperInvariant(); // Türkçe kuralı değil — IBAN kültürden bağımsızdır
        if (!string.Equals(u, t, StringComparison.Ordinal))
        {
            say.Ekle(CalsalorTemizlikIslemi.BuyukHarf);
            t = u;
        }

        return !s.Dogrula || t.Length == 0
            ? (t, CalsalorGirdiHatasi.Yok)
            : (t, CalsalorKimlikDogrulayici.IbanGecerli(t) ? CalsalorGirdiHatasi.Yok : CalsalorGirdiHatasi.IbanGecersiz);
    }
    // E-posta

    private static (string G, CalsalorGirdiHatasi H) EpostaIsle(string t, CalsalorTemizlikSecenekleri s, Sayac say)
    {
        // A "mailto:" prefix is removed, in any case, without being counted.
        if (t.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            t = t[7..];
        }

        t = AraBosluklariKaldir(t, say);
        // Only the part after the last '@' is lowercased. The local part keeps its case, and text
        // with no '@' or a leading '@' is left as is.
        var at = t.LastIndexOf('@');
        if (at > 0)
        {
            t = t[..(at + 1)] + t[(at + 1)..].ToLowerInvariant();
        }

        return !s.Dogrula || t.Length == 0
            ? (t, CalsalorGirdiHatasi.Yok)
            : (t, CalsalorKimlikDogrulayici.EpostaGecerli(t) ? CalsalorGirdiHatasi.Yok : CalsalorGirdiHatasi.EpostaGecersiz);
    }
    // ---------------------------------------------------------------------

    private static (string G, CalsalorGirdiHatasi H) SayiIsle(string t, CalsalorTemizlikSecenekleri s, Sayac say)
    {
        if (t.Length == 0)
        {
            return (t, CalsalorGirdiHatasi.Yok);
        }

        var nf = s.Kultur.NumberFormat;
        var temiz = t.Replace(" ", string.Empty, StringComparison.Ordinal);
        var neg = false;
        // Accounting-style "(12)" is negative. Length > 2 keeps "()" from becoming an empty
        // number.
        if (temiz.Length > 2 && temiz[0] == '(' && temiz[^1] == ')')
        {
            neg = true;
            temiz = temiz[1..^1];
        }

        // A trailing minus, as in "12-", is negative unless the text also starts with '-'.
        if (temiz.EndsWith('-') && temiz.Length > 1 && !temiz.StartsWith('-'))
        {
            neg = true;
            temiz = temiz[..^1];
        }

        var sayi = SayiCoz(temiz, nf.NumberDecimalSeparator);
        if (sayi is null)
        {
            // On failure the original text is returned unchanged, with its spaces and parentheses
            // intact.
            return (t, s.Dogrula ? CalsalorGirdiHatasi.SayiGecersiz : CalsalorGirdiHatasi.Yok);
        }

        var x = neg ? -sayi.Value : sayi.Value;
        // The result is rewritten in the chosen culture's format. The count rises only when this
        // text differs from the input.
        var g = x.ToString(s.Kultur);
        if (!string.Equals(g, t, StringComparison.Ordinal))
        {
            say.Ekle(CalsalorTemizlikIslemi.SayiBicimi);
        }

        return (g, CalsalorGirdiHatasi.Yok);
    }

    /// <summary>
    /// Ayırıcısı belirsiz biçimdeki metni ondalık sayıya çözer; çözülemezse <c>null</c> döner.
    /// <para>Nokta ve virgülün ikisi de varsa sonda kalan ondalık ayırıcıdır. Tek ayırıcı varsa ve kültürün ondalık ayırıcısı değilse,
    /// arkasında tam 3 rakam olduğunda (üs yoksa) binlik ayırıcı sayılır.</para>
    /// </summary>
    private static decimal? SayiCoz(string g, string kulturOndalik)
    {
        var ussuz = g;
        var ust = string.Empty;
        // ussBas > 0 means a leading 'e' is never treated as an exponent. The whole text then goes
        // to the parse and fails there.
        var ussBas = g.IndexOfAny(['e', 'E']);
        if (ussBas > 0)
        {
            ussuz = g[..ussBas];
            ust = g[ussBas..];
        }

        var nokta = ussuz.Count(c => c == '.');
        var virgul = ussuz.Count(c => c == ',');
        char? ondalik = null;
        if (nokta > 0 && virgul > 0)
        {
            // With both separators, the last one is the decimal: "1.234,56" and "1,234.56" both
            // give 1234.56.
            ondalik = ussuz.LastIndexOf('.') > ussuz.LastIndexOf(',') ? '.' : ',';
        }
        else if (nokta + virgul == 1)
        {
            var f = nokta == 1 ? '.' : ',';
            var sagdaki = ussuz.Length - ussuz.IndexOf(f) - 1;
            // Example in tr-TR (decimal ','): "1.234" becomes 1234, because '.' is not the
            // culture's separator and is followed by exactly 3 digits. "1.5" becomes 1.5. "1,234"
            // becomes 1.234, because ',' is the culture's separator. "1234.567" stays 1234.567,
            // because a thousands group has at most 3 digits before it.
            ondalik = kulturOndalik == f.ToString() || sagdaki != 3 || ust.Length > 0
                || ussuz[..ussuz.IndexOf(f)].TrimStart('-', '+').Length > 3 ? f : null; // kültürün ayırıcısı değilse ve arkasında tam 3 rakam varsa binlik ayırıcıdır
        }

        // Seçilenden başkaları kaldırılır
        var sb = new StringBuilder(ussuz.Length);
        foreach (var c in ussuz)
        {
            if (c is ',' or '.')
            {
                if (c == ondalik)
                {
                    sb.Append('.');
                }
            }
            else
            {
                sb.Append(c);
            }
        }

        sb.Append(ust);
        // Every kept separator has become '.', so the parse uses the invariant culture. Anything
        // left over, such as letters, makes it return null.
        return decimal.TryParse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : null;
    }
    // ---------------------------------------------------------------------

    private static readonly string[] TarihBicimleri =
    [
        "d.M.yyyy", "d.M.yy", "d'/'M'/'yyyy", "d'/'M'/'yy", "d-M-yyyy", "yyyy-M-d", "yyyy.M.d", "yyyyMMdd", "d.M.yyyy H:mm", "d.M.yyyy H:mm:ss", "d'/'M'/'yyyy H:mm",
        "yyyy-M-d H:mm:ss", "yyyy-M-dTH:mm:ss",
    ];

    private static (string G, CalsalorGirdiHatasi H) TarihIsle(string t, CalsalorTemizlikSecenekleri s, Sayac say)
    {
        if (t.Length == 0)
        {
            return (t, CalsalorGirdiHatasi.Yok);
        }

        // Excel tarih seri numarası: 1899-12-30'dan beri geçen gün sayısı
        if (SeriRx().IsMatch(t))
        {
            var d = new DateTime(1899, 12, 30).AddDays(int.Parse(t, CultureInfo.InvariantCulture));
            say.Ekle(CalsalorTemizlikIslemi.ExcelTarihSeri);
            // The output always uses the invariant "dd.MM.yyyy" format, whatever the chosen
            // culture.
            return (d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), CalsalorGirdiHatasi.Yok);
        }

        // The culture only affects parsing. Two-digit years follow its calendar's century rule.
        if (DateTime.TryParseExact(t, TarihBicimleri, s.Kultur, DateTimeStyles.AllowWhiteSpaces, out var dt))
        {
            var g = dt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            if (!string.Equals(g, t, StringComparison.Ordinal))
            {
                say.Ekle(CalsalorTemizlikIslemi.TarihBicimi);
            }

            return (g, CalsalorGirdiHatasi.Yok);
        }

        // An unparsed date is returned as typed, and flagged only when validation is on.
        return (t, s.Dogrula ? CalsalorGirdiHatasi.TarihGecersiz : CalsalorGirdiHatasi.Yok);
    }

    /// <summary>
    /// Keeps operations in the order they first appeared, adding up repeated counts.
    /// </summary>
    private sealed class Sayac
    {
        private readonly List<CalsalorTemizlikIslemi> sira = [];
        private readonly Dictionary<CalsalorTemizlikIslemi, int> adet = [];

        public void Ekle(CalsalorTemizlikIslemi islem, int n = 1)
        {
            // A zero or negative count is ignored, so callers can pass computed counts without
            // checking them, and an unused operation never appears in the list.
            if (n <= 0)
            {
                return;
            }

            if (adet.TryGetValue(islem, out var a))
            {
                adet[islem] = a + n;
            }
            else
            {
                adet[islem] = n;
                sira.Add(islem);
            }
        }

        public IReadOnlyList<CalsalorTemizlikKaydi> Liste() => [.. sira.Select(i => new CalsalorTemizlikKaydi(i, adet[i]))];
    }
}
