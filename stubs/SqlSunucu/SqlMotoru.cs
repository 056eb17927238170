// SQL Server yerine geçen sunucunun T-SQL yorumlayıcısı: toplu işleri deyimlere böler, IF/BEGIN/DECLARE/SET/EXEC'i
// kendisi yürütür, kalan deyimleri SQLite'a çevirip oturumun SQLite bağlantısında çalıştırır.
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlSunucu;

/// <summary>Bir oturumun T-SQL yürütücüsü (bağlantı, işlem, değişkenler, NOCOUNT).</summary>
internal sealed partial class SqlMotoru : IDisposable
{
    private readonly TdsSunucu _s;
    private readonly int _id;
    private SqliteConnection? _c;
    private string _vt = "master";
    private bool _islemde, _nocount;
    private long _islemNo, _satirSayisi;
    private Dictionary<string, object?> _d = new(StringComparer.OrdinalIgnoreCase);
    private TdsYazici _y = new();
    private byte _doneTuru = TdsYazici.DONE;

    public SqlMotoru(TdsSunucu s, int id) { _s = s; _id = id; }

    private sealed class DonusIstisnasi : Exception;

    public void VeritabaniDegistir(string vt)
    {
        if (_c is not null && string.Equals(vt, _vt, StringComparison.OrdinalIgnoreCase)) return;
        if (!_s.VeritabaniVar(vt)) throw new SqlHatasi(911, $"Database '{vt}' does not exist. Make sure that the name is entered correctly.");
        if (_islemde) IslemKapat(false);
        _c?.Dispose();
        _vt = vt;
        _c = new SqliteConnection($"Data Source={_s.DosyaYolu(vt)};Pooling=False");
        _c.Open();
        Fonksiyonlar(_c);
        Ham("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000; PRAGMA foreign_keys=ON;" +
            "CREATE TABLE IF NOT EXISTS __kimlik (tablo TEXT COLLATE NOCASE, kolon TEXT COLLATE NOCASE, tip TEXT, PRIMARY KEY (tablo, kolon));");
    }

    /// <summary>Havuzdan yeniden kullanılan bağlantının oturumunu sıfırlar.</summary>
    public void Sifirla(string vt, bool islemiGeriAl)
    {
        if (islemiGeriAl && _islemde) IslemKapat(false);
        _s.Kilitler.HepsiniBirak(_id, "Session");
        // sp_reset_connection in SQL Server resets all session SET options. This stub resets only
        // NOCOUNT, since it keeps no other SET state.
        _nocount = false;
        VeritabaniDegistir(vt);
    }

    // ---- istek girişleri ----

    private volatile bool _kesildi;

    /// <summary>Çalışan isteği keser (istemcinin dikkat paketi): SQLite deyimi ve kilit beklemesi biter.</summary>
    public void Kes()
    {
        _kesildi = true;
        try { if (_c?.Handle is { } h) raw.sqlite3_interrupt(h); } catch (ObjectDisposedException) { }
        _s.Kilitler.Uyandir();
    }

    public void Toplu(string sql, TdsYazici y)
    {
        _y = y; _doneTuru = TdsYazici.DONE; _kesildi = false;
        try { Calistir(sql, new(StringComparer.OrdinalIgnoreCase)); }
        catch (DonusIstisnasi) { }
        y.Done(0, 0);
    }

    public void Yordam(string ad, List<(string Ad, object? Deger)> p, TdsYazici y)
    {
        _y = y; _doneTuru = TdsYazici.DONEINPROC; _kesildi = false;
        int donus = 0;
        var kisa = ad.Split('.').Last().Trim('[', ']').ToLowerInvariant();
        if (kisa == "sp_executesql")
        {
            var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (a, v) in p.Skip(2)) d[a] = v;
            try { Calistir(p.Count > 0 ? Convert.ToString(p[0].Deger) ?? "" : "", d); }
            catch (DonusIstisnasi) { }
        }
        else donus = SistemYordami(kisa, p.Select((x, i) => (x.Ad.Length > 0 ? x.Ad : "@" + i, x.Deger)).ToList());
        y.DonusDurumu(donus);
        y.Done(0, 0, TdsYazici.DONEPROC);
    }

    private int SistemYordami(string ad, List<(string Ad, object? Deger)> p)
    {
        string? A(string n, int sira) => Convert.ToString(
            p.FirstOrDefault(x => x.Ad.Equals(n, StringComparison.OrdinalIgnoreCase)).Deger
            ?? (p.Count > sira && !p[sira].Ad.StartsWith("@", StringComparison.Ordinal) ? p[sira].Deger : null)
            ?? (p.Count > sira && p.All(x => !x.Ad.Contains('@') || char.IsDigit(x.Ad[1])) ? p[sira].Deger : null),
            CultureInfo.InvariantCulture);
        var kaynak = A("@Resource", 0) ?? throw new SqlHatasi(201, $"Procedure or function '{ad}' expects parameter '@Resource', which was not supplied.");
        var sahip = A("@LockOwner", ad == "sp_getapplock" ? 2 : 1) ?? "Transaction";
        sahip = sahip.Equals("Session", StringComparison.OrdinalIgnoreCase) ? "Session" : "Transaction";
        if (sahip == "Transaction" && !_islemde)
            throw new SqlHatasi(1223, $"You attempted to {(ad == "sp_getapplock" ? "acquire" : "release")} a transactional application lock without an active transaction.");
        switch (ad)
        {
            case "sp_getapplock":
                var mod = A("@LockMode", 1) ?? throw new SqlHatasi(201, "Procedure or function 'sp_getapplock' expects parameter '@LockMode', which was not supplied.");
                var sure = int.Parse(A("@LockTimeout", 3) ?? "-1", CultureInfo.InvariantCulture);
                return _s.Kilitler.Al(_vt, kaynak, mod, _id, sahip, sure, () => _kesildi);
            case "sp_releaseapplock":
                var r = _s.Kilitler.Birak(_vt, kaynak, _id, sahip);
                if (r < 0) throw new SqlHatasi(1223, $"Cannot release the application lock (Database Principal: 'public', Resource: '{kaynak}') because it is not currently held.");
                return r;
            default: throw new SqlHatasi(2812, $"Could not find stored procedure '{ad}'.");
        }
    }

    // ---- işlemler ----

    public void IslemBaslat(TdsYazici y)
    {
        // Unlike SQL Server, where a nested BEGIN TRANSACTION raises @@TRANCOUNT and needs a
        // matching COMMIT, a second BEGIN here is ignored, so the first COMMIT ends the whole
        // transaction.
        if (_islemde) return;
        Ham("BEGIN IMMEDIATE");
        _islemde = true;
        _islemNo++;
        y.EnvChangeBayt(8, BitConverter.GetBytes(_islemNo * 1000 + _id), []);
    }

    public void IslemBitir(bool onayla, TdsYazici y)
    {
        if (!_islemde)
        {
            if (onayla) throw new SqlHatasi(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            throw new SqlHatasi(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        }
        IslemKapat(onayla);
        y.EnvChangeBayt(onayla ? (byte)9 : (byte)10, [], BitConverter.GetBytes(_islemNo * 1000 + _id));
    }

    private void IslemKapat(bool onayla)
    {
        _islemde = false;
        _s.Kilitler.HepsiniBirak(_id, "Transaction");
        try { Ham(onayla ? "COMMIT" : "ROLLBACK"); }
        catch (SqlHatasi) when (!onayla) { }
    }

    // ---- yorumlayıcı ----

    private void Calistir(string sql, Dictionary<string, object?> d)
    {
        var onceki = _d;
        _d = d;
        try
        {
            var t = Sozcuk.Bol(sql);
            Blok(t, 0, t.Count);
        }
        finally { _d = onceki; }
    }

    private void Blok(List<Sozcuk> t, int a, int b)
    {
        int i = a;
        while (i < b)
        {
            if (t[i].Op(";")) { i++; continue; }
            if (t[i].Is("GO")) { i++; continue; }
            if (_kesildi) throw new SqlHatasi(0, "İstemci isteği kesti.");
            int j = Math.Min(Deyim.Son(t, i), b);
            Yurut(t, i, j);
            i = j;
        }
    }

    private void Yurut(List<Sozcuk> t, int a, int b)
    {
        while (b > a && t[b - 1].Op(";")) b--;
        if (b <= a) return;
        var k = t[a];
        var k2 = a + 1 < b ? t[a + 1] : default;
        if (k.Is("IF"))
        {
            int ks = Deyim.KosulSonu(t, a + 1);
            int ts = Math.Min(Deyim.Son(t, ks), b);
            bool dogru = Kosul(t, a + 1, ks);
            int es = ts;
            while (es < b && t[es].Op(";")) es++;
            if (dogru) Yurut(t, ks, ts);
            else if (es < b && t[es].Is("ELSE")) Yurut(t, es + 1, b);
            return;
        }
        if (k.Is("WHILE"))
        {
            int ks = Deyim.KosulSonu(t, a + 1);
            while (Kosul(t, a + 1, ks))
            {
                if (_kesildi) throw new SqlHatasi(0, "İstemci isteği kesti.");
                Yurut(t, ks, b);
            }
            return;
        }
        if (k.Is("BEGIN") && !k2.Is("TRAN", "TRANSACTION", "DISTRIBUTED"))
        {
            if (k2.Is("TRY"))
            {
                int son = Deyim.BlokSonu(t, a); // END TRY
                int cs = son + 1;
                while (cs < b && t[cs].Op(";")) cs++;
                int cson = cs < b && t[cs].Is("BEGIN") && t[cs + 1].Is("CATCH") ? Deyim.BlokSonu(t, cs) : -1;
                try { Blok(t, a + 2, son - 1); }
                catch (SqlHatasi) when (cson > 0) { Blok(t, cs + 2, cson - 1); }
                return;
            }
            Blok(t, a + 1, b - 1);
            return;
        }
        if (k.Is("BEGIN")) { IslemBaslat(_y); return; }
        if (k.Is("COMMIT")) { IslemBitir(true, _y); return; }
        if (k.Is("ROLLBACK")) { IslemBitir(false, _y); return; }
        if (k.Is("RETURN")) throw new DonusIstisnasi();
        if (k.Is("DECLARE")) { Tanimla(t, a + 1, b); return; }
        if (k.Is("SET")) { Ata(t, a + 1, b); return; }
        if (k.Is("EXEC", "EXECUTE")) { Exec(t, a + 1, b); return; }
        if (k.Is("PRINT")) { _y.Hata(0, Convert.ToString(Deger(t, a + 1, b), CultureInfo.InvariantCulture) ?? "", 0, bilgi: true); return; }
        if (k.Is("USE"))
        {
            var eski = _vt;
            VeritabaniDegistir(t[a + 1].Metin);
            // SQL Server also sends informational message 5701 ("Changed database context") with
            // the database change; this stub sends only the ENVCHANGE token.
            _y.EnvChange(1, _vt, eski);
            return;
        }
        if (k.Is("THROW"))
        {
            var p = Deyim.Virgulle(t, a + 1, b);
            // A THROW with no arguments re-raises the caught error in SQL Server; this stub raises
            // error 50000 with the text "THROW" instead. It also does not check the rule that a
            // THROW error number must be at least 50000.
            if (p.Count < 2) throw new SqlHatasi(50000, "THROW");
            throw new SqlHatasi(Convert.ToInt32(Deger(t, p[0].A, p[0].B)), Convert.ToString(Deger(t, p[1].A, p[1].B)) ?? "");
        }
        if (k.Is("RAISERROR"))
        {
            // RAISERROR's substitution arguments after the severity and state are never applied to
            // the message here, unlike SQL Server, which formats the message with them
            // printf-style. The state argument is also ignored.
            var p = Deyim.Virgulle(t, a + 2, Deyim.Kapanis(t, a + 1));
            var sinif = p.Count > 1 ? Convert.ToInt32(Deger(t, p[1].A, p[1].B)) : 16;
            var m = Convert.ToString(Deger(t, p[0].A, p[0].B)) ?? "";
            if (sinif <= 10) { _y.Hata(50000, m, 0, bilgi: true); return; }
            throw new SqlHatasi(50000, m, (byte)sinif);
        }
        if (k.Is("CREATE") && k2.Is("DATABASE"))
        {
            var ad = t[a + 2].Metin;
            if (_s.VeritabaniVar(ad)) throw new SqlHatasi(1801, $"Database '{ad}' already exists. Choose a different database name.");
            _s.VeritabaniOlustur(ad);
            return;
        }
        if (k.Is("CREATE") && k2.Is("TABLE")) { TabloOlustur(t, a + 2, b); return; }
        if (k.Is("MERGE")) { Birlestir(t, a, b); return; }
        // kalanlar (SELECT, INSERT, UPDATE, DELETE, CREATE INDEX, ALTER, DROP, WITH, TRUNCATE) çevrilip çalıştırılır
        var c = new Ceviri(this, t, a, b);
        var sql = c.Deyim();
        var sonuc = Sorgu(sql);
        if (c.Atamalar is { } atamalar)
        {
            foreach (var satir in sonuc.Satirlar)
                for (int i = 0; i < atamalar.Count; i++)
                {
                    var (ad, birikimli) = atamalar[i];
                    var v = Kolon(sonuc, i, c).Cevir(satir[i]);
                    var eski = _d.GetValueOrDefault(ad);
                    _d[ad] = !birikimli ? v : eski is null || v is null ? null
                        : eski is string || v is string ? Convert.ToString(eski, CultureInfo.InvariantCulture) + Convert.ToString(v, CultureInfo.InvariantCulture)
                        : Convert.ToDecimal(eski, CultureInfo.InvariantCulture) + Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                }
            _satirSayisi = sonuc.Satirlar.Count;
            return;
        }
        bool dml = k.Is("INSERT", "UPDATE", "DELETE", "TRUNCATE") || (k.Is("WITH") && !c.SecimMi);
        if (sonuc.Kolonlar.Count > 0) { Gonder(sonuc, c); _satirSayisi = sonuc.Satirlar.Count; }
        else if (dml)
        {
            _satirSayisi = sonuc.Degisen;
            if (!_nocount) _y.Done(TdsYazici.DoneDahaSayi, sonuc.Degisen, _doneTuru, k.Is("INSERT") ? (ushort)0xC3 : k.Is("DELETE") ? (ushort)0xC4 : (ushort)0xC5);
        }
    }

    private bool Kosul(List<Sozcuk> t, int a, int b)
    {
        var c = new Ceviri(this, t, a, b);
        var r = Sorgu("SELECT CASE WHEN " + c.Ifade() + " THEN 1 ELSE 0 END");
        return r.Satirlar.Count > 0 && Convert.ToInt64(r.Satirlar[0][0]) == 1;
    }

    /// <summary>İfadenin değeri (SQLite'ta <c>SELECT ifade</c>); tür ipucu varsa ona çevrilir.</summary>
    private object? Deger(List<Sozcuk> t, int a, int b, KolonTipi? tip = null)
    {
        if (b - a == 1 && t[a].Tur == St.Degisken && !t[a].Metin.StartsWith("@@")) return _d.GetValueOrDefault(t[a].Metin);
        var c = new Ceviri(this, t, a, b);
        var r = Sorgu("SELECT " + c.Ifade());
        var v = r.Satirlar.Count > 0 ? r.Satirlar[0][0] : null;
        tip ??= c.Tip ?? (r.Kolonlar.Count > 0 ? KolonTipi.Coz(r.Kolonlar[0].Tur) : null);
        return tip is null ? v : tip.Cevir(v);
    }

    private void Tanimla(List<Sozcuk> t, int a, int b)
    {
        foreach (var (x, y) in Deyim.Virgulle(t, a, b))
        {
            var ad = t[x].Metin;
            int e = x + 1;
            while (e < y && !t[e].Op("=")) e++;
            var tip = KolonTipi.Coz(string.Join("", t.Skip(x + 1).Take(e - x - 1).Where(s => !s.Is("AS")).Select(s => s.Metin)));
            _d[ad] = e < y ? Deger(t, e + 1, y, tip) : null;
            _tipler[ad] = tip;
        }
    }

    private readonly Dictionary<string, KolonTipi?> _tipler = new(StringComparer.OrdinalIgnoreCase);

    private void Ata(List<Sozcuk> t, int a, int b)
    {
        if (t[a].Tur == St.Degisken)
        {
            var ad = t[a].Metin;
            var op = t[a + 1].Metin;
            var v = Deger(t, a + 2, b, _tipler.GetValueOrDefault(ad));
            if (op is "+=" or "-=")
            {
                var eski = _d.GetValueOrDefault(ad);
                v = eski is string s ? s + v : op == "+=" ? Convert.ToDecimal(eski) + Convert.ToDecimal(v) : Convert.ToDecimal(eski) - Convert.ToDecimal(v);
            }
            _d[ad] = v;
            return;
        }
        if (t[a].Is("NOCOUNT")) _nocount = t[a + 1].Is("ON");
        // XACT_ABORT, TRANSACTION ISOLATION LEVEL, LOCK_TIMEOUT, ANSI_* ...: SQLite'ta karşılığı yok, yok sayılır
    }

    private void Exec(List<Sozcuk> t, int a, int b)
    {
        if (t[a].Op("("))
        {
            var metin = Convert.ToString(Deger(t, a + 1, Deyim.Kapanis(t, a))) ?? "";
            Calistir(metin, new(StringComparer.OrdinalIgnoreCase));
            return;
        }
        string? donus = null;
        if (t[a].Tur == St.Degisken && t[a + 1].Op("=")) { donus = t[a].Metin; a += 2; }
        while (a + 1 < b && t[a + 1].Op(".")) a += 2;
        var yordam = t[a].Metin.ToLowerInvariant();
        var p = new List<(string Ad, object? Deger)>();
        foreach (var (x, y) in Deyim.Virgulle(t, a + 1, b))
        {
            int s = y;
            if (y - x > 1 && t[y - 1].Is("OUTPUT", "OUT")) s--;
            // The OUTPUT or OUT keyword is dropped and only the input value is passed. Unlike SQL
            // Server, no value is ever written back to the caller's variable.
            if (t[x].Tur == St.Degisken && x + 1 < s && t[x + 1].Op("=")) p.Add((t[x].Metin, Deger(t, x + 2, s)));
            else p.Add(("", Deger(t, x, s)));
        }
        int r = 0;
        if (yordam == "sp_executesql")
        {
            var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (n, v) in p.Skip(2)) d[n] = v;
            try { Calistir(Convert.ToString(p[0].Deger) ?? "", d); }
            catch (DonusIstisnasi) { }
        }
        else r = SistemYordami(yordam, p);
        if (donus is not null) _d[donus] = r;
    }

    // ---- SQLite yürütme ----

    public List<string> Veritabanlari() => _s.Veritabanlari();

    internal sealed record SonucKolonu(string Ad, string? Tur, string? Tablo, string? Koken);
    internal sealed record Sonuc(List<SonucKolonu> Kolonlar, List<object?[]> Satirlar, int Degisen);

    private void Ham(string sql)
    {
        foreach (var parca in sql.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            Sorgu(parca);
    }

    internal Sonuc Sorgu(string sql)
    {
        var h = _c!.Handle!;
        if (raw.sqlite3_prepare_v2(h, sql, out var st, out _) != raw.SQLITE_OK) throw Hata(h, sql);
        using (st)
        {
            int pn = raw.sqlite3_bind_parameter_count(st);
            for (int i = 1; i <= pn; i++)
            {
                var ad = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
                Bagla(st, i, _d.TryGetValue("@" + ad[1..], out var v) ? v : null);
            }
            int kn = raw.sqlite3_column_count(st);
            var kolonlar = new List<SonucKolonu>();
            for (int i = 0; i < kn; i++)
                kolonlar.Add(new(raw.sqlite3_column_name(st, i).utf8_to_string() ?? "",
                    raw.sqlite3_column_decltype(st, i).utf8_to_string(),
                    raw.sqlite3_column_table_name(st, i).utf8_to_string(),
                    raw.sqlite3_column_origin_name(st, i).utf8_to_string()));
            var satirlar = new List<object?[]>();
            while (true)
            {
                int rc = raw.sqlite3_step(st);
                if (rc == raw.SQLITE_DONE) break;
                if (rc != raw.SQLITE_ROW) throw Hata(h, sql);
                var s = new object?[kn];
                for (int i = 0; i < kn; i++)
                    s[i] = raw.sqlite3_column_type(st, i) switch
                    {
                        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(st, i),
                        raw.SQLITE_FLOAT => raw.sqlite3_column_double(st, i),
                        raw.SQLITE_TEXT => raw.sqlite3_column_text(st, i).utf8_to_string(),
                        raw.SQLITE_BLOB => raw.sqlite3_column_blob(st, i).ToArray(),
                        _ => null,
                    };
                satirlar.Add(s);
            }
            return new(kolonlar, satirlar, raw.sqlite3_changes(h));
        }
    }

    private static void Bagla(sqlite3_stmt st, int i, object? v)
    {
        var ci = CultureInfo.InvariantCulture;
        switch (v)
        {
            case null or DBNull: raw.sqlite3_bind_null(st, i); break;
            case string s: raw.sqlite3_bind_text(st, i, s); break;
            case bool b: raw.sqlite3_bind_int64(st, i, b ? 1 : 0); break;
            case byte or short or int or long: raw.sqlite3_bind_int64(st, i, Convert.ToInt64(v, ci)); break;
            case decimal or double or float: raw.sqlite3_bind_double(st, i, Convert.ToDouble(v, ci)); break;
            case byte[] bs: raw.sqlite3_bind_blob(st, i, bs); break;
            default: raw.sqlite3_bind_text(st, i, Metin(v)); break;
        }
    }

    /// <summary>Tarih, zaman, GUID değerlerinin SQLite'ta saklandığı metin biçimi.</summary>
    internal static string Metin(object v) => v switch
    {
        DateTimeOffset o => o.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fffffff +00:00", CultureInfo.InvariantCulture),
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        Guid g => g.ToString("D").ToUpperInvariant(),
        TimeSpan z => z.ToString("hh\\:mm\\:ss\\.fffffff", CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
    };

    private static SqlHatasi Hata(sqlite3 h, string sql)
    {
        var m = raw.sqlite3_errmsg(h).utf8_to_string() ?? "";
        int kod = raw.sqlite3_extended_errcode(h);
        string Son(string onek) => m[(m.IndexOf(onek, StringComparison.Ordinal) + onek.Length)..].Trim();
        return kod switch
        {
            1555 => new(2627, $"Violation of PRIMARY KEY constraint. Cannot insert duplicate key in object '{Son("failed:").Split('.')[0]}'. ({m})"),
            2067 => new(2601, $"Cannot insert duplicate key row in object '{Son("failed:").Split('.')[0]}' with unique index. ({m})"),
            1299 => new(515, $"Cannot insert the value NULL into column '{Son("failed:")}'; column does not allow nulls. INSERT fails."),
            787 => new(547, $"The statement conflicted with a FOREIGN KEY constraint. ({m})"),
            5 or 6 or 261 or 517 => new(1222, "Lock request time out period exceeded."),
            _ when m.StartsWith("no such table") => new(208, $"Invalid object name '{Son(":")}'."),
            _ when m.StartsWith("no such column") => new(207, $"Invalid column name '{Son(":")}'."),
            _ when m.EndsWith("already exists") => new(2714, $"There is already an object named {m.Split(' ')[1]} in the database."),
            _ when m.Contains("syntax error") => new(102, $"Incorrect syntax: {m} [{sql}]"),
            _ => new(50000, $"{m} [{sql}]"),
        };
    }

    // ---- sonuç türleri ----

    private KolonTipi Kolon(Sonuc s, int i, Ceviri? c)
    {
        var k = s.Kolonlar[i];
        if (c?.Ipucu(i) is { } ip) return ip;
        if (k.Tur is not null)
        {
            if (k.Tur.Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
                return KolonTipi.Coz(KimlikTuru(k.Tablo, k.Koken)) ?? KolonTipi.BigInt;
            if (KolonTipi.Coz(k.Tur) is { } t) return t;
        }
        var vs = s.Satirlar.Select(r => r[i]).Where(v => v is not null).ToList();
        if (vs.Count == 0) return KolonTipi.Int;
        if (vs.All(v => v is long)) return vs.All(v => (long)v! is >= int.MinValue and <= int.MaxValue) ? KolonTipi.Int : KolonTipi.BigInt;
        if (vs.All(v => v is long or double)) return KolonTipi.Float;
        if (vs.All(v => v is byte[])) return KolonTipi.VarBinary;
        return KolonTipi.NVarChar;
    }

    internal string? KimlikTuru(string? tablo, string? kolon)
    {
        if (tablo is null || kolon is null) return null;
        var r = Sorgu($"SELECT tip FROM __kimlik WHERE tablo = '{tablo.Replace("'", "''")}' AND kolon = '{kolon.Replace("'", "''")}'");
        return r.Satirlar.Count > 0 ? r.Satirlar[0][0] as string : null;
    }

    private void Gonder(Sonuc s, Ceviri? c)
    {
        var kolonlar = s.Kolonlar.Select((k, i) => (Ad: c?.Adsiz(i) == true ? "" : k.Ad, Tip: Kolon(s, i, c))).ToList();
        _y.KolonBilgisi(kolonlar);
        foreach (var satir in s.Satirlar)
        {
            var d = new object?[satir.Length];
            for (int i = 0; i < d.Length; i++)
            {
                try { d[i] = kolonlar[i].Tip.Cevir(satir[i]); }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    throw new SqlHatasi(241, $"Conversion failed for column '{kolonlar[i].Ad}' ({kolonlar[i].Tip.Ad}): '{satir[i]}'.");
                }
            }
            _y.Satir(kolonlar, d);
        }
        _y.Done((ushort)(TdsYazici.DoneDaha | (_nocount ? 0 : TdsYazici.DoneSayi)), s.Satirlar.Count, _doneTuru);
    }

    public void Dispose()
    {
        _s.Kilitler.HepsiniBirak(_id, null);
        if (_islemde) IslemKapat(false);
        _c?.Dispose();
    }
}
