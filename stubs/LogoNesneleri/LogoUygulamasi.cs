// STAND-IN: Logo nesneleri (Windows'taki COM "UnityObjects" uygulaması) yerine geçer. Worker COM
// olmayan yerde (Windows dışı) bu sınıfı yaratır ve projenin geç bağlı (dynamic) çağırdığı üyeleri
// kullanır. Kayıtlar SQL stand-in'indeki (stubs/SqlSunucu) Logo tablolarında tutulur; bağlantı
// LOGO_NESNELERI_SQL ortam değişkeninden okunur ve GetDBConnInfo ile aynen bildirilir. Logo'yu
// yeniden yazmaz: yalnız çağrılan üyeler, tabloların kolonları üzerinde.
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace LogoNesneleri;

/// <summary>Logo uygulama nesnesi: giriş, firma seçimi, son hata, borç kapama ve veri nesneleri.</summary>
public sealed class LogoUygulamasi
{
    /// <summary>Bağlantı dizesinin okunduğu ortam değişkeni.</summary>
    public const string BaglantiDegiskeni = "LOGO_NESNELERI_SQL";

    private readonly string _baglanti;
    private string? _kullanici;
    private int _sonHata;
    private string _sonHataMetni = "";

    public LogoUygulamasi()
    {
        _baglanti = Environment.GetEnvironmentVariable(BaglantiDegiskeni) ?? "";
    }

    /// <summary>
    /// Version is a fixed text in this stub, unlike the real application object, which reports its
    /// own installed version.
    /// </summary>
    public string Version => "5.0 (stand-in)";

    /// <summary>Seçili firma ve dönem (CompanyLogin sonrası).</summary>
    internal int Firma { get; private set; }
    internal int Donem { get; private set; }

    /// <summary>Dönem tabloları öneki, örn. <c>LG_901_01_</c>.</summary>
    internal string DonemOneki => string.Create(CultureInfo.InvariantCulture, $"LG_{Firma:000}_{Donem:00}_");

    /// <summary>Firma tabloları öneki, örn. <c>LG_901_</c>.</summary>
    internal string FirmaOneki => string.Create(CultureInfo.InvariantCulture, $"LG_{Firma:000}_");

    /// <summary>Kullanıcıyı L_CAPIUSER'da, firmayı L_CAPIFIRM'de denetler.</summary>
    public bool LoginEx(string user, string password, int firm, string extension)
    {
        if (string.IsNullOrWhiteSpace(_baglanti))
            return Hata(1, BaglantiDegiskeni + " tanımlı değil (SQL stand-in bağlantısı).");
        var parola = Skaler<string>("SELECT PASSWORD FROM L_CAPIUSER WHERE NAME = @u", ("@u", user));
        if (parola is null || !string.Equals(parola, password, StringComparison.Ordinal))
            return Hata(2, $"Kullanıcı adı ya da şifre hatalı: '{user}'.");
        if (Skaler<object>("SELECT NR FROM L_CAPIFIRM WHERE NR = @f", ("@f", firm)) is null)
            return Hata(3, $"Firma {firm} tanımlı değil.");
        _kullanici = user;
        Firma = firm;
        return Temiz();
    }

    /// <summary>Firma ve dönemi seçer; dönem L_CAPIPERIOD'da yoksa hata.</summary>
    public bool CompanyLogin(int firm, int period)
    {
        if (_kullanici is null) return Hata(4, "Önce LoginEx gerekli.");
        if (Skaler<object>("SELECT NR FROM L_CAPIPERIOD WHERE FIRMNR = @f AND NR = @p", ("@f", firm), ("@p", period)) is null)
            throw new InvalidOperationException($"Firma {firm} dönem {period} tanımlı değil.");
        Firma = firm;
        Donem = period;
        return Temiz();
    }

    public int GetLastError() => _sonHata;

    public string GetLastErrorString() => _sonHataMetni;

    /// <summary>Açık bağlantının bilgisi (ByRef): kullanıcı, şifre, tür, sunucu, veritabanı.</summary>
    public void GetDBConnInfo(ref string user, ref string password, ref int dbType, ref string server, ref string database,
        ref string extra1, ref int extra2, ref string extra3)
    {
        var b = new SqlConnectionStringBuilder(_baglanti);
        user = b.UserID;
        password = b.Password;
        dbType = 0;
        server = b.DataSource;
        database = b.InitialCatalog;
    }

    /// <summary>
    /// FIFO borç kapama: verilen ödeme satırının açık tutarı, aynı carinin aynı döviz ailesindeki
    /// karşı işaretli açık satırlarıyla tarih sırasıyla (tarih aralığında) eşleştirilir; her iki
    /// tarafın PAID'i artar, eşleşme PAYMATCH tablosuna yazılır.
    /// </summary>
    public bool DebtCloseFIFO(int transRef, DateTime begin, DateTime end)
    {
        if (!OturumVar()) return false;
        var pt = DonemOneki + "PAYTRANS";
        using var cn = Ac();
        using var tx = cn.BeginTransaction();
        var hedef = Satirlar(cn, tx, $"SELECT LOGICALREF, CARDREF, SIGN, TOTAL, PAID, TRCURR, CANCELLED, DATE_ FROM {pt} WHERE LOGICALREF = @r", ("@r", transRef)).FirstOrDefault();
        if (hedef is null) return Hata(10, $"Ödeme satırı {transRef} yok.");
        if (Int(hedef["CANCELLED"]) == 1) return Hata(11, $"Ödeme satırı {transRef} iptal.");
        decimal acik = Dec(hedef["TOTAL"]) - Dec(hedef["PAID"]);
        if (acik <= 0) return Hata(12, $"Ödeme satırı {transRef} kapalı.");
        int doviz = Int(hedef["TRCURR"]);
        int[] aile = doviz is 0 or 160 ? [0, 160] : [doviz, doviz];
        var karsilar = Satirlar(cn, tx,
            $"SELECT LOGICALREF, TOTAL, PAID FROM {pt} WHERE CARDREF = @c AND SIGN = @s AND CANCELLED = 0 AND TRCURR IN (@d0, @d1) " +
            "AND DATE_ >= @b AND DATE_ < @e AND TOTAL - PAID > 0 ORDER BY DATE_, LOGICALREF",
            ("@c", Int(hedef["CARDREF"])), ("@s", 1 - Int(hedef["SIGN"])), ("@d0", aile[0]), ("@d1", aile[1]),
            ("@b", begin.Date), ("@e", end.Date.AddDays(1)));
        bool borc = Int(hedef["SIGN"]) == 0;
        decimal kapanan = 0;
        foreach (var k in karsilar)
        {
            if (acik <= 0) break;
            decimal tutar = Math.Min(acik, Dec(k["TOTAL"]) - Dec(k["PAID"]));
            long karsiRef = Convert.ToInt64(k["LOGICALREF"], CultureInfo.InvariantCulture);
            Calistir(cn, tx, $"UPDATE {pt} SET PAID = PAID + @t WHERE LOGICALREF = @r", ("@t", tutar), ("@r", karsiRef));
            Calistir(cn, tx, $"INSERT INTO {DonemOneki}PAYMATCH (DEBTREF, CREDITREF, AMOUNT) VALUES (@d, @c, @t)",
                ("@d", borc ? transRef : karsiRef), ("@c", borc ? karsiRef : transRef), ("@t", tutar));
            acik -= tutar;
            kapanan += tutar;
        }
        if (kapanan > 0)
            Calistir(cn, tx, $"UPDATE {pt} SET PAID = PAID + @t WHERE LOGICALREF = @r", ("@t", kapanan), ("@r", transRef));
        tx.Commit();
        return Temiz();
    }

    /// <summary>Satırın tüm kapamalarını geri alır: PAYMATCH eşleşmeleri kadar iki tarafın PAID'i düşer.</summary>
    public bool RollBackDebtClose(int transRef)
    {
        if (!OturumVar()) return false;
        var pt = DonemOneki + "PAYTRANS";
        var pm = DonemOneki + "PAYMATCH";
        using var cn = Ac();
        using var tx = cn.BeginTransaction();
        var eslesmeler = Satirlar(cn, tx, $"SELECT LOGICALREF, DEBTREF, CREDITREF, AMOUNT FROM {pm} WHERE DEBTREF = @r OR CREDITREF = @r", ("@r", transRef));
        if (eslesmeler.Count == 0) return Hata(20, $"Ödeme satırı {transRef} için geri alınacak kapama yok.");
        foreach (var e in eslesmeler)
        {
            foreach (var taraf in new[] { "DEBTREF", "CREDITREF" })
                Calistir(cn, tx, $"UPDATE {pt} SET PAID = PAID - @t WHERE LOGICALREF = @r", ("@t", Dec(e["AMOUNT"])), ("@r", Convert.ToInt64(e[taraf], CultureInfo.InvariantCulture)));
            Calistir(cn, tx, $"DELETE FROM {pm} WHERE LOGICALREF = @l", ("@l", Convert.ToInt64(e["LOGICALREF"], CultureInfo.InvariantCulture)));
        }
        tx.Commit();
        return Temiz();
    }

    /// <summary>
    /// İrsaliyeyi faturalar: irsaliyenin carisi, türü ve tutarlarıyla fatura başlığı açılır, irsaliye
    /// ve satırları faturaya bağlanır (BILLED = 1, INVOICEREF). Tarih Logo'nun paketli biçiminde
    /// (gün + 256 * ay + 65536 * yıl).
    /// </summary>
    public bool DispatchBilling(int dispatchRef, string number, int packedDate, string documentNumber, string specialCode,
        string authCode, string note1, string note2, string note3, string note4, bool checkRights)
    {
        if (!OturumVar()) return false;
        var st = DonemOneki + "STFICHE";
        using var cn = Ac();
        using var tx = cn.BeginTransaction();
        var irsaliye = Satirlar(cn, tx, $"SELECT TRCODE, CLIENTREF, BILLED, NETTOTAL, TOTALVAT, GROSSTOTAL, PROJECTREF FROM {st} WHERE LOGICALREF = @r", ("@r", dispatchRef)).FirstOrDefault();
        if (irsaliye is null) return Hata(30, $"İrsaliye {dispatchRef} yok.");
        if (Int(irsaliye["BILLED"]) == 1) return Hata(31, $"İrsaliye {dispatchRef} zaten faturalı.");
        var tarih = new DateTime(packedDate / 65536, packedDate / 256 % 256, packedDate % 256);
        using var ekle = Komut(cn, tx,
            $"INSERT INTO {DonemOneki}INVOICE (TRCODE, FICHENO, DATE_, DOCODE, CLIENTREF, NETTOTAL, TOTALVAT, GROSSTOTAL, PROJECTREF) " +
            "OUTPUT INSERTED.LOGICALREF VALUES (@t, @n, @d, @doc, @c, @net, @kdv, @brut, @p)",
            ("@t", Int(irsaliye["TRCODE"])), ("@n", number), ("@d", tarih), ("@doc", documentNumber), ("@c", Int(irsaliye["CLIENTREF"])),
            ("@net", irsaliye["NETTOTAL"]), ("@kdv", irsaliye["TOTALVAT"]), ("@brut", irsaliye["GROSSTOTAL"]), ("@p", Int(irsaliye["PROJECTREF"])));
        var faturaRef = Convert.ToInt32(ekle.ExecuteScalar(), CultureInfo.InvariantCulture);
        Calistir(cn, tx, $"UPDATE {st} SET BILLED = 1, INVOICEREF = @f WHERE LOGICALREF = @r", ("@f", faturaRef), ("@r", dispatchRef));
        Calistir(cn, tx, $"UPDATE {DonemOneki}STLINE SET INVOICEREF = @f WHERE STFICHEREF = @r", ("@f", faturaRef), ("@r", dispatchRef));
        tx.Commit();
        return Temiz();
    }

    /// <summary>Veri nesnesi (kart ya da fiş) yaratır; türün tablosu <see cref="VeriNesnesi"/>'nde.</summary>
    public object NewDataObject(int type) => new VeriNesnesi(this, type);

    public void Disconnect()
    {
        _kullanici = null;
        Firma = Donem = 0;
    }

    // ------------------------------------------------------------------ yardımcılar

    internal bool OturumVar() => Donem > 0 || Hata(4, "Firma girişi yapılmadı.");

    internal bool Hata(int kod, string metin)
    {
        _sonHata = kod;
        _sonHataMetni = metin;
        return false;
    }

    internal bool Temiz()
    {
        _sonHata = 0;
        _sonHataMetni = "";
        return true;
    }

    internal SqlConnection Ac()
    {
        var cn = new SqlConnection(_baglanti);
        cn.Open();
        return cn;
    }

    private T? Skaler<T>(string sql, params (string Ad, object Deger)[] p)
    {
        using var cn = Ac();
        var v = Komut(cn, null, sql, p).ExecuteScalar();
        return v is null or DBNull ? default : (T)v;
    }

    internal static SqlCommand Komut(SqlConnection cn, SqlTransaction? tx, string sql, params (string Ad, object? Deger)[] p)
    {
        var k = new SqlCommand(sql, cn, tx);
        foreach (var (ad, deger) in p)
            k.Parameters.AddWithValue(ad, deger ?? DBNull.Value);
        return k;
    }

    internal static int Calistir(SqlConnection cn, SqlTransaction? tx, string sql, params (string Ad, object? Deger)[] p)
    {
        using var k = Komut(cn, tx, sql, p);
        return k.ExecuteNonQuery();
    }

    internal static List<Dictionary<string, object?>> Satirlar(SqlConnection cn, SqlTransaction? tx, string sql, params (string Ad, object? Deger)[] p)
    {
        using var k = Komut(cn, tx, sql, p);
        using var r = k.ExecuteReader();
        var liste = new List<Dictionary<string, object?>>();
        while (r.Read())
        {
            var s = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < r.FieldCount; i++)
                s[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            liste.Add(s);
        }
        return liste;
    }

    internal static int Int(object? v) => v is null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);

    internal static decimal Dec(object? v) => v is null ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
}
