/*
 * Runs one update cycle for an installed service. It checks the device identity and the target
 * EXE's file version, then asks the update server for a payload and filters it by timing, product
 * and version order. It downloads and unpacks the payload into a staging folder, then mirrors it
 * into the target folder with robocopy while the service is stopped. The download, work and backup
 * folders all hang off one working folder. Failures before the mirror leave the target untouched.
 * Failures after it restore the backup taken just before, and GeriAlAsync reports whether that
 * restore and restart worked.
 */
using Erp.Licensing.Client;
using Erp.Licensing.Client.Gate;
using Erp.Update.Client;
using ObtaZa.Core.Api;
using Microsoft.Extensions.Logging;

namespace Erp.Update.Applier;

/// <summary>Uygulayıcı uçtan uca akışı.</summary>
public sealed class Uygulayici
{
  /// <summary>
  /// Limit on attempts in BildirAsync. Only grace-eligible failures before the fourth attempt are
  /// retried.
  /// </summary>
  const int BildirimDenemesi = 4;

  readonly UygulayiciAyarlari _ayar;
  readonly ErpUpdateOptions _secenekler;
  readonly IGuncellemeIstemcisi _istemci;
  readonly ICihazKimligiKaynagi _kimlik;
  readonly IGuncellemeSagligi _saglik;
  readonly IServisDenetimi _servis;
  readonly IHttpClientFactory _fabrika;
  readonly ILogger<Uygulayici>? _g;

  public Uygulayici(
    UygulayiciAyarlari ayar, ErpUpdateOptions secenekler,
    IGuncellemeIstemcisi istemci, ICihazKimligiKaynagi kimlikKaynagi,
    IGuncellemeSagligi saglik, IServisDenetimi servis, IHttpClientFactory istemciFabrikasi,
    ILogger<Uygulayici>? gunluk = null)
  {
    _ayar = ayar ?? throw new ArgumentNullException(nameof(ayar));
    _secenekler = secenekler ?? throw new ArgumentNullException(nameof(secenekler));
    _istemci = istemci ?? throw new ArgumentNullException(nameof(istemci));
    _kimlik = kimlikKaynagi ?? throw new ArgumentNullException(nameof(kimlikKaynagi));
    _saglik = saglik ?? throw new ArgumentNullException(nameof(saglik));
    _servis = servis ?? throw new ArgumentNullException(nameof(servis));
    _fabrika = istemciFabrikasi ?? throw new ArgumentNullException(nameof(istemciFabrikasi));
    _g = gunluk;
  }

  /// <summary>
  /// Resolved again on every access: the configured working folder, or the running executable's
  /// base directory when none is set. The four work folders below are subfolders of it.
  /// </summary>
  string Calisma => _ayar.CalismaKlasoruCoz(AppContext.BaseDirectory);
  string IndirmeKlasoru => Path.Combine(Calisma, "indirme");
  string YedekKlasoru => Path.Combine(Calisma, "yedek");
  string HazirlikKlasoru => Path.Combine(Calisma, "hazirlik");
  string KarantinaKlasoru => Path.Combine(Calisma, "karantina");
  TimeSpan ServisBekleme => TimeSpan.FromSeconds(_ayar.ServisBeklemeSn);

  /// <summary>
  /// Every robocopy run (backup, mirror and restore) is bounded by this timeout as it is passed to
  /// SurecKosucu.
  /// </summary>
  static readonly TimeSpan RobocopyZamanAsimi = TimeSpan.FromMinutes(20);

  /// <summary>Sebep bozuk künye sebeplerinden biriyle başlıyorsa true.</summary>
  public static bool BildirilmeliMi(string? sebep)
    => sebep is not null && Array.Exists(BozukKunyeSebepleri, s => sebep.StartsWith(s, StringComparison.Ordinal));

  /// <summary>
  /// Denetle → indir → doğrula → aç → takas (durdur, yedekle, aynala, başlat, sağlık kapısı; olmazsa
  /// geri al) → bildir. Takastan önceki her hata hiçbir dosyaya dokunmadan <see cref="UygulamaSonucu.Hata"/> döner.
  /// </summary>
  public async System.Threading.Tasks.Task<UygulamaSonucu> CalistirAsync(CancellationToken ct = default)
  {
    // The marker file in the target folder is checked first, so a deployment-managed install is
    // skipped before any network call.
    if (File.Exists(_ayar.DeployIsaretYolu()))
    {
      _g?.LogInformation("Hedef dağıtım aracıyla yönetiliyor ({Isaret}); güncelleme atlandı.", _ayar.DeployIsaretYolu());
      return UygulamaSonucu.AtlandiDeployManaged;
    }

    // Kimliği yalnız lisans verir; lisanssız kurulum sunucuya soramaz.
    var cred = _kimlik.Oku();
    if (cred is null)
    {
      _g?.LogWarning("Cihaz kimliği yok (kurulum lisanslanmamış); güncelleme denetlenemedi.");
      return UygulamaSonucu.KimlikYok;
    }

    // May be null. A null version skips the version comparison below and is logged as
    // "bilinmiyor".
    var kurulu = SurumOkuyucu.DosyaSurumu(_ayar.ExeYolu());
    UpdatePayload kunye;
    try
    {
      // Only LicenseException is caught here; other exceptions from the check propagate to the
      // caller.
      kunye = await _istemci.KontrolEtAsync(cred, kurulu, ct).ConfigureAwait(false);
    }
    catch (LicenseException ex)
    {
      _g?.LogError("Güncelleme denetlenemedi: {Hata}", ex.Message);
      return UygulamaSonucu.Hata;
    }

    if (!kunye.Available)
    {
      _g?.LogInformation("Güncelleme yok ({Sebep}); kurulu sürüm {Surum}.", kunye.Reason, kurulu ?? "bilinmiyor");
      return UygulamaSonucu.YapilacakYok;
    }
    // A future NotBefore defers the update without an error; a later run sees the same payload
    // again.
    if (kunye.NotBefore is { } once && once > DateTimeOffset.UtcNow)
    {
      _g?.LogInformation("{Surum} sürümü {Zaman} öncesinde uygulanmaz.", kunye.Version, once);
      return UygulamaSonucu.YapilacakYok;
    }
    if (!string.Equals(kunye.Product, _secenekler.ProductCode.Trim(), StringComparison.OrdinalIgnoreCase))
    {
      _g?.LogError("Künye başka bir ürüne ait ({Gelen}, beklenen {Beklenen}).", kunye.Product, _secenekler.ProductCode);
      return UygulamaSonucu.Hata;
    }

    var hedefSurum = kunye.Version;
    var sebep = PaketAkisi.KunyeSebebi(kunye);
    // Version order is checked only when the payload has no defect reason and the installed
    // version parses. For example, installed 2.1 and offered 2.0 returns YapilacakYok unless
    // AllowDowngrade is set, and an equal version always returns it.
    if (sebep is null && VersionSort.TryCompute(kurulu, out var eski))
    {
      var yeni = VersionSort.Compute(hedefSurum);
      if (yeni == eski || (yeni < eski && !_secenekler.AllowDowngrade))
      {
        _g?.LogInformation("Sunulan {Yeni} sürümü kurulu {Eski} sürümünden yeni değil; uygulanmadı.", hedefSurum, kurulu);
        return UygulamaSonucu.YapilacakYok;
      }
    }
    // A defect in the payload itself rejects it before any download; zip is null because no file
    // exists yet.
    if (sebep is not null) return await ReddetAsync(cred, kurulu, hedefSurum, sebep, null, ct).ConfigureAwait(false);

    // The health address is resolved before downloading, so a target without one never has its
    // service stopped.
    var saglikAdresi = SaglikAdresiCoz();
    if (saglikAdresi is null)
    {
      _g?.LogError("Sağlık adresi bulunamadı (Uygulayici:SaglikAdresi, listen-url.txt, sc qc --urls); takas yapılmadı.");
      return UygulamaSonucu.Hata;
    }

    // The file name joins the sanitized product code and version, e.g. product "erp" and version
    // "1/2" give "erp-1_2.zip".
    var zip = Path.Combine(IndirmeKlasoru, $"{Guvenli(_secenekler.ProductCode)}-{Guvenli(hedefSurum)}.zip");
    _g?.LogInformation("Güncelleme bulundu: {Eski} → {Yeni}; indiriliyor.", kurulu ?? "bilinmiyor", hedefSurum);
    sebep = await PaketAkisi.IndirAsync(_fabrika.CreateClient(PaketAkisi.HttpClientName), kunye.Package, zip, ct).ConfigureAwait(false);
    if (sebep is not null) return await ReddetAsync(cred, kurulu, hedefSurum, sebep, zip, ct).ConfigureAwait(false);
    // The Downloaded event is sent only after IndirAsync returns no reason.
    await BildirAsync(cred, UpdateEventKind.Downloaded, kurulu, hedefSurum, null, ct).ConfigureAwait(false);

    // Unpacks into the staging folder, given the expected EXE name. A non-null reason rejects the
    // package and quarantines the zip.
    sebep = PaketAkisi.Ac(zip, HazirlikKlasoru, _ayar.UygulamaExe);
    if (sebep is not null) return await ReddetAsync(cred, kurulu, hedefSurum, sebep, zip, ct).ConfigureAwait(false);

    // A dry run stops after unpacking and leaves the staging folder in place, with the service
    // untouched.
    if (_ayar.KuruDeneme)
    {
      _g?.LogInformation("Kuru deneme: paket {Klasor} klasörüne açıldı, takas yapılmadı.", HazirlikKlasoru);
      return UygulamaSonucu.YapilacakYok;
    }
    return await TakasAsync(cred, HazirlikKlasoru, zip, kurulu, hedefSurum, saglikAdresi, ct).ConfigureAwait(false);
  }

  /// <summary>Takastan önceki ret: paket karantinaya alınır, bozuk künye sunucuya bildirilir.</summary>
  async System.Threading.Tasks.Task<UygulamaSonucu> ReddetAsync(
    DeviceCredentials cred, string? kurulu, string hedefSurum, string sebep, string? zip, CancellationToken ct)
  {
    _g?.LogError("Paket reddedildi ({Sebep}); takas yapılmadı.", sebep);
    // Quarantine and staging cleanup run for every rejection, but the server hears only about
    // reasons that BildirilmeliMi matches.
    Karantinala(zip);
    Sil(HazirlikKlasoru);
    if (BildirilmeliMi(sebep))
      await BildirAsync(cred, UpdateEventKind.Failed, kurulu, hedefSurum, sebep, ct).ConfigureAwait(false);
    return UygulamaSonucu.Hata;
  }

  /// <summary>
  /// Swaps the staged files into the target. The service is stopped and stray processes closed
  /// before robocopy so files are not locked. The backup must succeed before the mirror because
  /// GeriAlAsync restores from it. Failures before the mirror only restart the old service and
  /// return Hata; failures from the mirror onward roll back.
  /// </summary>
  async System.Threading.Tasks.Task<UygulamaSonucu> TakasAsync(
    DeviceCredentials cred, string kaynak, string zip, string? kurulu, string hedefSurum,
    Uri saglikAdresi, CancellationToken ct)
  {
    var surecAdi = _ayar.SurecAdiCoz();
    if (_servis.Durum(_ayar.ServisAdi) == ServisDurumu.Yok)
    {
      _g?.LogError("Servis bulunamadı: {Servis}", _ayar.ServisAdi);
      await BildirAsync(cred, "Failed", kurulu, hedefSurum, "service_missing", ct).ConfigureAwait(false);
      return UygulamaSonucu.Hata;
    }
    // If stopping fails, the service is started again (its result is ignored) so the install is
    // not left down; nothing has been copied yet.
    if (!_servis.Durdur(_ayar.ServisAdi, ServisBekleme))
    {
      _g?.LogError("Servis durdurulamadı: {Servis}", _ayar.ServisAdi);
      _servis.Baslat(_ayar.ServisAdi, ServisBekleme);
      await BildirAsync(cred, "Failed", kurulu, hedefSurum, "service_stop_failed", ct).ConfigureAwait(false);
      return UygulamaSonucu.Hata;
    }

    // Servisten bağımsız açık kalan süreçler kapatılmazsa dosyalar kilitlenir.
    var oldurulen = _servis.SurecleriKapat(_ayar.HedefKlasor, surecAdi);
    if (oldurulen > 0) _g?.LogWarning("{Sayi} artık süreç kapatıldı ({Ad}).", oldurulen, surecAdi);

    // The backup folder name is the installed version (or "bilinmiyor") plus a yyyyMMdd-HHmmss UTC
    // stamp.
    var yedek = Path.Combine(YedekKlasoru, $"{Guvenli(kurulu ?? "bilinmiyor")}-{Damga()}");
    try { Directory.CreateDirectory(yedek); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      _g?.LogError(ex, "Yedek klasörü oluşturulamadı.");
      _servis.Baslat(_ayar.ServisAdi, ServisBekleme);
      await BildirAsync(cred, "Failed", kurulu, hedefSurum, $"backup_dir_failed: {ex.Message}", ct).ConfigureAwait(false);
      return UygulamaSonucu.Hata;
    }
    // Copies the current target into the backup. Whether robocopy's exit code counts as success is
    // decided by DosyaAynalama.BasariliMi.
    var yedekSonuc = SurecKosucu.Calistir("robocopy.exe", DosyaAynalama.YedekArgumanlari(_ayar.HedefKlasor, yedek), RobocopyZamanAsimi);
    if (!DosyaAynalama.BasariliMi(yedekSonuc.Kod))
    {
      _g?.LogError("Yedek alınamadı (robocopy {Kod}) — takas yapılmadı.", yedekSonuc.Kod);
      _servis.Baslat(_ayar.ServisAdi, ServisBekleme);
      await BildirAsync(cred, "Failed", kurulu, hedefSurum, $"backup_failed: robocopy {yedekSonuc.Kod}", ct).ConfigureAwait(false);
      return UygulamaSonucu.Hata;
    }

    // From this mirror on, the target may be partly overwritten, so every later failure goes
    // through GeriAlAsync rather than a plain restart.
    var sonuc = SurecKosucu.Calistir("robocopy.exe", DosyaAynalama.Argumanlar(kaynak, _ayar.HedefKlasor), RobocopyZamanAsimi);
    if (!DosyaAynalama.BasariliMi(sonuc.Kod))
      return await GeriAlAsync(cred, yedek, zip, kurulu, hedefSurum, $"mirror_failed: robocopy {sonuc.Kod}", ct).ConfigureAwait(false);

    if (!_servis.Baslat(_ayar.ServisAdi, ServisBekleme))
      return await GeriAlAsync(cred, yedek, zip, kurulu, hedefSurum, "service_start_failed", ct).ConfigureAwait(false);

    // KapiAsync polls until the service is healthy or the health wait runs out. Its last rejection
    // becomes the rollback reason through KapiSebebi.
    var saglik = await KapiAsync(saglikAdresi, hedefSurum, ct).ConfigureAwait(false);
    if (!saglik.Saglikli)
      return await GeriAlAsync(cred, yedek, zip, kurulu, hedefSurum, KapiSebebi(saglik), ct).ConfigureAwait(false);

    // `urun` alanı olmayan (K40 öncesi) ürün de kapıyı geçer; uyarı loglanır.
    if (saglik.Uyari is { } uyari)
      _g?.LogWarning("Sağlık kapısı geçti ama {Uyari}: {Adres} `urun` alanı taşımıyor — ürün K40 öncesi; bir sonraki sürümde alan eklenmeli.", uyari, saglikAdresi);

    _g?.LogInformation("Güncelleme tamam: {Eski} → {Yeni}", kurulu ?? "bilinmiyor", hedefSurum);
    // On success, staging is removed and both backups and downloaded zips are pruned to the
    // YedekSayisi newest. The backup just made is the newest, so it is kept.
    await BildirAsync(cred, "Applied", kurulu, hedefSurum, null, ct).ConfigureAwait(false);
    Sil(HazirlikKlasoru);
    Buda(YedekKlasoru, _ayar.YedekSayisi, klasor: true);
    Buda(IndirmeKlasoru, _ayar.YedekSayisi, klasor: false);
    return UygulamaSonucu.Uygulandi;
  }

  /// <summary>
  /// Restores the backup taken in TakasAsync. The stop result is ignored, so the copy back is
  /// attempted even if the service did not stop. The zip is quarantined and staging removed
  /// whatever happens. GeriAlindi needs both the restore copy and the restart to succeed; otherwise
  /// GeriAlmaBasarisiz is returned and the backup path is logged for manual recovery.
  /// </summary>
  async System.Threading.Tasks.Task<UygulamaSonucu> GeriAlAsync(
    DeviceCredentials cred, string yedek, string zip, string? kurulu, string hedefSurum, string sebep, CancellationToken ct)
  {
    _g?.LogError("Takas başarısız ({Sebep}) — {Yedek} yedeğinden geri alınıyor.", sebep, yedek);
    _servis.Durdur(_ayar.ServisAdi, ServisBekleme);
    _servis.SurecleriKapat(_ayar.HedefKlasor, _ayar.SurecAdiCoz());

    var geri = SurecKosucu.Calistir("robocopy.exe", DosyaAynalama.Argumanlar(yedek, _ayar.HedefKlasor), RobocopyZamanAsimi);
    var geriOk = DosyaAynalama.BasariliMi(geri.Kod);
    var servisOk = _servis.Baslat(_ayar.ServisAdi, ServisBekleme);

    Karantinala(zip);
    Sil(HazirlikKlasoru);

    if (!geriOk || !servisOk)
    {
      _g?.LogCritical("GERİ ALMA BAŞARISIZ (robocopy {Kod}, servis {Durum}) — insan müdahalesi gerekli. Yedek: {Yedek}",
        geri.Kod, servisOk ? "çalışıyor" : "başlamadı", yedek);
      await BildirAsync(cred, "Failed", kurulu, hedefSurum, $"rollback_failed: {sebep} (robocopy {geri.Kod}, servis {(servisOk ? "up" : "down")})", ct).ConfigureAwait(false);
      return UygulamaSonucu.GeriAlmaBasarisiz;
    }

    _g?.LogWarning("Geri alma tamam; kurulum {Surum} sürümünde çalışıyor.", kurulu ?? "bilinmiyor");
    await BildirAsync(cred, "RolledBack", kurulu, hedefSurum, sebep, ct).ConfigureAwait(false);
    return UygulamaSonucu.GeriAlindi;
  }

  /// <summary>
  /// Kapı reddinin sebebi; görülen ürün ve sürüm varsa sebebe eklenir.
  /// </summary>
  public static string KapiSebebi(SaglikSonucu sonuc)
  {
    // Example: a null Sebep with GorulenUrun "erp" and GorulenSurum "2.0" gives
    // "health_gate_failed (görülen erp 2.0)". Blank seen values are dropped, and with neither
    // present the bare reason is returned.
    ArgumentNullException.ThrowIfNull(sonuc);
    var sebep = sonuc.Sebep ?? "health_gate_failed";
    var gorulen = string.Join(' ', new[] { sonuc.GorulenUrun, sonuc.GorulenSurum }.Where(s => !string.IsNullOrWhiteSpace(s)));
    return gorulen.Length == 0 ? sebep : $"{sebep} (görülen {gorulen})";
  }

  /// <summary>
  /// Asks for the health check only while the service reports Calisiyor and returns the first
  /// healthy result; otherwise it keeps the latest rejection. With the defaults (120 s wait, 5 s
  /// interval) it checks about every 5 s until one more interval would reach the deadline.
  /// Cancellation ends the loop through Task.Delay throwing.
  /// </summary>
  async System.Threading.Tasks.Task<SaglikSonucu> KapiAsync(Uri adres, string hedefSurum, CancellationToken ct)
  {
    var aralik = TimeSpan.FromSeconds(_ayar.SaglikAralikSn);
    var son = DateTimeOffset.UtcNow.AddSeconds(_ayar.SaglikBeklemeSn);
    // Hiç deneme yapılmasa da bir sebep dönsün.
    var sonuc = SaglikSonucu.Red("health_gate_not_run", null, null);
    var beklenenUrun = _secenekler.BeklenenUrunKimligi();
    while (true)
    {
      if (_servis.Durum(_ayar.ServisAdi) == ServisDurumu.Calisiyor)
      {
        sonuc = await _saglik.DenetleAsync(adres, hedefSurum, beklenenUrun, ct).ConfigureAwait(false);
        if (sonuc.Saglikli) return sonuc;
      }
      else sonuc = SaglikSonucu.Red("service_not_running", null, null);

      // Checking before sleeping avoids a final delay that would end past the deadline with no
      // check after it.
      if (DateTimeOffset.UtcNow + aralik >= son) return sonuc;
      await Task.Delay(aralik, ct).ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Hedef klasördeki listen-url.txt'yi okur; adres ayar, dosya ve servis yapılandırmasından çözülür.
  /// </summary>
  Uri? SaglikAdresiCoz()
  {
    // A missing or unreadable listen-url.txt leaves dosya null. Read errors are swallowed so
    // resolution can still use the configured address or the service configuration.
    string? dosya = null;
    try
    {
      var yol = Path.Combine(_ayar.HedefKlasor, "listen-url.txt");
      if (File.Exists(yol)) dosya = File.ReadAllText(yol);
    }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }

    return SurumOkuyucu.SaglikAdresi(_ayar, dosya, _servis.Yapilandirma(_ayar.ServisAdi));
  }

  static readonly TimeSpan BildirimEnCokBekleme = TimeSpan.FromMinutes(2);

  /// <summary>
  /// Sends one event in up to BildirimDenemesi attempts, with the detail first cut by Kirp. A
  /// grace-eligible LicenseException before the last attempt waits a backoff capped at two minutes,
  /// then retries. Any other LicenseException, including a grace-eligible one on the last attempt,
  /// whose filter then fails, is logged and dropped. Cancellation is rethrown and other exceptions
  /// propagate.
  /// </summary>
  async System.Threading.Tasks.Task BildirAsync(
    DeviceCredentials cred, string tur, string? eski, string? yeni, string? detay, CancellationToken ct)
  {
    for (var deneme = 1; deneme <= BildirimDenemesi; deneme++)
    {
      try
      {
        await _istemci.BildirAsync(cred, tur, eski, yeni, Kirp(detay), ct).ConfigureAwait(false);
        return;
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
      catch (LicenseException ex) when (ex.GraceEligible && deneme < BildirimDenemesi)
      {
        // Zamanlayıcının geri çekilişi kullanılır.
        var bekleme = Backoff.Next(deneme, (int)GuncellemeZamanlayici.EnAz.TotalSeconds, Random.Shared.NextDouble());
        if (bekleme > BildirimEnCokBekleme) bekleme = BildirimEnCokBekleme;
        _g?.LogWarning("Bildirim ({Tur}) gönderilemedi, {Sn} sn sonra yeniden denenecek: {Hata}", tur, (int)bekleme.TotalSeconds, ex.Message);
        await Task.Delay(bekleme, ct).ConfigureAwait(false);
      }
      catch (LicenseException ex)
      {
        // Kalıcı hata — yeniden denenmez.
        _g?.LogWarning("Bildirim ({Tur}) reddedildi, vazgeçildi: {Hata}", tur, ex.Message);
        return;
      }
    }
  }

  /// <summary>
  /// Moves a rejected zip aside under a timestamped name. overwrite covers a second quarantine of
  /// the same file within one second. IO and permission errors are only logged.
  /// </summary>
  void Karantinala(string? zip)
  {
    try
    {
      if (zip is null || !File.Exists(zip)) return;
      Directory.CreateDirectory(KarantinaKlasoru);
      var hedef = Path.Combine(KarantinaKlasoru, Damga() + "-" + Path.GetFileName(zip));
      File.Move(zip, hedef, overwrite: true);
      _g?.LogWarning("Paket karantinaya alındı: {Yol}", hedef);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      _g?.LogWarning(ex, "Paket karantinaya alınamadı: {Yol}", zip);
    }
  }

  /// <summary>
  /// Best effort: a folder that cannot be deleted is logged at debug level and left in place.
  /// </summary>
  void Sil(string klasor)
  {
    try { if (Directory.Exists(klasor)) Directory.Delete(klasor, recursive: true); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    { _g?.LogDebug(ex, "Geçici klasör silinemedi: {Klasor}", klasor); }
  }

  /// <summary>En yeni <paramref name="tut"/> öğeyi bırakır; diğerleri disk dolmasın diye atılır.</summary>
  void Buda(string kok, int tut, bool klasor)
  {
    // Entries are sorted by creation time, newest first, and Math.Max(1, tut) keeps at least one.
    // For example, five backups with tut 3 lose the two oldest. An IO error stops pruning partway
    // through.
    try
    {
      if (!Directory.Exists(kok)) return;
      var girdiler = klasor
        ? Directory.EnumerateDirectories(kok).Select(y => (Yol: y, Zaman: Directory.GetCreationTimeUtc(y)))
        : Directory.EnumerateFiles(kok).Select(y => (Yol: y, Zaman: File.GetCreationTimeUtc(y)));
      foreach (var eski in girdiler.OrderByDescending(x => x.Zaman).Skip(Math.Max(1, tut)))
      {
        if (klasor) Directory.Delete(eski.Yol, recursive: true);
        else File.Delete(eski.Yol);
      }
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    { _g?.LogDebug(ex, "Budama tamamlanamadı: {Kok}", kok); }
  }

  /// <summary>
  /// Caps the event detail at DetaySiniri (480) characters; a shorter or null detail passes
  /// unchanged.
  /// </summary>
  static string? Kirp(string? detay)
    => detay is { Length: > DetaySiniri } ? detay[..DetaySiniri] : detay;

  /// <summary>
  /// Invariant culture keeps the stamp's digits the same under any locale, and the format sorts by
  /// time.
  /// </summary>
  static string Damga() => DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>
  /// Turns a value into a usable file-name part: each invalid file-name character becomes '_', and
  /// blank input gives "urun".
  /// </summary>
  static string Guvenli(string ad)
  {
    if (string.IsNullOrWhiteSpace(ad)) return "urun";
    var gecersiz = Path.GetInvalidFileNameChars();
    var temiz = new string(ad.Trim().Select(c => Array.IndexOf(gecersiz, c) >= 0 ? '_' : c).ToArray());
    return temiz.Length == 0 ? "urun" : temiz;
  }
  const int DetaySiniri = 480;

  /// <summary>
  /// Prefixes of rejection reasons that are reported to the server; other rejection reasons are
  /// only logged.
  /// </summary>
  static readonly string[] BozukKunyeSebepleri = { "bad_url", "bad_sha256", "bad_size", "bad_version" };
}
