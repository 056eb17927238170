// SQL Server yerine geçen sunucunun T-SQL -> SQLite çevirisi: adlar, TOP/OFFSET, ipuçları, COLLATE, OUTPUT,
// sys.* görünümleri, CAST/CONVERT ve metin birleştirme (+).
using System.Globalization;
using System.Text;

namespace SqlSunucu;

/// <summary>Bir deyimin ya da ifadenin SQLite karşılığı ve sonuç kolonlarının tür ipuçları.</summary>
internal sealed class Ceviri(SqlMotoru m, List<Sozcuk> t, int a, int b)
{
    private static readonly HashSet<string> Ipuclari = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOLOCK", "UPDLOCK", "HOLDLOCK", "ROWLOCK", "READPAST", "READUNCOMMITTED", "READCOMMITTED", "TABLOCK",
        "TABLOCKX", "XLOCK", "PAGLOCK", "SERIALIZABLE", "REPEATABLEREAD", "NOWAIT", "INDEX", "FORCESEEK",
    };

    private static readonly HashSet<string> MetinFonksiyonlari = new(StringComparer.OrdinalIgnoreCase)
    {
        "QUOTENAME", "LTRIM", "RTRIM", "TRIM", "UPPER", "LOWER", "REPLACE", "SUBSTRING", "LEFT", "RIGHT", "CONCAT",
        "STR", "FORMAT", "NCHAR", "CHAR", "REPLICATE", "SPACE", "DB_NAME", "NEWID", "STRING_AGG",
    };

    private readonly Dictionary<int, string> _ekler = new();
    private List<KolonTipi?> _ipuclari = [];

    /// <summary>Tek ifadenin türü (CAST/CONVERT ya da değişken).</summary>
    public KolonTipi? Tip { get; private set; }

    /// <summary><c>SELECT @x = ...</c> biçiminde atanan değişkenler.</summary>
    public List<(string Ad, bool Birikimli)>? Atamalar { get; private set; }

    /// <summary>Deyim sonuç kümesi döndüren bir SELECT mi.</summary>
    public bool SecimMi { get; private set; }

    public KolonTipi? Ipucu(int i) => i < _ipuclari.Count ? _ipuclari[i] : null;

    private readonly HashSet<int> _adsiz = [];

    /// <summary>Adı (takma adı) olmayan ifade kolonu: SQL Server'daki gibi adı boş gider.</summary>
    public bool Adsiz(int i) => _adsiz.Contains(i);

    public string Ifade()
    {
        var o = new StringBuilder();
        Tip = TekTip(a, b);
        Yaz(a, b, o);
        return o.ToString();
    }

    /// <summary>Aralığın çevirisi, özel işlem yapmadan.</summary>
    public string Hepsi()
    {
        var o = new StringBuilder();
        Yaz(a, b, o);
        return o.ToString();
    }

    public string Deyim()
    {
        var k = t[a];
        var o = new StringBuilder();
        if (k.Is("SELECT") || k.Is("WITH"))
        {
            int s = a;
            if (k.Is("WITH")) { s = a; while (s < b && !(t[s].Is("SELECT") && Derinlik(a, s) == 0)) s++; }
            SecimMi = s < b;
            if (s < b) SecimListesi(s);
            Yaz(a, b, o);
            return o.ToString();
        }
        if (k.Is("TRUNCATE")) return "DELETE FROM " + Ad(a + 2);
        if (k.Is("INSERT") || k.Is("UPDATE") || k.Is("DELETE"))
        {
            int cikti = -1, ciktiSon = b;
            for (int i = a + 1, d = 0; i < b; i++)
            {
                if (t[i].Op("(")) d++;
                else if (t[i].Op(")")) d--;
                else if (d == 0 && t[i].Is("OUTPUT")) cikti = i;
                else if (d == 0 && cikti > 0 && ciktiSon == b && t[i].Is("VALUES", "SELECT", "WHERE", "FROM", "DEFAULT", "INTO"))
                    ciktiSon = i;
            }
            int hedef = a + 1;
            if (k.Is("INSERT")) { o.Append("INSERT INTO "); if (t[hedef].Is("INTO")) hedef++; }
            else if (k.Is("DELETE")) { o.Append("DELETE FROM "); if (t[hedef].Is("FROM")) hedef++; }
            else o.Append("UPDATE ");
            if (cikti < 0) { Yaz(hedef, b, o); return o.ToString(); }
            Yaz(hedef, cikti, o);
            Yaz(ciktiSon, b, o);
            var tablo = t[hedef].Is("dbo") || t[hedef].Is("[dbo]") ? t[hedef + 2].Metin : t[hedef].Metin;
            o.Append(" RETURNING ");
            var ogeler = global::SqlSunucu.Deyim.Virgulle(t, cikti + 1, ciktiSon);
            _ipuclari = [];
            foreach (var (x, y) in ogeler)
            {
                if (o[^1] != ' ') o.Append(", ");
                int s = x;
                // The INSERTED. and DELETED. prefixes are stripped and OUTPUT becomes SQLite
                // RETURNING. For UPDATE this gives the new values even for DELETED columns, unlike
                // SQL Server's OUTPUT DELETED, which gives the old ones.
                if (t[s].Is("INSERTED", "DELETED") && t[s + 1].Op(".")) s += 2;
                Yaz(s, y, o);
                _ipuclari.Add(y - s == 1 ? KolonTuru(tablo, t[s].Metin) : TekTip(s, y));
            }
            return o.ToString();
        }
        if (k.Is("DROP") && t[a + 1].Is("INDEX"))
        {
            // DROP INDEX ix ON t / DROP INDEX t.ix
            int i = a + 2;
            while (i + 2 < b && t[i + 1].Op(".")) i += 2;
            return "DROP INDEX IF EXISTS " + Ad(i);
        }
        if (k.Is("CREATE") && Enumerable.Range(a + 1, Math.Min(3, b - a - 1)).Any(i => t[i].Is("INDEX")))
        {
            // CREATE [UNIQUE] [NONCLUSTERED] INDEX ix ON t (kolonlar) [INCLUDE (...)] [WHERE ...] [WITH (...)] [ON [PRIMARY]]
            var l = new List<Sozcuk>();
            bool on = false;
            for (int i = a; i < b; i++)
            {
                var s = t[i];
                if (s.Is("CLUSTERED", "NONCLUSTERED")) continue;
                // CREATE INDEX is kept without its INCLUDE and WITH option lists, and CLUSTERED
                // and NONCLUSTERED are removed (CLUSTERED a line earlier). The SQLite index
                // therefore holds only the key columns, unlike SQL Server, which also stores the
                // included columns and applies the options.
                if ((s.Is("INCLUDE") || s.Is("WITH")) && i + 1 < b && t[i + 1].Op("(")) { i = global::SqlSunucu.Deyim.Kapanis(t, i + 1); continue; }
                if (s.Is("ON") && on) break;
                on |= s.Is("ON");
                l.Add(s);
            }
            return new Ceviri(m, l, 0, l.Count).Hepsi();
        }
        Yaz(a, b, o);
        return o.ToString();
    }

    private int Derinlik(int x, int y)
    {
        int d = 0;
        for (int i = x; i < y; i++) { if (t[i].Op("(")) d++; else if (t[i].Op(")")) d--; }
        return d;
    }

    private string Ad(int i)
    {
        while (i + 2 < b && t[i + 1].Op(".")) i += 2;
        return "\"" + t[i].Metin.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>Dış SELECT listesi: atamalar ve kolon tür ipuçları.</summary>
    private void SecimListesi(int s)
    {
        int x = s + 1;
        if (x < b && t[x].Is("DISTINCT", "ALL")) x++;
        if (x < b && t[x].Is("TOP")) x = t[x + 1].Op("(") ? global::SqlSunucu.Deyim.Kapanis(t, x + 1) + 1 : x + 2;
        int son = x, d = 0;
        for (; son < b; son++)
        {
            if (t[son].Op("(")) d++;
            else if (t[son].Op(")")) d--;
            else if (d == 0 && t[son].Is("FROM", "WHERE", "GROUP", "ORDER", "UNION", "HAVING", "INTO", "OPTION", "EXCEPT", "INTERSECT")) break;
        }
        foreach (var (p, q) in global::SqlSunucu.Deyim.Virgulle(t, x, son))
        {
            int u = p, v = q;
            if (t[p].Tur == St.Degisken && p + 1 < q && t[p + 1].Op("="))
            {
                // SELECT @s = @s + ifade FROM ...: her satırda birikir
                bool birikimli = p + 3 < q && t[p + 2].Metin.Equals(t[p].Metin, StringComparison.OrdinalIgnoreCase) && t[p + 3].Op("+");
                (Atamalar ??= []).Add((t[p].Metin, birikimli));
                _ipuclari.Add(m.DegiskenTuru(t[p].Metin));
                continue;
            }
            if (q - p > 2 && t[p].Adlik && t[p + 1].Op("=")) u = p + 2;
            else if (q - p > 2 && t[q - 2].Is("AS")) v = q - 2;
            else if (q - p > 1 && t[q - 1].Adlik && !t[q - 2].Op(".") && !t[q - 2].Is("CASE", "END") && !t[q - 1].Is("END")) v = q - 1;
            if (t[v - 1].Op("*")) { _ipuclari.Clear(); _adsiz.Clear(); break; }
            if (u == p && v == q && !(q - p == 1 && t[p].Adlik) && !(q - p == 3 && t[p + 1].Op("."))) _adsiz.Add(_ipuclari.Count);
            _ipuclari.Add(TekTip(u, v));
        }
        if (Atamalar is not null)
        {
            // SELECT @a = x, @b = y FROM ... : yalnız ifadeler seçilir
            var yeni = new List<Sozcuk>(t);
            foreach (var (p, _) in global::SqlSunucu.Deyim.Virgulle(t, x, son).AsEnumerable().Reverse())
                if (t[p].Tur == St.Degisken && t[p + 1].Op("="))
                {
                    int n = Atamalar.Any(x => x.Birikimli && x.Ad.Equals(t[p].Metin, StringComparison.OrdinalIgnoreCase)) ? 4 : 2;
                    yeni.RemoveRange(p, n);
                    b -= n;
                }
            t = yeni;
        }
    }

    /// <summary>İfadenin bilinen türü: CAST/CONVERT, COUNT, değişken, tek kolon (toplama içinde de).</summary>
    private KolonTipi? TekTip(int x, int y)
    {
        if (y <= x) return null;
        var s = t[x];
        if (y - x == 1 && s.Tur == St.Degisken) return s.Metin.StartsWith("@@") ? KolonTipi.Int : m.DegiskenTuru(s.Metin);
        if (s.Is("CAST", "TRY_CAST") && global::SqlSunucu.Deyim.Kapanis(t, x + 1) == y - 1)
        {
            int i = y - 2;
            while (i > x && !t[i].Is("AS")) i--;
            return KolonTipi.Coz(Metin(i + 1, y - 1));
        }
        if (s.Is("CONVERT", "TRY_CONVERT") && global::SqlSunucu.Deyim.Kapanis(t, x + 1) == y - 1)
        {
            int i = x + 2, d = 0;
            for (; i < y; i++) { if (t[i].Op("(")) d++; else if (t[i].Op(")")) d--; else if (d == 0 && t[i].Op(",")) break; }
            return KolonTipi.Coz(Metin(x + 2, i));
        }
        if (s.Is("COUNT")) return KolonTipi.Int;
        if (s.Is("COUNT_BIG")) return KolonTipi.BigInt;
        if (s.Is("COL_LENGTH")) return new("smallint");
        if (s.Is("SYSDATETIMEOFFSET", "TODATETIMEOFFSET", "SWITCHOFFSET")) return new("datetimeoffset");
        if (s.Is("GETDATE", "GETUTCDATE")) return new("datetime");
        if (s.Is("SYSDATETIME", "SYSUTCDATETIME")) return new("datetime2");
        if (s.Is("NEWID")) return new("uniqueidentifier");
        if (s.Is("SCOPE_IDENTITY")) return new("decimal", 38, 0);
        if (s.Is("ISNULL", "COALESCE", "SUM", "MIN", "MAX", "ABS", "ROUND") && x + 1 < y && t[x + 1].Op("("))
            return TekTip(x + 2, ArgSonu(x + 2, y));
        int k = x;
        if (y - x == 3 && t[x + 1].Op(".")) k = x + 2;
        else if (y - x != 1) return null;
        return t[k].Adlik ? KolonBul(t[k].Metin) : null;
    }

    private int ArgSonu(int x, int y)
    {
        int d = 0;
        for (int i = x; i < y; i++)
        {
            if (t[i].Op("(")) d++;
            else if (t[i].Op(")")) { if (d-- == 0) return i; }
            else if (d == 0 && t[i].Op(",")) return i;
        }
        return y;
    }

    private string Metin(int x, int y) => string.Join("", t.Skip(x).Take(y - x).Select(s => s.Metin));

    /// <summary>Deyimdeki tablolarda adı geçen kolonun bildirilen türü.</summary>
    private KolonTipi? KolonBul(string kolon)
    {
        for (int i = a; i < b - 1; i++)
        {
            if (!t[i].Is("FROM", "JOIN", "UPDATE", "INTO", "MERGE")) continue;
            int j = i + 1;
            while (j + 2 < b && t[j + 1].Op(".")) j += 2;
            if (j < b && t[j].Adlik && KolonTuru(t[j].Metin, kolon) is { } tip) return tip;
        }
        return null;
    }

    private KolonTipi? KolonTuru(string tablo, string kolon)
    {
        var tur = m.KolonBildirimi(tablo, kolon);
        if (tur is null) return null;
        return tur.Equals("INTEGER", StringComparison.OrdinalIgnoreCase)
            ? KolonTipi.Coz(m.KimlikTuru(tablo, kolon)) ?? KolonTipi.BigInt
            : KolonTipi.Coz(tur);
    }

    private static bool Ipucu(List<Sozcuk> t, int ac, int kapa)
    {
        if (kapa <= ac + 1) return false;
        for (int i = ac + 1; i < kapa; i++)
        {
            if (t[i].Op(",")) continue;
            if (t[i].Is("INDEX") && t[i + 1].Op("(")) { i = global::SqlSunucu.Deyim.Kapanis(t, i + 1); continue; }
            if (t[i].Is("INDEX") && t[i + 1].Op("=")) { i += 2; continue; }
            if (!(t[i].Tur == St.Ad && Ipuclari.Contains(t[i].Metin))) return false;
        }
        return true;
    }

    private bool MetinMi(int i, bool sol)
    {
        if (i < a || i >= b) return false;
        var s = t[i];
        if (s.Tur == St.Metin) return true;
        if (s.Tur == St.Degisken) return m.DegiskenTuru(s.Metin)?.Ad == "nvarchar";
        if (!sol) return s.Tur == St.Ad && MetinFonksiyonlari.Contains(s.Metin) || (s.Is("CAST", "CONVERT") && TekTip(i, global::SqlSunucu.Deyim.Kapanis(t, i + 1) + 1)?.Ad == "nvarchar");
        if (!s.Op(")")) return s.Adlik && KolonBul(s.Metin)?.Ad == "nvarchar";
        int d = 0, j = i;
        for (; j >= a; j--) { if (t[j].Op(")")) d++; else if (t[j].Op("(") && --d == 0) break; }
        return j > a && (t[j - 1].Tur == St.Ad && MetinFonksiyonlari.Contains(t[j - 1].Metin)
            || (t[j - 1].Is("CAST", "CONVERT") && TekTip(j - 1, i + 1)?.Ad == "nvarchar"));
    }

    private static string TurSqlite(string tur)
    {
        var k = KolonTipi.Coz(tur);
        return k?.Ad switch
        {
            "int" or "bigint" or "smallint" or "tinyint" or "bit" => "INTEGER",
            "float" => "REAL",
            "decimal" => "NUMERIC",
            null => "NUMERIC",
            _ => "TEXT",
        };
    }

    private void Yaz(int x, int y, StringBuilder o)
    {
        for (int i = x; i < y; i++)
        {
            if (_ekler.Remove(i, out var ek)) o.Append(ek);
            var s = t[i];
            var sonraki = i + 1 < y ? t[i + 1] : default;
            switch (s.Tur)
            {
                case St.Metin: o.Append('\'').Append(s.Metin.Replace("'", "''")).Append("' "); continue;
                case St.Koseli:
                    if (s.Metin.Equals("dbo", StringComparison.OrdinalIgnoreCase) && sonraki.Op(".")) { i++; continue; }
                    o.Append('"').Append(s.Metin.Replace("\"", "\"\"")).Append("\" ");
                    continue;
                case St.Sayi: o.Append(s.Metin).Append(' '); continue;
                case St.Degisken:
                    switch (s.U)
                    {
                        case "@@ROWCOUNT": o.Append(m.SatirSayisi).Append(' '); break;
                        // @@TRANCOUNT can only be 0 or 1 here, whereas SQL Server counts each
                        // nested BEGIN TRANSACTION.
                        case "@@TRANCOUNT": o.Append(m.Islemde ? 1 : 0).Append(' '); break;
                        case "@@IDENTITY": o.Append("last_insert_rowid() "); break;
                        case "@@SPID": o.Append(m.Oturum).Append(' '); break;
                        // @@VERSION is a fixed text here, unlike SQL Server, which reports its own
                        // edition and build.
                        case "@@VERSION": o.Append("'Microsoft SQL Server (SqlSunucu)' "); break;
                        default: o.Append(s.Metin).Append(' '); break;
                    }
                    continue;
                case St.Isaret:
                    if (s.Op("+") && (MetinMi(i - 1, true) || MetinMi(i + 1, false))) { o.Append("|| "); continue; }
                    if (s.Op("(") && Ipucu(t, i, global::SqlSunucu.Deyim.Kapanis(t, i))) { i = global::SqlSunucu.Deyim.Kapanis(t, i); continue; }
                    o.Append(s.Metin).Append(' ');
                    continue;
            }
            // ad / anahtar sözcük
            if (s.Is("dbo") && sonraki.Op(".")) { i++; continue; }
            if (sonraki.Op(".") && i + 3 < y && (t[i + 2].Is("dbo") || t[i + 2].Metin.Equals("dbo", StringComparison.OrdinalIgnoreCase)) && t[i + 3].Op("."))
            {
                i += 3; // veritabani.dbo.tablo: tek veritabanı dosyası
                continue;
            }
            if (s.Is("sys") && sonraki.Op(".") && i + 2 < y && SysGorunumu(t[i + 2].Metin) is { } g) { o.Append(g).Append(' '); i += 2; continue; }
            // Table hints are dropped entirely, in both the WITH (...) and the bare parenthesised
            // form handled above, so NOLOCK, UPDLOCK, HOLDLOCK and the like have no locking effect
            // here, unlike SQL Server.
            if (s.Is("WITH") && sonraki.Op("(") && Ipucu(t, i + 1, global::SqlSunucu.Deyim.Kapanis(t, i + 1))) { i = global::SqlSunucu.Deyim.Kapanis(t, i + 1); continue; }
            if (s.Is("COLLATE") && i + 1 < y)
            {
                // Only case sensitivity survives: a collation name containing _CS becomes SQLite
                // BINARY and every other name becomes CI. Accent, kana and width settings of the
                // SQL Server collation are ignored.
                o.Append("COLLATE ").Append(t[i + 1].Metin.Contains("_CS", StringComparison.OrdinalIgnoreCase) ? "BINARY " : "CI ");
                i++;
                continue;
            }
            if (s.Is("TOP") && i > x && (t[i - 1].Is("SELECT", "DISTINCT")))
            {
                int e = sonraki.Op("(") ? global::SqlSunucu.Deyim.Kapanis(t, i + 1) : i + 1;
                var sb = new StringBuilder(" LIMIT ");
                Yaz(i + 1, e + 1, sb);
                int son = KapsamSonu(i, y);
                _ekler[son] = sb + (_ekler.GetValueOrDefault(son) ?? "");
                // PERCENT and WITH TIES are skipped. TOP 10 PERCENT therefore limits the result to
                // 10 rows, and rows tying with the last one are not added, unlike SQL Server.
                i = e;
                while (i + 1 < y && t[i + 1].Is("PERCENT", "WITH", "TIES")) i++;
                continue;
            }
            if (s.Is("OFFSET"))
            {
                int r = i + 1;
                while (r < y && !t[r].Is("ROWS", "ROW")) r++;
                var ofs = new StringBuilder();
                Yaz(i + 1, r, ofs);
                var lim = "-1";
                int son = r + 1;
                if (son < y && t[son].Is("FETCH"))
                {
                    int r2 = son + 2;
                    while (r2 < y && !t[r2].Is("ROWS", "ROW")) r2++;
                    var l = new StringBuilder();
                    Yaz(son + 2, r2, l);
                    lim = l.ToString();
                    son = r2 + 2;
                }
                o.Append("LIMIT ").Append(lim).Append(" OFFSET ").Append(ofs);
                i = son - 1;
                continue;
            }
            if (sonraki.Op("(") && i + 1 < y)
            {
                // ISNULL becomes IFNULL, which does not convert the replacement value to the first
                // argument's type as SQL Server's ISNULL does.
                if (s.Is("ISNULL")) { o.Append("IFNULL"); continue; }
                if (s.Is("LEFT", "RIGHT")) { o.Append("TSQL_").Append(s.U); continue; }
                if (s.Is("DATEADD", "DATEDIFF", "DATEPART", "DATENAME") && i + 2 < y)
                {
                    o.Append(s.U).Append("('").Append(t[i + 2].Metin.ToLowerInvariant()).Append("' ");
                    i += 2;
                    continue;
                }
                if (s.Is("CAST", "TRY_CAST", "CONVERT", "TRY_CONVERT"))
                {
                    int kapa = global::SqlSunucu.Deyim.Kapanis(t, i + 1);
                    int ifA, ifB, turA, turB;
                    if (s.Is("CAST", "TRY_CAST"))
                    {
                        turB = kapa; turA = kapa - 1;
                        while (turA > i && !t[turA].Is("AS")) turA--;
                        ifA = i + 2; ifB = turA; turA++;
                    }
                    else
                    {
                        turA = i + 2; turB = ArgSonu(i + 2, kapa);
                        ifA = turB + 1; ifB = ArgSonu(ifA, kapa);
                    }
                    var tur = Metin(turA, turB);
                    var f = KolonTipi.Coz(tur)?.Ad switch
                    {
                        "date" => "TSQL_DATE(",
                        "datetime" or "datetime2" => "TSQL_DATETIME(",
                        "datetimeoffset" => "TSQL_DTO(",
                        "uniqueidentifier" => "UPPER(",
                        "bit" => "TSQL_BIT(",
                        _ => null,
                    };
                    o.Append(f ?? "CAST(");
                    Yaz(ifA, ifB, o);
                    o.Append(f is null ? " AS " + TurSqlite(tur) + ") " : ") ");
                    i = kapa;
                    continue;
                }
            }
            o.Append(s.Metin).Append(' ');
        }
        if (_ekler.Remove(y, out var sonEk)) o.Append(sonEk);
    }

    /// <summary>TOP'un ait olduğu SELECT'in bittiği yer (kapanan parantez, UNION ya da son).</summary>
    private int KapsamSonu(int i, int y)
    {
        int d = 0;
        for (int j = i; j < y; j++)
        {
            if (t[j].Op("(")) d++;
            else if (t[j].Op(")") && --d < 0) return j;
            else if (d == 0 && t[j].Is("UNION", "EXCEPT", "INTERSECT")) return j;
            else if (d == 0 && t[j].Op(";")) return j;
        }
        return y;
    }

    /// <summary>
    /// The sys views are rebuilt from sqlite_master with only the columns listed. sys.indexes
    /// always reports is_primary_key 0 and type 2, whereas SQL Server flags primary-key indexes and
    /// gives clustered ones type 1. sys.columns carries only name, object_id and column_id.
    /// </summary>
    private string? SysGorunumu(string ad) => ad.ToLowerInvariant() switch
    {
        "indexes" => "(SELECT name, OBJECT_ID(tbl_name) AS object_id, CASE WHEN sql LIKE 'CREATE UNIQUE%' THEN 1 ELSE 0 END AS is_unique, 0 AS is_primary_key, 2 AS type FROM sqlite_master WHERE type = 'index')",
        "tables" => "(SELECT name, OBJECT_ID(name) AS object_id, 1 AS schema_id, 'U' AS type FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!' AND name <> '__kimlik')",
        "objects" => "(SELECT name, OBJECT_ID(name) AS object_id, 1 AS schema_id, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type FROM sqlite_master WHERE type IN ('table', 'view'))",
        "columns" => "(SELECT p.name AS name, OBJECT_ID(s.name) AS object_id, p.cid + 1 AS column_id FROM sqlite_master s JOIN pragma_table_info(s.name) p WHERE s.type = 'table')",
        "schemas" => "(SELECT 'dbo' AS name, 1 AS schema_id)",
        "databases" => "(SELECT 'master' AS name, 1 AS database_id UNION ALL SELECT 'tempdb', 2 UNION ALL SELECT 'model', 3 UNION ALL SELECT 'msdb', 4"
            + string.Concat(m.Veritabanlari().Select((v, i) => $" UNION ALL SELECT '{v.Replace("'", "''")}', {i + 5}")) + ")",
        _ => null,
    };
}
