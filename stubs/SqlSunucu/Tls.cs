// SQL Server yerine geçen sunucunun TLS katmanı: TDS 7.x'te SQL Server'ın yaptığı gibi TLS el sıkışması
// PRELOGIN (0x12) paketlerinin içinde taşınır, sonra oturumun tamamı TLS üzerinden sürer.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SqlSunucu;

/// <summary>
/// El sıkışma sırasında SslStream'in yazdıklarını PRELOGIN paketlerine sarar, okuduklarını paket
/// başlıklarından ayıklar; <see cref="ElSikisma"/> kapanınca baytları olduğu gibi geçirir.
/// </summary>
internal sealed class TdsTlsAkisi(Stream ic) : Stream
{
    private readonly byte[] _baslik = new byte[8];
    private int _kalan;

    /// <summary>El sıkışma sürüyor mu (sürüyorsa baytlar TDS paketlerinde taşınır).</summary>
    public bool ElSikisma { get; set; } = true;

    public override int Read(byte[] tampon, int ofset, int sayi)
    {
        if (!ElSikisma) return ic.Read(tampon, ofset, sayi);
        if (_kalan == 0)
        {
            ic.ReadExactly(_baslik);
            _kalan = ((_baslik[2] << 8) | _baslik[3]) - 8;
        }
        int n = ic.Read(tampon, ofset, Math.Min(sayi, _kalan));
        _kalan -= n;
        return n;
    }

    public override void Write(byte[] tampon, int ofset, int sayi)
    {
        if (!ElSikisma) { ic.Write(tampon, ofset, sayi); return; }
        var p = new byte[sayi + 8];
        p[0] = 0x12; p[1] = 1; p[2] = (byte)((sayi + 8) >> 8); p[3] = (byte)(sayi + 8); p[6] = 1;
        Array.Copy(tampon, ofset, p, 8, sayi);
        ic.Write(p);
    }

    public override void Flush() => ic.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long ofset, SeekOrigin nereden) => throw new NotSupportedException();
    public override void SetLength(long uzunluk) => throw new NotSupportedException();

    /// <summary>Sunucunun kendi imzaladığı sertifika; süreçte bir kez, ilk şifreli bağlantıda yapılır.</summary>
    public static X509Certificate2 Sertifika => _sertifika.Value;

    private static readonly Lazy<X509Certificate2> _sertifika = new(() =>
    {
        using var rsa = RSA.Create(2048);
        var istek = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var gecici = istek.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        // Linux'ta SslStream özel anahtarı ancak PFX'ten yeniden alınmış sertifikada kullanabilir.
        return X509CertificateLoader.LoadPkcs12(gecici.Export(X509ContentType.Pfx), null);
    });
}
