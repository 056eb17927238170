// STAND-IN: Logo nesnelerinin veri nesnesi (kart ya da fiş; UnityObjects "Data") yerine geçer. Alanlar
// ad-değer olarak tutulur; Post, adı türün Logo tablosunda kolon olan alanları o tabloya yazar (satırlar
// satır tablosuna), Read tablodan okur, Delete siler. Ad eşlemesi yalnız projenin yazdığı XML adları için.
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace LogoNesneleri;

/// <summary>Logo veri nesnesi: <c>New</c>, <c>Read</c>, <c>Post</c>, <c>Delete</c>, <c>DataFields</c>, hata alanları.</summary>
public sealed class VeriNesnesi
{
    /// <summary>Veri nesnesi türü → (başlık tablosu, dönem tablosu mu, satır tablosu, satırın başlık kolonu).</summary>
    private static readonly Dictionary<int, (string Tablo, bool Donemli, string? Satir, string? Bag)> Turler = new()
    {
        [0] = ("ITEMS", false, null, null),
        [3] = ("UNITSETF", false, "UNITSETL", "UNITSETREF"),
        [16] = ("STFICHE", true, "STLINE", "STFICHEREF"),
        [17] = ("STFICHE", true, "STLINE", "STFICHEREF"),
        [18] = ("INVOICE", true, "STLINE", "INVOICEREF"),
        [19] = ("INVOICE", true, "STLINE", "INVOICEREF"),
        [24] = ("BNFICHE", true, "BNFLINE", "SOURCEFREF"),
        [25] = ("EMUHACC", false, null, null),
        [26] = ("EMFICHE", true, "EMFLINE", "ACCFICHEREF"),
        [30] = ("CLCARD", false, null, null),
    };

    /// <summary>Projenin yazdığı XML adlarından Logo kolon adlarına (tabloda ilk bulunan).</summary>
    internal static readonly Dictionary<string, string[]> Kolonlar = new(StringComparer.OrdinalIgnoreCase)
    {
        ["INTERNAL_REFERENCE"] = ["LOGICALREF"],
        ["NUMBER"] = ["FICHENO"],
        ["DATE"] = ["DATE_"],
        ["TYPE"] = ["TRANSTYPE", "LINETYPE", "TRCODE"],
        ["QUANTITY"] = ["AMOUNT"],
        ["VAT_RATE"] = ["VAT"],
        ["CREDIT"] = ["AMOUNT"],
        ["TITLE"] = ["DEFINITION_"],
        ["DESCRIPTION"] = ["DEFINITION_", "LINEEXP"],
        ["NOTES1"] = ["GENEXP1"],
        ["AUXIL_CODE"] = ["SPECODE"],
        ["TAX_ID"] = ["TAXNR"],
        ["TAX_OFFICE"] = ["TAXOFFICE"],
        ["RECORD_STATUS"] = ["ACTIVE"],
        ["DOC_NUMBER"] = ["DOCODE"],
        ["LINE_NUMBER"] = ["LINENR", "LINENO_"],
    };

    /// <summary>Kodla verilen alanlar: Logo kodu firma tablosunda arar, referans kolonuna yazar.</summary>
    private static readonly Dictionary<string, (string Kolon, string Tablo)> Kodlar = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GL_CODE"] = ("ACCOUNTREF", "EMUHACC"),
        ["GL_CODE1"] = ("ACCOUNTREF", "EMUHACC"),
        ["OHP_CODE1"] = ("CENTERREF", "EMCENTER"),
        ["OHP_CODE"] = ("CENTERREF", "EMCENTER"),
        ["PROJECT_CODE"] = ("PROJECTREF", "PROJECT"),
        ["ARP_CODE"] = ("CLIENTREF", "CLCARD"),
        ["BANKACC_CODE"] = ("BNACCREF", "BANKACC"),
        ["MASTER_CODE"] = ("STOCKREF", "ITEMS"),
    };

    /// <summary>Post sonrası Logo'nun satırlardan hesapladığı başlık toplamları: tür → (başlık kolonu, satır ifadesi).</summary>
    private static readonly Dictionary<int, (string Kolon, string Ifade)[]> Toplamlar = new()
    {
        [26] = [("TOTALDEBIT", "DEBIT"), ("TOTALCREDIT", "CREDIT")],
        [16] = [("NETTOTAL", "TOTAL"), ("TOTALVAT", "VATAMNT"), ("GROSSTOTAL", "TOTAL + VATAMNT")],
        [17] = [("NETTOTAL", "TOTAL"), ("TOTALVAT", "VATAMNT"), ("GROSSTOTAL", "TOTAL + VATAMNT")],
    };

    private readonly LogoUygulamasi _uygulama;
    private readonly int _tur;
    private bool _silindi;

    internal VeriNesnesi(LogoUygulamasi uygulama, int tur)
    {
        _uygulama = uygulama;
        _tur = tur;
        DataFields = new Alanlar(this);
    }

    public Alanlar DataFields { get; }

    public int ErrorCode { get; private set; }
    public string ErrorDesc { get; private set; } = "";
    public string DBErrorDesc { get; private set; } = "";
    public HataListesi ValidateErrors { get; } = new();

    /// <summary>Okunan ya da yazılan kaydın LOGICALREF'i (yeni kayıtta 0).</summary>
    public int LogicalRef { get; private set; }

    public int DataReference => LogicalRef;

    /// <summary>Yeni kayıt: alanlar ve satırlar boşalır.</summary>
    public void New()
    {
        LogicalRef = 0;
        _silindi = false;
        DataFields.Temizle();
    }

    /// <summary>Kaydı LOGICALREF ile okur; yoksa false.</summary>
    public bool Read(long logicalRef)
    {
        if (!_uygulama.OturumVar() || !Turler.TryGetValue(_tur, out var t)) return Hatali(1, $"Veri nesnesi türü {_tur} desteklenmiyor.");
        using var cn = _uygulama.Ac();
        var satir = LogoUygulamasi.Satirlar(cn, null, $"SELECT * FROM {Tablo(t.Tablo, t.Donemli)} WHERE LOGICALREF = @r", ("@r", logicalRef)).FirstOrDefault();
        if (satir is null) return _uygulama.Hata(5, $"Kayıt {logicalRef} yok.");
        DataFields.Temizle();
        foreach (var (ad, deger) in satir) DataFields.FieldByName(ad).Value = deger;
        if (t.Satir is not null)
            foreach (var s in LogoUygulamasi.Satirlar(cn, null, $"SELECT * FROM {Tablo(t.Satir, t.Donemli)} WHERE {t.Bag} = @r ORDER BY LOGICALREF", ("@r", logicalRef)))
            {
                var yeni = DataFields.Satirlar.AppendLine();
                foreach (var (ad, deger) in s) yeni.FieldByName(ad).Value = deger;
            }
        LogicalRef = (int)logicalRef;
        _silindi = false;
        return _uygulama.Temiz();
    }

    /// <summary>Alanları tabloya yazar (LogicalRef varsa günceller, yoksa ekler); satırlar yeniden yazılır. Silinmiş kayıtta bir şey yapmaz.</summary>
    public bool Post()
    {
        if (_silindi) return _uygulama.Temiz();
        if (!_uygulama.OturumVar() || !Turler.TryGetValue(_tur, out var t)) return Hatali(1, $"Veri nesnesi türü {_tur} desteklenmiyor.");
        try
        {
            using var cn = _uygulama.Ac();
            using var tx = cn.BeginTransaction();
            var tablo = Tablo(t.Tablo, t.Donemli);
            LogicalRef = Yaz(cn, tx, tablo, DataFields.Degerler(), LogicalRef, null, 0);
            if (t.Satir is not null && DataFields.SatirVar)
            {
                var satirTablo = Tablo(t.Satir, t.Donemli);
                CariHareketleriniSil(cn, tx);
                // Okunmuş satırlar yerinde güncellenir, listeden çıkanlar silinir, yeniler eklenir.
                var kalan = DataFields.Satirlar.Liste.Select(s => LogoUygulamasi.Int(s.Degerler().GetValueOrDefault("LOGICALREF"))).Where(r => r > 0).ToHashSet();
                foreach (var eski in LogoUygulamasi.Satirlar(cn, tx, $"SELECT LOGICALREF FROM {satirTablo} WHERE {t.Bag} = @r", ("@r", LogicalRef)))
                    if (!kalan.Contains(LogoUygulamasi.Int(eski["LOGICALREF"])))
                        LogoUygulamasi.Calistir(cn, tx, $"DELETE FROM {satirTablo} WHERE LOGICALREF = @l", ("@l", LogoUygulamasi.Int(eski["LOGICALREF"])));
                foreach (var s in DataFields.Satirlar.Liste)
                    Yaz(cn, tx, satirTablo, s.Degerler(), LogoUygulamasi.Int(s.Degerler().GetValueOrDefault("LOGICALREF")), t.Bag, LogicalRef);
                if (_tur == 24)
                    // Banka satırının carisine Logo'nun açtığı cari hareketi (CLFLINE, MODULENR 7, TRCODE 21, borç).
                    LogoUygulamasi.Calistir(cn, tx,
                        $"INSERT INTO {_uygulama.DonemOneki}CLFLINE (CLIENTREF, SOURCEFREF, MODULENR, TRCODE, SIGN, AMOUNT, DATE_, LINEEXP) " +
                        $"SELECT L.CLIENTREF, L.LOGICALREF, 7, 21, 0, L.AMOUNT, F.DATE_, L.LINEEXP FROM {satirTablo} L INNER JOIN {tablo} F ON F.LOGICALREF = L.SOURCEFREF " +
                        "WHERE L.SOURCEFREF = @r AND L.CLIENTREF > 0", ("@r", LogicalRef));
                if (_tur is 16 or 17)
                    // Logo'nun satır tutarı ve KDV'si, fişin türü satırlara.
                    LogoUygulamasi.Calistir(cn, tx,
                        $"UPDATE {satirTablo} SET TRCODE = (SELECT TRCODE FROM {tablo} WHERE LOGICALREF = @r), TOTAL = AMOUNT * PRICE, " +
                        "VATMATRAH = AMOUNT * PRICE, VATAMNT = AMOUNT * PRICE * VAT / 100 WHERE STFICHEREF = @r", ("@r", LogicalRef));
                foreach (var (kolon, ifade) in Toplamlar.GetValueOrDefault(_tur, []))
                    LogoUygulamasi.Calistir(cn, tx, $"UPDATE {tablo} SET {kolon} = (SELECT COALESCE(SUM({ifade}), 0) FROM {satirTablo} WHERE {t.Bag} = @r) WHERE LOGICALREF = @r", ("@r", LogicalRef));
            }
            tx.Commit();
            return _uygulama.Temiz();
        }
        catch (SqlException ex)
        {
            DBErrorDesc = ex.Message;
            return Hatali(3, "Kayıt yazılamadı.");
        }
    }

    /// <summary>Okunan kaydı (ve satırlarını) siler.</summary>
    public bool Delete()
    {
        if (LogicalRef <= 0 || !Turler.TryGetValue(_tur, out var t)) return Hatali(4, "Silinecek kayıt okunmadı.");
        using var cn = _uygulama.Ac();
        using var tx = cn.BeginTransaction();
        CariHareketleriniSil(cn, tx);
        if (_tur is 18 or 19)
        {
            // İrsaliyeden kesilmiş faturanın silinmesi irsaliyeleri faturasız bırakır; irsaliye satırları kalır.
            LogoUygulamasi.Calistir(cn, tx, $"UPDATE {_uygulama.DonemOneki}STFICHE SET BILLED = 0, INVOICEREF = 0 WHERE INVOICEREF = @r", ("@r", LogicalRef));
            LogoUygulamasi.Calistir(cn, tx, $"UPDATE {_uygulama.DonemOneki}STLINE SET INVOICEREF = 0 WHERE INVOICEREF = @r AND STFICHEREF > 0", ("@r", LogicalRef));
        }
        if (t.Satir is not null)
            LogoUygulamasi.Calistir(cn, tx, $"DELETE FROM {Tablo(t.Satir, t.Donemli)} WHERE {t.Bag} = @r", ("@r", LogicalRef));
        LogoUygulamasi.Calistir(cn, tx, $"DELETE FROM {Tablo(t.Tablo, t.Donemli)} WHERE LOGICALREF = @r", ("@r", LogicalRef));
        tx.Commit();
        LogicalRef = 0;
        _silindi = true;
        return _uygulama.Temiz();
    }

    /// <summary>Banka fişinin satırlarına bağlı cari hareketleri siler.</summary>
    private void CariHareketleriniSil(SqlConnection cn, SqlTransaction tx)
    {
        if (_tur == 24 && LogicalRef > 0)
            LogoUygulamasi.Calistir(cn, tx,
                $"DELETE FROM {_uygulama.DonemOneki}CLFLINE WHERE MODULENR = 7 AND SOURCEFREF IN (SELECT LOGICALREF FROM {_uygulama.DonemOneki}BNFLINE WHERE SOURCEFREF = @r)",
                ("@r", LogicalRef));
    }

    private string Tablo(string ad, bool donemli) => (donemli ? _uygulama.DonemOneki : _uygulama.FirmaOneki) + ad;

    /// <summary>Tablonun kolonu olan alanları yazar; yeni kayıtta eklenen LOGICALREF döner.</summary>
    private int Yaz(SqlConnection cn, SqlTransaction tx, string tablo, IReadOnlyDictionary<string, object?> alanlar,
        int logicalRef, string? bag, int bagRef)
    {
        var kolonlar = TabloKolonlari(cn, tx, tablo);
        var firmaOneki = _uygulama.FirmaOneki;
        var yazilacak = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Kolon adıyla yazılan alan, aynı kolona XML adıyla yazılandan önce gelir.
        foreach (var (ad, deger) in alanlar.OrderBy(a => kolonlar.Contains(a.Key) ? 0 : 1))
        {
            var kolon = kolonlar.Contains(ad) ? ad : Kolonlar.TryGetValue(ad, out var k) ? k.FirstOrDefault(kolonlar.Contains) : null;
            if (kolon is null && Kodlar.TryGetValue(ad, out var kod) && kolonlar.Contains(kod.Kolon))
            {
                kolon = kod.Kolon;
                using var bul = LogoUygulamasi.Komut(cn, tx, $"SELECT LOGICALREF FROM {firmaOneki}{kod.Tablo} WHERE CODE = @c", ("@c", deger));
                // Kod, okunmuş referans kolonunun yerine geçer.
                yazilacak[kolon] = bul.ExecuteScalar() ?? 0;
                continue;
            }
            if (kolon is not null && !kolon.Equals("LOGICALREF", StringComparison.OrdinalIgnoreCase) && !yazilacak.ContainsKey(kolon))
                yazilacak[kolon] = deger;
        }
        if (bag is not null) yazilacak[bag] = bagRef;
        var p = yazilacak.Select((kv, i) => ("@p" + i.ToString(CultureInfo.InvariantCulture), kv.Value)).ToArray();
        if (logicalRef > 0)
        {
            if (yazilacak.Count > 0)
                LogoUygulamasi.Calistir(cn, tx, $"UPDATE {tablo} SET {string.Join(", ", yazilacak.Keys.Select((k, i) => $"{k} = @p{i}"))} WHERE LOGICALREF = @r",
                    [.. p, ("@r", logicalRef)]);
            return logicalRef;
        }
        using var k2 = LogoUygulamasi.Komut(cn, tx,
            $"INSERT INTO {tablo} ({string.Join(", ", yazilacak.Keys)}) OUTPUT INSERTED.LOGICALREF VALUES ({string.Join(", ", p.Select(x => x.Item1))})", p);
        return Convert.ToInt32(k2.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static HashSet<string> TabloKolonlari(SqlConnection cn, SqlTransaction tx, string tablo)
    {
        using var k = LogoUygulamasi.Komut(cn, tx, $"SELECT * FROM {tablo} WHERE 1 = 0");
        using var r = k.ExecuteReader();
        return Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private bool Hatali(int kod, string metin)
    {
        ErrorCode = kod;
        ErrorDesc = metin;
        return _uygulama.Hata(kod, metin);
    }
}

/// <summary>Veri nesnesinin ya da satırının alanları (<c>FieldByName</c>, <c>DBFieldByName</c>).</summary>
public sealed class Alanlar
{
    private readonly Dictionary<string, Alan> _alanlar = new(StringComparer.OrdinalIgnoreCase);
    private SatirListesi? _satirlar;

    internal Alanlar(object sahip) { }

    public Alan FieldByName(string ad)
    {
        if (_alanlar.TryGetValue(ad, out var a)) return a;
        // Okunmuş kayıtta XML adı, kolon adıyla okunan alanı gösterir.
        foreach (var kolon in VeriNesnesi.Kolonlar.GetValueOrDefault(ad, []))
            if (_alanlar.TryGetValue(kolon, out var k)) return k;
        return _alanlar[ad] = new Alan(this, ad);
    }

    public Alan DBFieldByName(string ad) => FieldByName(ad);

    internal SatirListesi Satirlar => _satirlar ??= new SatirListesi();
    internal bool SatirVar => _satirlar is not null;

    internal void Temizle()
    {
        _alanlar.Clear();
        _satirlar = null;
    }

    internal IReadOnlyDictionary<string, object?> Degerler() =>
        _alanlar.Where(kv => !kv.Value.SatirAlani).ToDictionary(kv => kv.Key, kv => kv.Value.Value, StringComparer.OrdinalIgnoreCase);
}

/// <summary>Tek alan: <c>Value</c>; satır koleksiyonu alanlarında (<c>TRANSACTIONS</c>, <c>LINES</c>) <c>Lines</c>.</summary>
public sealed class Alan
{
    private readonly Alanlar _sahip;

    internal Alan(Alanlar sahip, string ad)
    {
        _sahip = sahip;
        Name = ad;
    }

    public string Name { get; }
    public object? Value { get; set; }
    internal bool SatirAlani { get; private set; }

    public SatirListesi Lines
    {
        get
        {
            SatirAlani = true;
            return _sahip.Satirlar;
        }
    }
}

/// <summary>Satır koleksiyonu: <c>AppendLine</c>, <c>Count</c>, dizin, <c>DeleteLine</c>, <c>Clear</c>.</summary>
public sealed class SatirListesi
{
    internal List<Alanlar> Liste { get; } = [];

    public int Count => Liste.Count;

    public Alanlar this[int i] => Liste[i];

    public Alanlar AppendLine()
    {
        var s = new Alanlar(this);
        Liste.Add(s);
        return s;
    }

    public void DeleteLine(int i) => Liste.RemoveAt(i);

    public void Clear() => Liste.Clear();
}

/// <summary>Doğrulama hataları (<c>Count</c>, <c>Item(i)</c>); stand-in doğrulama yapmaz, liste boş kalır.</summary>
public sealed class HataListesi
{
    public int Count => 0;
}
