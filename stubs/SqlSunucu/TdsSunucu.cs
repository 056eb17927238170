// SQL Server yerine geçen sunucu (stand-in for Microsoft SQL Server): 127.0.0.1 üzerinde TDS 7.4
// konuşur (istemci isterse TLS ile, yoksa şifresiz), gelen T-SQL'i SQLite üzerinde çalıştırır; her
// veritabanı adı bir SQLite dosyası. Girişte yalnız kendi kullanıcı/parolasını kabul eder (varsayılan sa/sa).
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Text;

namespace SqlSunucu;

/// <summary>TDS dinleyicisi: her bağlantı için bir <see cref="TdsOturum"/> açar.</summary>
public sealed class TdsSunucu : IAsyncDisposable
{
    private readonly TcpListener _dinleyici;
    private readonly CancellationTokenSource _dur = new();
    private int _sonOturum = 50;

    /// <summary>SQLite dosyalarının tutulduğu klasör.</summary>
    public string Klasor { get; }

    /// <summary>Girişte kabul edilen kullanıcı adı ve parola (SQL Server kimlik doğrulaması).</summary>
    public string Kullanici { get; }
    public string Parola { get; }

    /// <summary>Dinlenen port.</summary>
    public int Port => ((IPEndPoint)_dinleyici.LocalEndpoint).Port;

    /// <summary>Oturumlar arası uygulama kilitleri (<c>sp_getapplock</c>).</summary>
    internal UygulamaKilitleri Kilitler { get; } = new();

    private TdsSunucu(string klasor, int port, string kullanici, string parola)
    {
        (Kullanici, Parola) = (kullanici, parola);
        Klasor = Path.GetFullPath(klasor);
        Directory.CreateDirectory(Klasor);
        VeritabaniOlustur("master");
        // The listener binds only to the loopback address, unlike SQL Server, which listens on its
        // configured interfaces.
        _dinleyici = new TcpListener(IPAddress.Loopback, port);
        _dinleyici.Start();
        _ = Task.Run(KabulEtAsync);
    }

    /// <summary>Sunucuyu başlatır; port 0 ise boş bir port seçilir.</summary>
    public static TdsSunucu Baslat(string klasor, int port = 0, string kullanici = "sa", string parola = "sa") => new(klasor, port, kullanici, parola);

    /// <summary>Verilen veritabanı adı için bağlantı dizesi (SqlClient, <c>Encrypt=False</c>).</summary>
    public string BaglantiDizesi(string veritabani = "master") =>
        $"Server=127.0.0.1,{Port};Database={veritabani};User ID={Kullanici};Password={Parola};Encrypt=False;TrustServerCertificate=True";

    /// <summary>Veritabanı adının SQLite dosya yolu (ad büyük/küçük harf duyarsız bulunur).</summary>
    public string DosyaYolu(string veritabani)
    {
        var ad = new string(veritabani.Trim().Select(c => char.IsLetterOrDigit(c) || c is '_' or '-' ? c : '_').ToArray());
        return Directory.EnumerateFiles(Klasor, "*.db")
            .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(ad, StringComparison.OrdinalIgnoreCase))
            ?? Path.Combine(Klasor, ad + ".db");
    }

    /// <summary>master dışındaki veritabanlarının adları, sıralı (<c>sys.databases</c>, <c>DB_ID</c>).</summary>
    public List<string> Veritabanlari() => Directory.EnumerateFiles(Klasor, "*.db")
        .Select(f => Path.GetFileNameWithoutExtension(f)!)
        .Where(a => !a.Equals("master", StringComparison.OrdinalIgnoreCase))
        .Order(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Veritabanı var mı.</summary>
    public bool VeritabaniVar(string veritabani) => File.Exists(DosyaYolu(veritabani));

    /// <summary>Veritabanı yoksa boş bir SQLite dosyası oluşturur.</summary>
    public void VeritabaniOlustur(string veritabani)
    {
        if (VeritabaniVar(veritabani)) return;
        using var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DosyaYolu(veritabani)}");
        c.Open();
        using var k = c.CreateCommand();
        k.CommandText = "PRAGMA journal_mode=WAL;";
        k.ExecuteNonQuery();
    }

    private async Task KabulEtAsync()
    {
        while (!_dur.IsCancellationRequested)
        {
            TcpClient istemci;
            try { istemci = await _dinleyici.AcceptTcpClientAsync(_dur.Token); }
            catch { return; }
            var id = Interlocked.Increment(ref _sonOturum);
            _ = Task.Factory.StartNew(() =>
            {
                using var o = new TdsOturum(this, istemci, id);
                o.Calis();
            }, TaskCreationOptions.LongRunning);
        }
    }

    public ValueTask DisposeAsync()
    {
        _dur.Cancel();
        _dinleyici.Stop();
        return ValueTask.CompletedTask;
    }
}

/// <summary>Bir istemci bağlantısı: paketleri okur, isteği <see cref="SqlMotoru"/>'na verir, cevabı yazar.</summary>
internal sealed class TdsOturum : IDisposable
{
    private readonly TdsSunucu _sunucu;
    private readonly TcpClient _istemci;
    private Stream _akis;
    private readonly SqlMotoru _motor;
    private int _paketBoyu = 4096;
    private string _girisVeritabani = "master";
    private bool _kapat;

    public TdsOturum(TdsSunucu sunucu, TcpClient istemci, int id)
    {
        _sunucu = sunucu;
        _istemci = istemci;
        _istemci.NoDelay = true;
        _akis = istemci.GetStream();
        _motor = new SqlMotoru(sunucu, id);
    }

    private readonly object _gonderim = new();
    private bool _calisiyor, _dikkat;

    /// <summary>Okuma ayrı bir iş parçacığında: çalışan isteğe gelen dikkat (attention) paketi onu keser.</summary>
    public void Calis()
    {
        try
        {
            if (!MesajOku(out var tur0, out _, out var ilk) || tur0 != 0x12) return;
            OnGiris(ilk);
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or SocketException) { return; }
        using var kuyruk = new System.Collections.Concurrent.BlockingCollection<(byte Tur, byte Durum, byte[] Govde)>();
        var okuyucu = new Thread(() =>
        {
            try
            {
                while (MesajOku(out var tur, out var durum, out var govde))
                {
                    if (tur != 0x06) { kuyruk.Add((tur, durum, govde)); continue; }
                    lock (_gonderim)
                    {
                        if (_calisiyor) { _dikkat = true; _motor.Kes(); }
                        else Gonder(Dikkat().Bitir());
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException) { }
            finally { kuyruk.CompleteAdding(); }
        }) { IsBackground = true };
        okuyucu.Start();
        try
        {
            foreach (var (tur, durum, govde) in kuyruk.GetConsumingEnumerable())
            {
                lock (_gonderim) _calisiyor = true;
                var y = new TdsYazici();
                try { Isle(tur, durum, govde, y); }
                catch (Exception ex)
                {
                    var h = ex as SqlHatasi ?? new SqlHatasi(50000, ex.Message);
                    y.Hata(h.Numara, h.Message, h.Sinif);
                    y.Done(TdsYazici.DoneHata, 0, TdsYazici.DONE);
                }
                lock (_gonderim)
                {
                    _calisiyor = false;
                    if (_dikkat) { _dikkat = false; y = Dikkat(); }
                    Gonder(y.Bitir());
                    if (_kapat) _istemci.Close();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException) { }
    }

    private static TdsYazici Dikkat()
    {
        var y = new TdsYazici();
        y.Done(0x20, 0, TdsYazici.DONE);
        return y;
    }

    private void Isle(byte tur, byte durum, byte[] g, TdsYazici y)
    {
        if ((durum & 0x18) != 0 && tur != 0x12 && tur != 0x10)
        {
            // Bağlantı sıfırlama (havuzdan yeniden kullanım): açık işlem geri alınır, oturum kilitleri bırakılır.
            _motor.Sifirla(_girisVeritabani, (durum & 0x10) == 0);
            y.EnvChange(18, "", "");
        }
        switch (tur)
        {
            case 0x10: Giris(g, y); break;
            case 0x01: // SQLBatch
                {
                    var o = new TdsOkuyucu(g);
                    o.BasliklariAtla();
                    var metin = o.Unicode((g.Length - o.Konum) / 2);
                    _motor.Toplu(metin, y);
                    break;
                }
            case 0x03: Rpc(g, y); break;
            case 0x0E: IslemYoneticisi(g, y); break;
            default: throw new SqlHatasi(50000, $"Desteklenmeyen TDS paketi: {tur}");
        }
    }

    /// <summary>
    /// PRELOGIN cevabı. İstemci şifreleme isterse (ENCRYPT_ON/REQ) ENCRYPT_ON der, TLS el sıkışmasını
    /// PRELOGIN paketlerinde yapar ve oturumun kalanını TLS üzerinden sürdürür; istemez ise
    /// (ENCRYPT_OFF, <c>Encrypt=False</c>) ENCRYPT_NOT_SUP der ve bağlantı baştan sona şifresiz kalır.
    /// </summary>
    private void OnGiris(byte[] g)
    {
        byte istenen = 2;
        for (int i = 0; i + 4 < g.Length && g[i] != 0xFF; i += 5)
            if (g[i] == 1 && ((g[i + 1] << 8) | g[i + 2]) is var yer && yer < g.Length) istenen = g[yer];
        bool sifreli = istenen is 1 or 3;
        // VERSION, ENCRYPTION (ENCRYPT_ON ya da ENCRYPT_NOT_SUP), INSTOPT, THREADID, MARS
        var secenekler = new (byte Tur, byte[] Veri)[]
        {
            (0, [16, 0, 0x10, 0x00, 0, 0]), (1, [sifreli ? (byte)1 : (byte)2]), (2, [0]), (3, [0, 0, 0, 0]), (4, [0]),
        };
        // The option list always answers MARS as off, whatever the client asked, whereas SQL
        // Server can grant it.
        var ms = new MemoryStream();
        int ofset = secenekler.Length * 5 + 1;
        foreach (var (t, v) in secenekler)
        {
            ms.WriteByte(t);
            ms.WriteByte((byte)(ofset >> 8)); ms.WriteByte((byte)ofset);
            ms.WriteByte((byte)(v.Length >> 8)); ms.WriteByte((byte)v.Length);
            ofset += v.Length;
        }
        ms.WriteByte(0xFF);
        foreach (var (_, v) in secenekler) ms.Write(v);
        var y = new TdsYazici();
        y.Ham(ms.ToArray());
        Gonder(y.Bitir());
        if (!sifreli) return;
        // TDS 7.x'te SQL Server gibi TLS 1.2 (TLS 1.3 yalnız TDS 8'de).
        var ara = new TdsTlsAkisi(_akis);
        var ssl = new SslStream(ara);
        ssl.AuthenticateAsServer(TdsTlsAkisi.Sertifika, false, SslProtocols.Tls12, false);
        ara.ElSikisma = false;
        _akis = ssl;
    }

    private void Giris(byte[] g, TdsYazici y)
    {
        _paketBoyu = Math.Clamp(BitConverter.ToInt32(g, 8), 512, 32767);
        string Alan(int sira)
        {
            int yer = 36 + sira * 4;
            int ofs = BitConverter.ToUInt16(g, yer), uz = BitConverter.ToUInt16(g, yer + 2);
            if (uz == 0) return "";
            var b = g[ofs..(ofs + uz * 2)];
            // Parola (2. alan) TDS'nin karıştırmasıyla gelir: yarım baytları yer değiştirip 0xA5 ile XOR'lanmış.
            if (sira == 2) for (int i = 0; i < b.Length; i++) b[i] = (byte)(((b[i] ^ 0xA5) << 4) | ((b[i] ^ 0xA5) >> 4));
            return Encoding.Unicode.GetString(b);
        }
        // SQL Server gibi: yanlış kullanıcı ya da parolada 18456 (durum 1, sınıf 14), ardından bağlantı kapanır.
        var kullanici = Alan(1);
        // Only this one configured login is accepted; there are no other server logins and no
        // Windows authentication as in SQL Server.
        if (!kullanici.Equals(_sunucu.Kullanici, StringComparison.OrdinalIgnoreCase) || Alan(2) != _sunucu.Parola)
        {
            _kapat = true;
            throw new SqlHatasi(18456, $"Login failed for user '{kullanici}'.", 14);
        }
        var vt = Alan(8);
        if (vt.Length == 0) vt = "master";
        if (!_sunucu.VeritabaniVar(vt))
            throw new SqlHatasi(4060, $"Cannot open database \"{vt}\" requested by the login. The login failed.", 11);
        _girisVeritabani = vt;
        _motor.VeritabaniDegistir(vt);
        y.EnvChange(1, vt, "master");
        y.EnvChangeBayt(7, [0x09, 0x04, 0xD0, 0x00, 0x34], []);
        y.EnvChange(2, "us_english", "");
        y.EnvChange(4, _paketBoyu.ToString(), "4096");
        y.LoginAck();
        y.Done(0, 0, TdsYazici.DONE);
    }

    private void Rpc(byte[] g, TdsYazici y)
    {
        var o = new TdsOkuyucu(g);
        o.BasliklariAtla();
        int adUz = o.U16();
        // Of the well-known procedure ids only 10 (sp_executesql) is handled, while SQL Server
        // also accepts the others, such as sp_prepare or sp_prepexec.
        string ad = adUz == 0xFFFF ? o.U16() switch
        {
            10 => "sp_executesql",
            var n => throw new SqlHatasi(2812, $"Could not find stored procedure with id {n}."),
        } : o.Unicode(adUz);
        o.U16(); // seçenekler
        var param = new List<(string Ad, object? Deger)>();
        while (o.Konum < g.Length)
        {
            if (g[o.Konum] is 0x80 or 0xFF) break; // sonraki RPC (toplu) desteklenmez
            var pAd = o.Unicode(o.U8());
            o.U8(); // durum bayrakları
            param.Add((pAd, o.Deger()));
        }
        _motor.Yordam(ad, param, y);
    }

    private void IslemYoneticisi(byte[] g, TdsYazici y)
    {
        var o = new TdsOkuyucu(g);
        o.BasliklariAtla();
        int istek = o.U16();
        // Only begin, commit and rollback requests are handled; the other transaction manager
        // requests that SQL Server accepts, such as save points, end in an error here.
        switch (istek)
        {
            case 5: _motor.IslemBaslat(y); break;
            case 7: _motor.IslemBitir(true, y); break;
            case 8: _motor.IslemBitir(false, y); break;
            default: throw new SqlHatasi(50000, $"Desteklenmeyen işlem isteği: {istek}");
        }
        y.Done(0, 0, TdsYazici.DONE);
    }

    private bool MesajOku(out byte tur, out byte durum, out byte[] govde)
    {
        var ms = new MemoryStream();
        var baslik = new byte[8];
        tur = 0; durum = 0; govde = [];
        bool ilk = true;
        while (true)
        {
            if (!Tam(baslik)) return false;
            if (ilk) { tur = baslik[0]; durum = baslik[1]; ilk = false; }
            int uz = (baslik[2] << 8) | baslik[3];
            var veri = new byte[uz - 8];
            if (!Tam(veri)) return false;
            ms.Write(veri);
            if ((baslik[1] & 1) != 0) break;
        }
        govde = ms.ToArray();
        return true;
    }

    private bool Tam(byte[] b)
    {
        int n = 0;
        while (n < b.Length)
        {
            int r = _akis.Read(b, n, b.Length - n);
            if (r == 0) return false;
            n += r;
        }
        return true;
    }

    private void Gonder(byte[] veri)
    {
        int max = _paketBoyu - 8, ofs = 0;
        byte no = 1;
        do
        {
            int n = Math.Min(max, veri.Length - ofs);
            bool son = ofs + n >= veri.Length;
            var p = new byte[n + 8];
            p[0] = 0x04; p[1] = (byte)(son ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            // The SPID and window bytes of every packet header stay zero, whereas SQL Server puts
            // the session id in the header.
            p[6] = no++;
            Array.Copy(veri, ofs, p, 8, n);
            _akis.Write(p);
            ofs += n;
        } while (ofs < veri.Length);
    }

    public void Dispose()
    {
        _motor.Dispose();
        _istemci.Dispose();
    }
}

/// <summary>İstemciye ERROR belirteci olarak gönderilen SQL hatası.</summary>
public sealed class SqlHatasi(int numara, string mesaj, byte sinif = 16) : Exception(mesaj)
{
    public int Numara { get; } = numara;
    public byte Sinif { get; } = sinif;
}
