// SQL Server yerine geçen sunucunun deyim sınırları: T-SQL toplu işinde bir deyimin nerede bittiğini bulur.
namespace SqlSunucu;

/// <summary>Deyim, koşul ve blok sınırları (noktalı virgül zorunlu değil).</summary>
internal static class Deyim
{
    /// <summary>
    /// GO counts as an ordinary statement start here. SQL Server itself rejects GO, which only
    /// client tools use to split batches.
    /// </summary>
    private static readonly string[] Baslar =
    [
        "IF", "ELSE", "BEGIN", "END", "DECLARE", "CREATE", "ALTER", "DROP", "EXEC", "EXECUTE", "MERGE", "PRINT",
        "RETURN", "WHILE", "TRUNCATE", "COMMIT", "ROLLBACK", "USE", "THROW", "RAISERROR", "GO",
        "SELECT", "SET", "INSERT", "UPDATE", "DELETE", "WITH",
    ];

    public static bool YeniDeyim(Sozcuk s) => s.Is(Baslar);

    /// <summary><paramref name="a"/>'daki açık parantezin kapanışı.</summary>
    public static int Kapanis(List<Sozcuk> t, int a)
    {
        int d = 0;
        for (int i = a; i < t.Count; i++)
        {
            if (t[i].Op("(")) d++;
            else if (t[i].Op(")") && --d == 0) return i;
        }
        // An unclosed parenthesis ends the search at t.Count here, where SQL Server would report a
        // syntax error.
        return t.Count;
    }

    /// <summary>IF/WHILE koşulunun bittiği yer: derinlik 0'da yeni bir deyim sözcüğü.</summary>
    public static int KosulSonu(List<Sozcuk> t, int a)
    {
        int d = 0, vaka = 0;
        for (int i = a; i < t.Count; i++)
        {
            var s = t[i];
            if (s.Op("(")) d++;
            else if (s.Op(")")) d--;
            else if (d == 0 && s.Is("CASE")) vaka++;
            else if (d == 0 && vaka > 0 && s.Is("END")) vaka--;
            else if (d == 0 && vaka == 0 && YeniDeyim(s)) return i;
        }
        return t.Count;
    }

    /// <summary>BEGIN ... END bloğunun END'inden sonraki konum (END TRY/CATCH dahil).</summary>
    public static int BlokSonu(List<Sozcuk> t, int a)
    {
        int d = 0, vaka = 0;
        for (int i = a; i < t.Count; i++)
        {
            var s = t[i];
            if (s.Is("CASE")) vaka++;
            else if (s.Is("BEGIN") && !(i + 1 < t.Count && t[i + 1].Is("TRAN", "TRANSACTION", "DISTRIBUTED"))) d++;
            else if (s.Is("END"))
            {
                if (vaka > 0) { vaka--; continue; }
                if (--d == 0)
                    return i + 1 < t.Count && t[i + 1].Is("TRY", "CATCH") ? i + 2 : i + 1;
            }
        }
        return t.Count;
    }

    /// <summary><paramref name="a"/>'da başlayan deyimin bittiği yer (noktalı virgül hariç).</summary>
    public static int Son(List<Sozcuk> t, int a)
    {
        var k = t[a];
        if (k.Is("IF") || k.Is("WHILE"))
        {
            int j = Son(t, KosulSonu(t, a + 1));
            if (k.Is("WHILE")) return j;
            int e = j;
            while (e < t.Count && t[e].Op(";")) e++;
            return e < t.Count && t[e].Is("ELSE") ? Son(t, e + 1) : j;
        }
        if (k.Is("BEGIN") && !(a + 1 < t.Count && t[a + 1].Is("TRAN", "TRANSACTION", "DISTRIBUTED")))
        {
            int j = BlokSonu(t, a);
            if (t[a + 1].Is("TRY"))
            {
                int e = j;
                while (e < t.Count && t[e].Op(";")) e++;
                if (e + 1 < t.Count && t[e].Is("BEGIN") && t[e + 1].Is("CATCH")) j = BlokSonu(t, e);
            }
            return j;
        }
        bool merge = k.Is("MERGE"), insert = k.Is("INSERT"), update = k.Is("UPDATE"), with = k.Is("WITH");
        bool create = k.Is("CREATE", "ALTER"), drop = k.Is("DROP");
        bool secimGoruldu = false, setGoruldu = false;
        int d = 0, vaka = 0;
        for (int i = a + 1; i < t.Count; i++)
        {
            var s = t[i];
            if (s.Op("(")) { d++; continue; }
            if (s.Op(")")) { if (--d < 0) return i; continue; }
            if (d > 0) continue;
            if (s.Op(";")) return i;
            if (merge || s.Tur != St.Ad) continue;
            if (s.Is("VALUES")) secimGoruldu = true;
            if (s.Is("CASE")) { vaka++; continue; }
            if (s.Is("END")) { if (vaka > 0) { vaka--; continue; } return i; }
            if (s.Is("ELSE")) { if (vaka > 0) continue; return i; }
            if (!YeniDeyim(s)) continue;
            var o = t[i - 1];
            if (s.Is("SELECT"))
            {
                if (o.Is("UNION", "ALL", "EXCEPT", "INTERSECT") || with || (create && o.Is("AS"))) continue;
                if (insert && !secimGoruldu) { secimGoruldu = true; continue; }
                return i;
            }
            if (s.Is("SET") && update && !setGoruldu) { setGoruldu = true; continue; }
            if (s.Is("WITH")) continue;
            if (with && s.Is("INSERT", "UPDATE", "DELETE") && !secimGoruldu) { secimGoruldu = true; continue; }
            if (s.Is("DROP") && k.Is("ALTER")) continue;
            if (s.Is("IF") && drop) continue;
            return i;
        }
        return t.Count;
    }

    /// <summary>Derinlik 0'daki virgüllerle ayrılmış parçalar.</summary>
    public static List<(int A, int B)> Virgulle(List<Sozcuk> t, int a, int b)
    {
        var l = new List<(int, int)>();
        int d = 0, bas = a;
        for (int i = a; i < b; i++)
        {
            if (t[i].Op("(")) d++;
            else if (t[i].Op(")")) d--;
            else if (d == 0 && t[i].Op(",")) { if (i > bas) l.Add((bas, i)); bas = i + 1; }
        }
        if (b > bas) l.Add((bas, b));
        return l;
    }
}
