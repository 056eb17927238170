// SQL Server yerine geçen sunucunun şema ve MERGE işleri: CREATE TABLE çevirisi (IDENTITY, adlı DEFAULT,
// NVARCHAR(MAX), harmanlama), MERGE'in SQLite deyimleriyle yürütülmesi ve T-SQL fonksiyonları.
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlSunucu;

internal sealed partial class SqlMotoru
{
    public long SatirSayisi => _satirSayisi;
    public bool Islemde => _islemde;
    public int Oturum => _id;

    private static readonly string[] KolonKisitlari =
        ["CONSTRAINT", "NOT", "NULL", "PRIMARY", "UNIQUE", "CHECK", "REFERENCES", "COLLATE", "IDENTITY", "FOREIGN", "DEFAULT"];

    /// <summary>Değişkenin bildirilen ya da değerinden çıkan türü.</summary>
    internal KolonTipi? DegiskenTuru(string ad)
    {
        if (_tipler.TryGetValue(ad, out var t) && t is not null) return t;
        return _d.GetValueOrDefault(ad) switch
        {
            string => KolonTipi.NVarChar,
            int => KolonTipi.Int,
            long => KolonTipi.BigInt,
            short => new("smallint"),
            byte => new("tinyint"),
            bool => new("bit"),
            decimal d => new("decimal", 38, (byte)((decimal.GetBits(d)[3] >> 16) & 0xFF)),
            double => KolonTipi.Float,
            DateTime => new("datetime2"),
            DateTimeOffset => new("datetimeoffset"),
            Guid => new("uniqueidentifier"),
            byte[] => KolonTipi.VarBinary,
            _ => null,
        };
    }

    /// <summary>Tablodaki kolonun SQLite'a yazılmış tür metni.</summary>
    internal string? KolonBildirimi(string tablo, string kolon)
    {
        var r = Sorgu($"SELECT type FROM pragma_table_info('{tablo.Replace("'", "''")}') WHERE name = '{kolon.Replace("'", "''")}' COLLATE NOCASE");
        return r.Satirlar.Count > 0 ? r.Satirlar[0][0] as string : null;
    }

    /// <summary>
    /// Only the last part of a dotted name is kept, so schema and database prefixes such as dbo.
    /// are ignored here.
    /// </summary>
    private static string TabloAdi(List<Sozcuk> t, ref int i)
    {
        while (i + 2 < t.Count && t[i + 1].Op(".")) i += 2;
        return t[i++].Metin;
    }

    private void TabloOlustur(List<Sozcuk> t, int a, int b)
    {
        int i = a;
        var tablo = TabloAdi(t, ref i);
        if (NesneNo(tablo, null) is not null)
            throw new SqlHatasi(2714, $"There is already an object named '{tablo}' in the database.");
        int kapa = Deyim.Kapanis(t, i);
        var parcalar = Deyim.Virgulle(t, i + 1, kapa);
        var l = new List<Sozcuk> { new(St.Ad, "CREATE"), new(St.Ad, "TABLE"), new(St.Koseli, tablo), new(St.Isaret, "(") };
        var kimlikler = new List<(string Kolon, string Tip)>();
        foreach (var (x, y) in parcalar)
        {
            if (t[x].Is("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK")) continue;
            if (l.Count > 4) l.Add(new(St.Isaret, ","));
            var kolon = t[x].Metin;
            l.Add(new(St.Koseli, kolon));
            int j = x + 1;
            var tip = t[j++].Metin;
            if (j < y && t[j].Op("(")) { int k = Deyim.Kapanis(t, j); tip += string.Join("", t.Skip(j).Take(k - j + 1).Select(s => s.Metin)); j = k + 1; }
            tip = tip.Replace("(MAX)", "(-1)", StringComparison.OrdinalIgnoreCase).Replace("(max)", "(-1)");
            bool kimlik = false, harman = false, birincil = false;
            var kisitlar = new List<Sozcuk>();
            for (; j < y; j++)
            {
                var s = t[j];
                // The seed and increment of IDENTITY(seed, increment) are skipped, so numbering
                // follows SQLite's AUTOINCREMENT sequence. The column is also made the primary key
                // even where SQL Server would not make it one.
                if (s.Is("IDENTITY")) { kimlik = true; if (j + 1 < y && t[j + 1].Op("(")) j = Deyim.Kapanis(t, j + 1); continue; }
                if (s.Is("CLUSTERED", "NONCLUSTERED", "ROWGUIDCOL", "SPARSE")) continue;
                if (s.Is("COLLATE")) harman = true;
                if (s.Is("PRIMARY")) birincil = true;
                if (s.Is("DEFAULT"))
                {
                    int e = j + 1, d = 0;
                    for (; e < y; e++)
                    {
                        if (t[e].Op("(")) d++; else if (t[e].Op(")")) d--;
                        else if (d == 0 && t[e].Is(KolonKisitlari)) break;
                    }
                    kisitlar.Add(s);
                    kisitlar.Add(new(St.Isaret, "("));
                    kisitlar.AddRange(t.Skip(j + 1).Take(e - j - 1));
                    kisitlar.Add(new(St.Isaret, ")"));
                    j = e - 1;
                    continue;
                }
                kisitlar.Add(s);
                if (kimlik && s.Is("KEY") && t[j - 1].Is("PRIMARY")) kisitlar.Add(new(St.Ad, "AUTOINCREMENT"));
            }
            if (kimlik)
            {
                kimlikler.Add((kolon, tip));
                tip = "INTEGER";
                if (!birincil) { kisitlar.Add(new(St.Ad, "PRIMARY")); kisitlar.Add(new(St.Ad, "KEY")); kisitlar.Add(new(St.Ad, "AUTOINCREMENT")); }
            }
            l.Add(new(St.Ad, tip));
            l.AddRange(kisitlar);
            if (!harman && KolonTipi.Coz(tip)?.Ad is "nvarchar" or "uniqueidentifier") { l.Add(new(St.Ad, "COLLATE")); l.Add(new(St.Ad, "CI")); }
        }
        foreach (var (x, y) in parcalar)
        {
            if (!t[x].Is("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK")) continue;
            var k = t.Skip(x).Take(y - x).Where(s => !s.Is("CLUSTERED", "NONCLUSTERED")).ToList();
            int pk = k.FindIndex(s => s.Is("PRIMARY"));
            if (pk >= 0 && kimlikler.Count > 0 && k.Count > pk + 3 && k[pk + 3].Metin.Equals(kimlikler[0].Kolon, StringComparison.OrdinalIgnoreCase))
                continue; // IDENTITY kolonu zaten birincil anahtar
            int w = k.FindIndex(s => s.Is("WITH"));
            if (w > 0) k.RemoveRange(w, k.Count - w);
            l.Add(new(St.Isaret, ","));
            l.AddRange(k);
        }
        l.Add(new(St.Isaret, ")"));
        Sorgu(new Ceviri(this, l, 0, l.Count).Hepsi());
        // Tarih kolonları tek biçimde saklanır ('2026-01-10' -> '2026-01-10 00:00:00.0000000'), karşılaştırmalar doğru olsun
        var tarihler = parcalar.Where(p => !t[p.A].Is("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK"))
            .Select(p => (Kolon: t[p.A].Metin, Tip: KolonTipi.Coz(t[p.A + 1].Metin)?.Ad))
            .Where(k => k.Tip is "date" or "datetime" or "datetime2" or "datetimeoffset")
            .Select(k => $"\"{k.Kolon}\" = {(k.Tip == "date" ? "TSQL_DATE" : k.Tip == "datetimeoffset" ? "TSQL_DTO" : "TSQL_DATETIME")}(\"{k.Kolon}\")")
            .ToList();
        if (tarihler.Count > 0)
            foreach (var olay in new[] { "INSERT", "UPDATE" })
                Sorgu($"CREATE TRIGGER \"__tarih_{tablo}_{olay}\" AFTER {olay} ON \"{tablo}\" BEGIN UPDATE \"{tablo}\" SET {string.Join(", ", tarihler)} WHERE rowid = NEW.rowid; END");
        foreach (var (kolon, tip) in kimlikler)
            Sorgu($"INSERT OR REPLACE INTO __kimlik VALUES ('{tablo.Replace("'", "''")}', '{kolon.Replace("'", "''")}', '{tip}')");
    }

    /// <summary>MERGE: kaynak geçici tabloya alınır, eşleşme bir kez hesaplanır, sonra UPDATE/DELETE/INSERT.</summary>
    private void Birlestir(List<Sozcuk> t, int a, int b)
    {
        int i = a + 1;
        // TOP is skipped, so unlike SQL Server it does not limit the rows the MERGE touches. Table
        // hints after WITH are skipped the same way.
        if (t[i].Is("TOP")) i = Deyim.Kapanis(t, i + 1) + 1;
        if (t[i].Is("INTO")) i++;
        var hedef = TabloAdi(t, ref i);
        if (t[i].Is("WITH") && t[i + 1].Op("(")) i = Deyim.Kapanis(t, i + 1) + 1;
        if (t[i].Is("AS")) i++;
        var ht = hedef;
        if (!t[i].Is("USING")) ht = t[i++].Metin;
        i++; // USING
        string kaynakSql;
        List<string>? kaynakKolonlari = null;
        if (t[i].Op("("))
        {
            int k = Deyim.Kapanis(t, i);
            kaynakSql = new Ceviri(this, t, i + 1, k).Deyim();
            i = k + 1;
        }
        else kaynakSql = "SELECT * FROM \"" + TabloAdi(t, ref i) + "\"";
        if (t[i].Is("AS")) i++;
        var kt = t[i++].Metin;
        if (t[i].Op("("))
        {
            int k = Deyim.Kapanis(t, i);
            kaynakKolonlari = Deyim.Virgulle(t, i + 1, k).Select(p => "\"" + t[p.A].Metin + "\"").ToList();
            i = k + 1;
        }
        i++; // ON
        int onSon = i;
        while (onSon < b && !(t[onSon].Is("WHEN") && Derinlik(t, i, onSon) == 0)) onSon++;
        var kosul = new Ceviri(this, t, i, onSon).Ifade();
        var gecici = "temp.\"__kaynak\"";
        string H(string s) => $"\"{hedef}\" AS \"{ht}\"";
        bool kendi = !_islemde;
        if (kendi) Ham("BEGIN IMMEDIATE");
        long toplam = 0;
        try
        {
            Sorgu($"DROP TABLE IF EXISTS {gecici}");
            Sorgu(kaynakKolonlari is null
                ? $"CREATE TEMP TABLE \"__kaynak\" AS SELECT * FROM ({kaynakSql})"
                : $"CREATE TEMP TABLE \"__kaynak\" AS WITH k({string.Join(", ", kaynakKolonlari)}) AS ({kaynakSql}) SELECT * FROM k");
            Sorgu($"ALTER TABLE {gecici} ADD COLUMN __e INTEGER");
            // The match flag is computed once per source row. No check is made that a target row
            // matches more than one source row, which SQL Server reports as an error for MERGE
            // updates and deletes.
            Sorgu($"UPDATE {gecici} AS \"{kt}\" SET __e = EXISTS (SELECT 1 FROM {H(hedef)} WHERE {kosul})");
            int w = onSon;
            while (w < b)
            {
                int s = w + 1;
                bool eslesmedi = t[s].Is("NOT");
                if (eslesmedi) s++;
                s++; // MATCHED
                bool kaynaktaYok = false;
                if (t[s].Is("BY")) { kaynaktaYok = t[s + 1].Is("SOURCE"); s += 2; }
                string ek = "";
                int then = s;
                while (!t[then].Is("THEN")) then++;
                if (t[s].Is("AND")) ek = " AND (" + new Ceviri(this, t, s + 1, then).Ifade() + ")";
                int son = then + 1, d = 0;
                for (; son < b; son++)
                {
                    if (t[son].Op("(")) d++; else if (t[son].Op(")")) d--;
                    else if (d == 0 && t[son].Is("WHEN", "OUTPUT")) break;
                }
                var eylem = t[then + 1];
                string sql;
                if (eylem.Is("UPDATE"))
                {
                    var atamalar = Deyim.Virgulle(t, then + 3, son).Select(p =>
                    {
                        int x = p.A;
                        while (t[x + 1].Op(".")) x += 2;
                        return "\"" + t[x].Metin + "\" = " + new Ceviri(this, t, x + 2, p.B).Ifade();
                    });
                    sql = kaynaktaYok
                        ? $"UPDATE {H(hedef)} SET {string.Join(", ", atamalar)} WHERE NOT EXISTS (SELECT 1 FROM {gecici} AS \"{kt}\" WHERE {kosul}){ek}"
                        : $"UPDATE {H(hedef)} SET {string.Join(", ", atamalar)} FROM {gecici} AS \"{kt}\" WHERE \"{kt}\".__e = 1 AND ({kosul}){ek}";
                }
                else if (eylem.Is("DELETE"))
                    sql = kaynaktaYok
                        ? $"DELETE FROM {H(hedef)} WHERE NOT EXISTS (SELECT 1 FROM {gecici} AS \"{kt}\" WHERE {kosul}){ek}"
                        : $"DELETE FROM {H(hedef)} WHERE EXISTS (SELECT 1 FROM {gecici} AS \"{kt}\" WHERE \"{kt}\".__e = 1 AND ({kosul}){ek})";
                else
                {
                    int x = then + 2;
                    string kolonlar = "";
                    if (t[x].Op("(")) { int k = Deyim.Kapanis(t, x); kolonlar = "(" + new Ceviri(this, t, x + 1, k).Hepsi() + ")"; x = k + 1; }
                    string degerler = t[x].Is("VALUES")
                        ? new Ceviri(this, t, x + 2, Deyim.Kapanis(t, x + 1)).Hepsi()
                        : "*";
                    sql = $"INSERT INTO \"{hedef}\" {kolonlar} SELECT {degerler} FROM {gecici} AS \"{kt}\" WHERE \"{kt}\".__e = 0{ek}";
                }
                Sorgu(sql);
                toplam += raw.sqlite3_changes(_c!.Handle);
                w = son;
                // An OUTPUT clause ends the loop, so its rows are never returned, unlike SQL
                // Server.
                if (w < b && t[w].Is("OUTPUT")) break;
            }
            Sorgu($"DROP TABLE IF EXISTS {gecici}");
            if (kendi) Ham("COMMIT");
        }
        catch
        {
            if (kendi) Ham("ROLLBACK");
            throw;
        }
        _satirSayisi = toplam;
        if (!_nocount) _y.Done(TdsYazici.DoneDahaSayi, toplam, _doneTuru, 0xC5);
    }

    private static int Derinlik(List<Sozcuk> t, int x, int y)
    {
        int d = 0;
        for (int i = x; i < y; i++) { if (t[i].Op("(")) d++; else if (t[i].Op(")")) d--; }
        return d;
    }

    /// <summary>Tablo ya da görünümün nesne numarası (sqlite_master rowid).</summary>
    private long? NesneNo(string ad, string? tur)
    {
        var parcalar = ad.Split('.').Select(p => p.Trim().Trim('[', ']', '"')).ToArray();
        var n = parcalar[^1].Replace("'", "''");
        // Only the types U and V are looked up, and any other type, such as P, gives null here.
        // The numbers are SQLite rowids, not SQL Server object ids.
        var turler = tur?.Trim().ToUpperInvariant() switch
        {
            null => "'table', 'view'",
            "U" => "'table'",
            "V" => "'view'",
            _ => null,
        };
        if (turler is null) return null;
        var sema = n.StartsWith('#') ? "temp.sqlite_master" : "sqlite_master";
        var r = Sorgu($"SELECT rowid FROM {sema} WHERE name = '{n}' COLLATE NOCASE AND type IN ({turler})");
        return r.Satirlar.Count > 0 ? (long)r.Satirlar[0][0]! : null;
    }

    private static object? Tarih(object? v) => v switch
    {
        null => null,
        string s when s.Length > 6 && (s[^6] is '+' or '-') && s[^3] == ':' => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture),
        string s => DateTime.Parse(s, CultureInfo.InvariantCulture),
        _ => null,
    };

    /// <summary>
    /// quarter is not accepted and throws 155 here, though SQL Server's DATEADD supports it.
    /// </summary>
    private static DateTime Ekle(DateTime d, string parca, long n) => parca switch
    {
        "year" or "yy" or "yyyy" => d.AddYears((int)n),
        "month" or "mm" or "m" => d.AddMonths((int)n),
        "day" or "dd" or "d" or "dayofyear" or "dy" or "y" => d.AddDays(n),
        "week" or "wk" or "ww" => d.AddDays(7 * n),
        "hour" or "hh" => d.AddHours(n),
        "minute" or "mi" or "n" => d.AddMinutes(n),
        "second" or "ss" or "s" => d.AddSeconds(n),
        "millisecond" or "ms" => d.AddMilliseconds(n),
        _ => throw new SqlHatasi(155, $"'{parca}' is not a recognized dateadd option."),
    };

    /// <summary>Veritabanı numarası: master 1, tempdb 2, model 3, msdb 4, diğerleri sıralı adla 5'ten.</summary>
    internal long? VeritabaniNo(string? ad)
    {
        if (ad is null) return null;
        int i = Array.FindIndex(["master", "tempdb", "model", "msdb"], x => x.Equals(ad, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) return i + 1;
        i = _s.Veritabanlari().FindIndex(x => x.Equals(ad, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? null : i + 5;
    }

    private readonly Dictionary<string, System.Text.RegularExpressions.Regex> _desenler = new();

    /// <summary>T-SQL LIKE: %, _, [abc], [a-z], [^a], büyük/küçük harf duyarsız.</summary>
    private long? Benzer(string? desen, object? s, string? kacis)
    {
        if (desen is null || s is null) return null;
        var anahtar = desen + "\0" + kacis;
        if (!_desenler.TryGetValue(anahtar, out var r))
        {
            var sb = new System.Text.StringBuilder("^");
            for (int i = 0; i < desen.Length; i++)
            {
                char c = desen[i];
                if (kacis is { Length: 1 } && c == kacis[0] && i + 1 < desen.Length) { sb.Append(System.Text.RegularExpressions.Regex.Escape(desen[++i].ToString())); continue; }
                if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (c == '[' && desen.IndexOf(']', i + 1) is var k && k > i + 1)
                {
                    var ic = desen[(i + 1)..k];
                    bool degil = ic.StartsWith('^');
                    if (degil) ic = ic[1..];
                    sb.Append('[').Append(degil ? "^" : "").Append(ic.Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                    i = k;
                }
                else sb.Append(System.Text.RegularExpressions.Regex.Escape(c.ToString()));
            }
            sb.Append('$');
            _desenler[anahtar] = r = new(sb.ToString(), System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }
        return r.IsMatch(Convert.ToString(s, CultureInfo.InvariantCulture)!) ? 1 : 0;
    }

    private void Fonksiyonlar(SqliteConnection c)
    {
        c.CreateCollation("CI", (x, y) => string.Compare(x, y, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase));
        c.CreateFunction("OBJECT_ID", (string ad) => NesneNo(ad, null));
        c.CreateFunction("OBJECT_ID", (string ad, string? tur) => NesneNo(ad, tur));
        c.CreateFunction("DB_ID", () => VeritabaniNo(_vt));
        c.CreateFunction("DB_ID", (string? ad) => VeritabaniNo(ad));
        c.CreateFunction("like", (string? desen, object? s) => Benzer(desen, s, null));
        c.CreateFunction("like", (string? desen, object? s, string? kacis) => Benzer(desen, s, kacis));
        c.CreateFunction("DB_NAME", () => _vt);
        c.CreateFunction("COL_LENGTH", (string tablo, string kolon) =>
        {
            var tablo2 = tablo.Split('.')[^1].Trim('[', ']', '"');
            var tur = KolonBildirimi(tablo2, kolon);
            if (tur is null) return (long?)null;
            if (tur.Equals("INTEGER", StringComparison.OrdinalIgnoreCase)) tur = KimlikTuru(tablo2, kolon) ?? "BIGINT";
            var k = KolonTipi.Coz(tur);
            bool n = tur.StartsWith('N') || tur.StartsWith('n');
            return k?.Ad switch
            {
                "nvarchar" or "varbinary" => k.Uzunluk < 0 ? -1 : k.Uzunluk * (n ? 2 : 1),
                "int" => 4, "bigint" => 8, "smallint" => 2, "tinyint" or "bit" => 1, "float" => 8,
                "datetime" or "datetime2" => 8, "date" => 3, "time" => 5, "datetimeoffset" => 10, "uniqueidentifier" => 16,
                "decimal" => k.Hassasiyet <= 9 ? 5 : k.Hassasiyet <= 19 ? 9 : k.Hassasiyet <= 28 ? 13 : 17,
                _ => (long?)null,
            };
        });
        c.CreateFunction("QUOTENAME", (string? s) => s is null ? null : "[" + s.Replace("]", "]]") + "]");
        c.CreateFunction("QUOTENAME", (string? s, string q) => s is null ? null : q == "'" ? "'" + s.Replace("'", "''") + "'"
            : q == "\"" ? "\"" + s.Replace("\"", "\"\"") + "\"" : "[" + s.Replace("]", "]]") + "]");
        c.CreateFunction("SYSDATETIMEOFFSET", () => Metin(DateTimeOffset.Now));
        c.CreateFunction("SYSDATETIME", () => Metin(DateTime.Now));
        c.CreateFunction("GETDATE", () => Metin(DateTime.Now));
        c.CreateFunction("SYSUTCDATETIME", () => Metin(DateTime.UtcNow));
        c.CreateFunction("GETUTCDATE", () => Metin(DateTime.UtcNow));
        c.CreateFunction("NEWID", () => Metin(Guid.NewGuid()));
        // Gives the connection's last inserted rowid from any table, and 0 rather than NULL when
        // nothing has been inserted.
        c.CreateFunction("SCOPE_IDENTITY", () => raw.sqlite3_last_insert_rowid(_c!.Handle));
        c.CreateFunction("APPLOCK_MODE", (string _, string kaynak, string sahip) => _s.Kilitler.Mod(_vt, kaynak, _id,
            sahip.Equals("Session", StringComparison.OrdinalIgnoreCase) ? "Session" : "Transaction"));
        c.CreateFunction("LEN", (object? s) => s is null ? null : (long?)Convert.ToString(s, CultureInfo.InvariantCulture)!.TrimEnd(' ').Length);
        // Any value that is neither text nor binary gives 8 here, where SQL Server gives the size
        // of its type, such as 4 for int. Text is always counted at two bytes per character.
        c.CreateFunction("DATALENGTH", (object? s) => s switch { null => null, byte[] bs => bs.Length, string m => m.Length * 2L, _ => (long?)8 });
        // Only the two-argument form is registered, without a start position, and the search
        // ignores case whatever the collation.
        c.CreateFunction("CHARINDEX", (string? ara, string? s) => ara is null || s is null ? null : (long?)s.IndexOf(ara, StringComparison.OrdinalIgnoreCase) + 1);
        c.CreateFunction("TSQL_LEFT", (string? s, long n) => s?[..(int)Math.Min(n, s.Length)]);
        c.CreateFunction("TSQL_RIGHT", (string? s, long n) => s?[(int)Math.Max(0, s.Length - n)..]);
        c.CreateFunction("TSQL_DATE", (object? v) => Tarih(v) switch
        {
            DateTimeOffset o => Metin(o.DateTime.Date),
            DateTime d => Metin(d.Date),
            _ => v,
        });
        c.CreateFunction("TSQL_DATETIME", (object? v) => Tarih(v) switch
        {
            DateTimeOffset o => Metin(o.DateTime),
            DateTime d => Metin(d),
            _ => v,
        });
        c.CreateFunction("TSQL_DTO", (object? v) => Tarih(v) switch
        {
            DateTimeOffset o => Metin(o),
            DateTime d => Metin(new DateTimeOffset(d, TimeSpan.Zero)),
            _ => v,
        });
        c.CreateFunction("TSQL_BIT", (object? v) => v is null ? null : (long?)(Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0 ? 1 : 0));
        c.CreateFunction("DATEADD", (string parca, long n, object? v) => Tarih(v) switch
        {
            DateTimeOffset o => Metin(new DateTimeOffset(Ekle(o.DateTime, parca, n), o.Offset)),
            DateTime d => Metin(Ekle(d, parca, n)),
            _ => null,
        });
        c.CreateFunction("DATEDIFF", (string parca, object? x, object? y) =>
        {
            if (Tarih(x) is not { } p || Tarih(y) is not { } q) return (long?)null;
            DateTime A(object o) => o is DateTimeOffset z ? z.UtcDateTime : (DateTime)o;
            DateTime d1 = A(p), d2 = A(q);
            // hour, minute and second give whole elapsed units, where SQL Server counts boundaries
            // crossed: from 10:59 to 11:01 this gives 0 hours and SQL Server gives 1. Parts not
            // listed, such as week or quarter, fall through to milliseconds instead of their own
            // unit.
            return parca switch
            {
                "year" or "yy" or "yyyy" => d2.Year - d1.Year,
                "month" or "mm" or "m" => (d2.Year - d1.Year) * 12 + d2.Month - d1.Month,
                "day" or "dd" or "d" => (long)(d2.Date - d1.Date).TotalDays,
                "hour" or "hh" => (long)(d2 - d1).TotalHours,
                "minute" or "mi" or "n" => (long)(d2 - d1).TotalMinutes,
                "second" or "ss" or "s" => (long)(d2 - d1).TotalSeconds,
                _ => (long)(d2 - d1).TotalMilliseconds,
            };
        });
        foreach (var (ad, f) in new (string, Func<DateTime, int>)[] { ("YEAR", d => d.Year), ("MONTH", d => d.Month), ("DAY", d => d.Day) })
            c.CreateFunction(ad, (object? v) => Tarih(v) switch { DateTimeOffset o => f(o.DateTime), DateTime d => f(d), _ => (long?)null });
    }
}
