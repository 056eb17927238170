/*
 * Supplies device credentials by reading the license cache file named in ErpUpdateOptions. Each
 * Oku call first loads revoked kids from the revoked-kid file into both the update options and the
 * derived licensing options, then reads the cache. Failures are logged and returned as null
 * instead of being thrown. The licensing options are built once, so CacheFile or RevokedFile
 * changes made to the update options afterwards are not seen.
 */
using Erp.Licensing.Client;
using Erp.Licensing.Client.Cache;
using Erp.Licensing.Client.Gate;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Erp.Update.Client;

public sealed class OnbellekKimlikKaynagi : ICihazKimligiKaynagi
{
    private readonly ErpUpdateOptions _o;
    private readonly ErpLicensingOptions _durum;
    private readonly ILogger _log;

    public OnbellekKimlikKaynagi(ErpUpdateOptions options, ILogger<OnbellekKimlikKaynagi>? logger = null)
    {
        _o = options ?? throw new ArgumentNullException(nameof(options));
        // A single instance is built here and passed to every cache and revoked-store reader this
        // class creates.
        _durum = _o.DurumSecenekleri();
        _log = logger ?? NullLogger<OnbellekKimlikKaynagi>.Instance;
    }

    public string OnbellekYolu => _durum.CacheYolu();

    public DeviceCredentials? Oku()
    {
        try
        {
            // Runs before the cache reader is built, so _durum already carries the revoked kids
            // when it is handed over.
            IptalleriTohumla();
            // A new reader is made on each call, so the file is read again every time; null comes
            // back when there is no cache data or no Device.
            var cihaz = new FileLicenseCache(_durum, null, null).Read()?.Device;
            if (cihaz is null)
                _log.LogWarning("Cihaz kimliği okunamadı (ürün {Urun}); güncelleme kontrolü yapılamaz. Önbellek yolu: {Yol}", _o.ProductCode, OnbellekYolu);
            return cihaz;
        }
        catch (Exception e)
        {
            _log.LogError(e, "Cihaz kimliği okunurken beklenmeyen hata (ürün {Urun}, yol {Yol}).", _o.ProductCode, OnbellekYolu);
            return null;
        }
    }

    private void IptalleriTohumla()
    {
        var iptaller = new FileRevokedKidStore(_durum, null, null).Read();
        // Missing data or an empty list leaves both sets as they are.
        if (iptaller is null || iptaller.Kids.Count == 0)
            return;
        _o.KidIptalEt(iptaller.Kids);
        // Seeds both sets: _o for PublicKeyByKid and _durum for the licensing-side readers.
        _durum.KidIptalEt(iptaller.Kids);
        _log.LogDebug("{Adet} iptalli anahtar (kid) yüklendi.", iptaller.Kids.Count);
    }
}
