// SQL Server yerine geçen sunucunun T-SQL sözcük ayırıcısı: metni belirteçlere böler.
using System.Text;

namespace SqlSunucu;

/// <summary>Belirteç türü: ad (anahtar sözcük dahil), köşeli/tırnaklı ad, metin, sayı, değişken, işaret.</summary>
internal enum St { Ad, Koseli, Metin, Sayi, Degisken, Isaret }

/// <summary>Bir T-SQL belirteci.</summary>
internal readonly record struct Sozcuk(St Tur, string Metin)
{
    public bool Is(string a) => Tur == St.Ad && Metin.Equals(a, StringComparison.OrdinalIgnoreCase);
    public bool Is(params string[] a)
    {
        if (Tur != St.Ad) return false;
        foreach (var x in a) if (x.Equals(Metin, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    public bool Op(string a) => Tur == St.Isaret && Metin == a;
    /// <summary>Ad ya da köşeli ad.</summary>
    public bool Adlik => Tur is St.Ad or St.Koseli;
    public string U => Metin.ToUpperInvariant();
    public override string ToString() => Tur switch
    {
        St.Metin => "N'" + Metin.Replace("'", "''") + "'",
        St.Koseli => "[" + Metin.Replace("]", "]]") + "]",
        _ => Metin,
    };

    public static List<Sozcuk> Bol(string s)
    {
        var l = new List<Sozcuk>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = e < 0 ? s.Length : e + 2;
                continue;
            }
            if ((c is 'N' or 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; c = '\''; }
            if (c is '\'' or '[' or '"')
            {
                char kapa = c == '[' ? ']' : c;
                var sb = new StringBuilder();
                i++;
                while (i < s.Length)
                {
                    if (s[i] == kapa)
                    {
                        if (i + 1 < s.Length && s[i + 1] == kapa) { sb.Append(kapa); i += 2; continue; }
                        break;
                    }
                    sb.Append(s[i++]);
                }
                // An unclosed quote or bracket is accepted up to the end of the text, where SQL
                // Server reports an unclosed quotation mark.
                i++;
                l.Add(new(c == '\'' ? St.Metin : St.Koseli, sb.ToString()));
                continue;
            }
            if (c == '@' || char.IsLetter(c) || c is '_' or '#')
            {
                int b = i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '$' or '@')) i++;
                l.Add(new(c == '@' ? St.Degisken : St.Ad, s[b..i]));
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                int b = i;
                if (c == '0' && i + 1 < s.Length && s[i + 1] is 'x' or 'X')
                {
                    i += 2;
                    while (i < s.Length && Uri.IsHexDigit(s[i])) i++;
                    l.Add(new(St.Sayi, "X'" + s[(b + 2)..i] + "'"));
                    continue;
                }
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < s.Length && s[i] is 'e' or 'E' && i + 1 < s.Length && (char.IsDigit(s[i + 1]) || s[i + 1] is '-' or '+'))
                {
                    i += 2;
                    while (i < s.Length && char.IsDigit(s[i])) i++;
                }
                l.Add(new(St.Sayi, s[b..i]));
                continue;
            }
            if (i + 1 < s.Length && s.Substring(i, 2) is "<>" or "<=" or ">=" or "!=" or "+=" or "-=" or "||" or "!<" or "!>")
            {
                l.Add(new(St.Isaret, s.Substring(i, 2)));
                i += 2;
                continue;
            }
            l.Add(new(St.Isaret, c.ToString()));
            i++;
        }
        return l;
    }
}
