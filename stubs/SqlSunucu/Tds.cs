// SQL Server yerine geçen sunucunun TDS katmanı: belirteçleri (token) yazar, RPC parametrelerini okur.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlSunucu;

/// <summary>Sonuç kolonunun SQL Server türü (ad küçük harf: int, bigint, nvarchar, datetimeoffset, ...).</summary>
public sealed record KolonTipi(string Ad, byte Hassasiyet = 18, byte Olcek = 0, int Uzunluk = -1)
{
    public static readonly KolonTipi Int = new("int"), BigInt = new("bigint"), Float = new("float"),
        NVarChar = new("nvarchar"), VarBinary = new("varbinary");

    /// <summary>T-SQL tür metninden (NVARCHAR(200), DECIMAL(18,2), INTEGER ...) tür; bilinmeyen ad null.</summary>
    public static KolonTipi? Coz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        var m = metin.Trim().ToLowerInvariant();
        int p = m.IndexOf('(');
        var ad = (p < 0 ? m : m[..p]).Trim();
        var sayilar = p < 0 ? [] : m[(p + 1)..].TrimEnd(')').Split(',')
            .Select(s => int.TryParse(s.Trim(), out var n) ? n : -1).ToArray();
        int S(int i, int v) => sayilar.Length > i && sayilar[i] >= 0 ? sayilar[i] : v;
        // The type mapping here is coarser than SQL Server's: INTEGER becomes bigint (SQL Server
        // treats it as the 4-byte int), money becomes decimal(19,4), real becomes the 8-byte
        // float, varchar, char, text and xml become nvarchar, smalldatetime becomes datetime, and
        // rowversion and timestamp become varbinary rather than binary(8).
        return ad switch
        {
            "int" => Int,
            "bigint" or "integer" => BigInt,
            "smallint" => new("smallint"),
            "tinyint" => new("tinyint"),
            "bit" or "boolean" => new("bit"),
            "decimal" or "numeric" => new("decimal", (byte)S(0, 18), (byte)S(1, 0)),
            "money" => new("decimal", 19, 4),
            "float" or "real" or "double" => Float,
            "datetime" or "smalldatetime" => new("datetime"),
            "datetime2" => new("datetime2"),
            "date" => new("date"),
            "time" => new("time"),
            "datetimeoffset" => new("datetimeoffset"),
            "uniqueidentifier" => new("uniqueidentifier"),
            "nvarchar" or "varchar" or "nchar" or "char" or "text" or "ntext" or "sysname" or "xml"
                => new("nvarchar", Uzunluk: sayilar.Length > 0 ? sayilar[0] : 1),
            "varbinary" or "binary" or "image" or "blob" or "rowversion" or "timestamp"
                => new("varbinary", Uzunluk: sayilar.Length > 0 ? sayilar[0] : 1),
            _ => null,
        };
    }

    /// <summary>SQLite'tan gelen değeri bu türün .NET değerine çevirir.</summary>
    public object? Cevir(object? v)
    {
        if (v is null or DBNull) return null;
        var ci = CultureInfo.InvariantCulture;
        return Ad switch
        {
            "int" => Convert.ToInt32(v, ci),
            "bigint" => Convert.ToInt64(v, ci),
            "smallint" => Convert.ToInt16(v, ci),
            "tinyint" => Convert.ToByte(v, ci),
            "bit" => v is string s ? s is "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToInt64(v, ci) != 0,
            "decimal" => Math.Round(Convert.ToDecimal(v, ci), Olcek, MidpointRounding.AwayFromZero),
            "float" => Convert.ToDouble(v, ci),
            "datetime" or "datetime2" => v is string s ? DateTime.Parse(s, ci) : Convert.ToDateTime(v, ci),
            "date" => (v is string s ? DateTime.Parse(s, ci) : Convert.ToDateTime(v, ci)).Date,
            "time" => v is string s ? TimeSpan.Parse(s, ci) : v,
            "datetimeoffset" => v is string s ? DateTimeOffset.Parse(s, ci, DateTimeStyles.AssumeUniversal) : v,
            "uniqueidentifier" => v is byte[] b ? new Guid(b) : Guid.Parse(Convert.ToString(v, ci)!),
            "varbinary" => v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, ci)!),
            _ => v is byte[] b ? Convert.ToHexString(b) : Convert.ToString(v, ci),
        };
    }
}

/// <summary>Cevap belirteç akışı (TDS 7.4).</summary>
public sealed class TdsYazici
{
    public const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
    public const ushort DoneDaha = 0x01, DoneHata = 0x02, DoneSayi = 0x10, DoneDahaSayi = 0x11;
    /// <summary>
    /// Every nvarchar column and the login reply carry this one fixed collation, while SQL Server
    /// sends each column's own collation.
    /// </summary>
    private static readonly byte[] Harmanlama = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly MemoryStream _ms = new();
    private readonly BinaryWriter _w;

    public TdsYazici() => _w = new BinaryWriter(_ms, Encoding.Unicode);

    public byte[] Bitir() { _w.Flush(); return _ms.ToArray(); }
    public void Ham(byte[] b) => _w.Write(b);

    private void BVarChar(string s) { _w.Write((byte)s.Length); _w.Write(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte tur, string yeni, string eski)
    {
        _w.Write((byte)0xE3);
        _w.Write((ushort)(3 + 2 * (yeni.Length + eski.Length)));
        _w.Write(tur); BVarChar(yeni); BVarChar(eski);
    }

    public void EnvChangeBayt(byte tur, byte[] yeni, byte[] eski)
    {
        _w.Write((byte)0xE3);
        _w.Write((ushort)(3 + yeni.Length + eski.Length));
        _w.Write(tur);
        _w.Write((byte)yeni.Length); _w.Write(yeni);
        _w.Write((byte)eski.Length); _w.Write(eski);
    }

    public void LoginAck()
    {
        const string ad = "Microsoft SQL Server";
        _w.Write((byte)0xAD);
        _w.Write((ushort)(1 + 4 + 1 + ad.Length * 2 + 4));
        _w.Write((byte)1);
        _w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(ad);
        _w.Write(new byte[] { 16, 0, 0x10, 0x00 });
    }

    public void Done(ushort durum, long sayi, byte belirtec = DONE, ushort komut = 0xC1)
    {
        _w.Write(belirtec); _w.Write(durum); _w.Write(komut); _w.Write(sayi);
    }

    public void Hata(int numara, string mesaj, byte sinif = 16, bool bilgi = false)
    {
        if (mesaj.Length > 4000) mesaj = mesaj[..4000];
        const string sunucu = "SqlSunucu";
        _w.Write(bilgi ? (byte)0xAB : (byte)0xAA);
        _w.Write((ushort)(4 + 1 + 1 + 2 + mesaj.Length * 2 + 1 + sunucu.Length * 2 + 1 + 4));
        // The state is always 1, the procedure name below is empty and the line number is always
        // 1, where SQL Server reports the actual values.
        _w.Write(numara); _w.Write((byte)1); _w.Write(sinif);
        _w.Write((ushort)mesaj.Length); _w.Write(Encoding.Unicode.GetBytes(mesaj));
        BVarChar(sunucu); BVarChar(""); _w.Write(1);
    }

    public void DonusDurumu(int deger) { _w.Write((byte)0x79); _w.Write(deger); }

    public void KolonBilgisi(IReadOnlyList<(string Ad, KolonTipi Tip)> kolonlar)
    {
        _w.Write((byte)0x81);
        _w.Write((ushort)kolonlar.Count);
        foreach (var (ad, t) in kolonlar)
        {
            _w.Write(0); // UserType
            // Every column is announced as nullable with user type 0, whatever the source column
            // allows, whereas SQL Server reports each column's real nullability.
            _w.Write((ushort)0x0001); // nullable
            switch (t.Ad)
            {
                case "int": _w.Write((byte)0x26); _w.Write((byte)4); break;
                case "bigint": _w.Write((byte)0x26); _w.Write((byte)8); break;
                case "smallint": _w.Write((byte)0x26); _w.Write((byte)2); break;
                case "tinyint": _w.Write((byte)0x26); _w.Write((byte)1); break;
                case "bit": _w.Write((byte)0x68); _w.Write((byte)1); break;
                case "decimal": _w.Write((byte)0x6A); _w.Write((byte)17); _w.Write(t.Hassasiyet); _w.Write(t.Olcek); break;
                case "float": _w.Write((byte)0x6D); _w.Write((byte)8); break;
                case "datetime": _w.Write((byte)0x6F); _w.Write((byte)8); break;
                // datetime2, time and datetimeoffset columns are always announced with scale 7,
                // unlike SQL Server, which sends the declared scale.
                case "datetime2": _w.Write((byte)0x2A); _w.Write((byte)7); break;
                case "date": _w.Write((byte)0x28); break;
                case "time": _w.Write((byte)0x29); _w.Write((byte)7); break;
                case "datetimeoffset": _w.Write((byte)0x2B); _w.Write((byte)7); break;
                case "uniqueidentifier": _w.Write((byte)0x24); _w.Write((byte)16); break;
                case "varbinary": _w.Write((byte)0xA5); _w.Write((ushort)0xFFFF); break;
                default: _w.Write((byte)0xE7); _w.Write((ushort)0xFFFF); _w.Write(Harmanlama); break;
            }
            BVarChar(ad);
        }
    }

    public void Satir(IReadOnlyList<(string Ad, KolonTipi Tip)> kolonlar, object?[] degerler)
    {
        _w.Write((byte)0xD1);
        for (int i = 0; i < kolonlar.Count; i++) Deger(kolonlar[i].Tip, degerler[i]);
    }

    private void Deger(KolonTipi t, object? v)
    {
        if (v is null)
        {
            if (t.Ad is "nvarchar" or "varbinary") _w.Write(ulong.MaxValue);
            else _w.Write((byte)0);
            return;
        }
        switch (t.Ad)
        {
            case "int": _w.Write((byte)4); _w.Write((int)v); break;
            case "bigint": _w.Write((byte)8); _w.Write((long)v); break;
            case "smallint": _w.Write((byte)2); _w.Write((short)v); break;
            case "tinyint": _w.Write((byte)1); _w.Write((byte)v); break;
            case "bit": _w.Write((byte)1); _w.Write((bool)v ? (byte)1 : (byte)0); break;
            case "float": _w.Write((byte)8); _w.Write((double)v); break;
            case "decimal":
                {
                    var d = (decimal)v;
                    var b = new BigInteger(Math.Abs(d) * Us10(t.Olcek)).ToByteArray();
                    _w.Write((byte)17); _w.Write(d >= 0 ? (byte)1 : (byte)0);
                    var m = new byte[16];
                    Array.Copy(b, m, Math.Min(16, b.Length));
                    _w.Write(m);
                    break;
                }
            case "datetime":
                {
                    var dt = (DateTime)v;
                    _w.Write((byte)8);
                    _w.Write((int)(dt.Date - new DateTime(1900, 1, 1)).TotalDays);
                    _w.Write((uint)Math.Round(dt.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)));
                    break;
                }
            case "datetime2": _w.Write((byte)8); Zaman((DateTime)v); break;
            case "date": _w.Write((byte)3); Gun((DateTime)v); break;
            case "time": _w.Write((byte)5); Bayt(((TimeSpan)v).Ticks, 5); break;
            case "datetimeoffset":
                {
                    var o = (DateTimeOffset)v;
                    _w.Write((byte)10); Zaman(o.UtcDateTime); _w.Write((short)o.Offset.TotalMinutes);
                    break;
                }
            case "uniqueidentifier": _w.Write((byte)16); _w.Write(((Guid)v).ToByteArray()); break;
            default:
                {
                    var b = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                    _w.Write((ulong)b.Length);
                    if (b.Length > 0) { _w.Write(b.Length); _w.Write(b); }
                    _w.Write(0);
                    break;
                }
        }
    }

    private static decimal Us10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }
    private void Bayt(long v, int n) { for (int i = 0; i < n; i++) _w.Write((byte)(v >> (8 * i))); }
    private void Gun(DateTime d) => Bayt(d.Date.Ticks / TimeSpan.TicksPerDay, 3);
    private void Zaman(DateTime d) { Bayt(d.TimeOfDay.Ticks, 5); Gun(d); }
}

/// <summary>İstek gövdesi okuyucusu: ALL_HEADERS, RPC parametre değerleri (TYPE_INFO + değer).</summary>
public sealed class TdsOkuyucu(byte[] g)
{
    public int Konum { get; private set; }

    public byte U8() => g[Konum++];
    public ushort U16() { var v = BitConverter.ToUInt16(g, Konum); Konum += 2; return v; }
    public int I32() { var v = BitConverter.ToInt32(g, Konum); Konum += 4; return v; }
    public byte[] Al(int n) { var b = g.AsSpan(Konum, n).ToArray(); Konum += n; return b; }
    public string Unicode(int karakter) => Encoding.Unicode.GetString(Al(karakter * 2));

    public void BasliklariAtla()
    {
        if (g.Length >= 4 && BitConverter.ToInt32(g, 0) is var n && n >= 4 && n <= g.Length && n < 1000) Konum = n;
    }

    private long Sayi(int n) { long v = 0; for (int i = 0; i < n; i++) v |= (long)g[Konum + i] << (8 * i); Konum += n; return v; }

    private byte[]? Plp()
    {
        var toplam = BitConverter.ToUInt64(g, Konum); Konum += 8;
        if (toplam == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            int n = I32();
            if (n == 0) break;
            ms.Write(Al(n));
        }
        return ms.ToArray();
    }

    private static DateTime Tarih(long gun, long tik) => new(gun * TimeSpan.TicksPerDay + tik);

    /// <summary>Bir RPC parametresinin TYPE_INFO'sunu ve değerini okur.</summary>
    public object? Deger()
    {
        byte tur = U8();
        switch (tur)
        {
            case 0x30: return U8();
            case 0x34: return (short)U16();
            case 0x38: return I32();
            case 0x7F: return Sayi(8);
            case 0x32: return U8() != 0;
            case 0x3E: { var d = BitConverter.ToDouble(g, Konum); Konum += 8; return d; }
            case 0x3B: { var d = BitConverter.ToSingle(g, Konum); Konum += 4; return (double)d; }
            case 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x24:
                {
                    U8();
                    int n = U8();
                    if (n == 0) return null;
                    switch (tur)
                    {
                        case 0x26: return n switch { 1 => U8(), 2 => (short)Sayi(2), 4 => (int)Sayi(4), _ => Sayi(8) };
                        case 0x68: return U8() != 0;
                        case 0x6D:
                            { double d = n == 4 ? BitConverter.ToSingle(g, Konum) : BitConverter.ToDouble(g, Konum); Konum += n; return d; }
                        case 0x6E:
                            {
                                long m = n == 4 ? (int)Sayi(4) : ((long)(int)Sayi(4) << 32) | (uint)Sayi(4);
                                return m / 10000m;
                            }
                        case 0x6F:
                            if (n == 4) { long gun = Sayi(2), dk = Sayi(2); return new DateTime(1900, 1, 1).AddDays(gun).AddMinutes(dk); }
                            { long gun = (int)Sayi(4), t = Sayi(4); return new DateTime(1900, 1, 1).AddDays(gun).AddTicks((long)Math.Round(t * (TimeSpan.TicksPerSecond / 300.0))); }
                        default: return new Guid(Al(16));
                    }
                }
            case 0x6A or 0x6C:
                {
                    U8(); U8(); int olcek = U8();
                    int n = U8();
                    if (n == 0) return null;
                    bool arti = U8() == 1;
                    var b = Al(n - 1);
                    var d = (decimal)new BigInteger(b, isUnsigned: true);
                    for (int i = 0; i < olcek; i++) d /= 10;
                    return arti ? d : -d;
                }
            case 0x28:
                {
                    int n = U8();
                    return n == 0 ? null : Tarih(Sayi(3), 0);
                }
            case 0x29 or 0x2A or 0x2B:
                {
                    int olcek = U8(), n = U8();
                    if (n == 0) return null;
                    int zb = olcek <= 2 ? 3 : olcek <= 4 ? 4 : 5;
                    long tik = Sayi(zb);
                    for (int i = olcek; i < 7; i++) tik *= 10;
                    if (tur == 0x29) return new TimeSpan(tik);
                    var t = Tarih(Sayi(3), tik);
                    if (tur == 0x2A) return t;
                    var ofs = TimeSpan.FromMinutes((short)U16());
                    return new DateTimeOffset(t + ofs, ofs);
                }
            case 0xE7 or 0xA7 or 0xEF or 0xAF or 0xA5 or 0xAD:
                {
                    int max = U16();
                    bool metin = tur is not (0xA5 or 0xAD);
                    if (metin) Al(5);
                    byte[]? b;
                    if (max == 0xFFFF) b = Plp();
                    else { int n = U16(); b = n == 0xFFFF ? null : Al(n); }
                    if (b is null) return null;
                    if (!metin) return b;
                    // Non-Unicode text parameters are always decoded as Latin-1 here, and the
                    // collation bytes read above are ignored; SQL Server uses the code page of
                    // that collation.
                    return tur is 0xE7 or 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
                }
            case 0x63 or 0x23 or 0x22:
                {
                    I32();
                    if (tur != 0x22) Al(5);
                    int n = I32();
                    if (n == -1) return null;
                    var b = Al(n);
                    return tur == 0x22 ? b : tur == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
                }
            case 0xF1:
                // An xml parameter bound to a schema collection is refused in this stub, while SQL
                // Server accepts it.
                if (U8() != 0) throw new SqlHatasi(50000, "XML şeması desteklenmez.");
                return Plp() is { } x ? Encoding.Unicode.GetString(x) : null;
            // Parameter types outside this switch, such as table-valued parameters or sql_variant,
            // are rejected here, whereas SQL Server accepts them.
            default: throw new SqlHatasi(50000, $"Desteklenmeyen parametre türü 0x{tur:X2}.");
        }
    }
}
