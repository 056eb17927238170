/*
 * Holds the applier's settings with their defaults, checks them, and derives target paths from
 * them. Hatalar gathers every problem in one pass rather than stopping at the first. Dogrula turns
 * a non-empty list into a single LicenseConfigurationException. The path helpers assume
 * HedefKlasor and UygulamaExe have passed these checks.
 */
using Erp.Licensing.Client;

namespace Erp.Update.Applier;

public sealed class UygulayiciAyarlari
{
  public const string Section = "Uygulayici";
  public const string DeployIsaretcisi = ".deploy-managed";
  public string HedefKlasor { get; set; } = "";
  public string? SaglikAdresi { get; set; }
  public string ServisAdi { get; set; } = "";
  public string UygulamaExe { get; set; } = "";
  /// <summary>Bu süreçlerin hedef klasördeki örnekleri robocopy'den önce kapatılır; boşsa EXE adı kullanılır.</summary>
  public string? SurecAdi { get; set; }
  public string? CalismaKlasoru { get; set; }

  public bool KuruDeneme { get; set; }
  /// <summary>
  /// The whole health-gate wait in seconds; SaglikAralikSn is the pause between checks, and
  /// ServisBeklemeSn is passed to each stop and start.
  /// </summary>
  public int SaglikBeklemeSn { get; set; } = 120;
  public int SaglikAralikSn { get; set; } = 5;
  public int ServisBeklemeSn { get; set; } = 60;
  /// <summary>
  /// How many of the newest backups and downloaded zips are kept after a successful update.
  /// </summary>
  public int YedekSayisi { get; set; } = 3;

  public IReadOnlyList<string> Hatalar()
  {
    var hatalar = new List<string>();
    // All target paths are combined from HedefKlasor, so it must be fully qualified.
    if (string.IsNullOrWhiteSpace(HedefKlasor)) hatalar.Add("Uygulayici:HedefKlasor boş.");
    else if (!Path.IsPathFullyQualified(HedefKlasor))
      hatalar.Add("Uygulayici:HedefKlasor mutlak yol olmalı: " + HedefKlasor);
    if (string.IsNullOrWhiteSpace(ServisAdi)) hatalar.Add("Uygulayici:ServisAdi boş.");
    // Must be a bare file name, because ExeYolu joins it onto HedefKlasor and SurecAdiCoz strips
    // its extension.
    if (string.IsNullOrWhiteSpace(UygulamaExe)) hatalar.Add("Uygulayici:UygulamaExe boş.");
    else if (UygulamaExe.Contains(Path.DirectorySeparatorChar) || UygulamaExe.Contains(Path.AltDirectorySeparatorChar))
      hatalar.Add("Uygulayici:UygulamaExe yol değil, yalnız dosya adı olmalı: " + UygulamaExe);
    // A null or empty health address passes; only a non-empty one must be an absolute http or
    // https URI.
    if (SaglikAdresi is { Length: > 0 } adres
        && (!Uri.TryCreate(adres, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")))
      hatalar.Add("Uygulayici:SaglikAdresi geçerli bir http/https adresi değil: " + adres);
    // Ranges are inclusive: SaglikBeklemeSn 5 and 3600 both pass, while 4 fails.
    if (SaglikBeklemeSn is < 5 or > 3600) hatalar.Add("Uygulayici:SaglikBeklemeSn 5–3600 aralığında olmalı.");
    if (SaglikAralikSn is < 1 or > 60) hatalar.Add("Uygulayici:SaglikAralikSn 1–60 aralığında olmalı.");
    if (ServisBeklemeSn is < 5 or > 600) hatalar.Add("Uygulayici:ServisBeklemeSn 5–600 aralığında olmalı.");
    if (YedekSayisi is < 1 or > 20) hatalar.Add("Uygulayici:YedekSayisi 1–20 aralığında olmalı.");
    return hatalar;
  }

  public void Dogrula()
  {
    var hatalar = Hatalar();
    if (hatalar.Count > 0)
      throw new LicenseConfigurationException("Uygulayıcı yapılandırması eksik: " + string.Join(" ", hatalar));
  }

  public string ExeYolu() => Path.Combine(HedefKlasor, UygulamaExe);

  /// <summary>Boşsa uzantısız EXE adı.</summary>
  public string SurecAdiCoz()
  {
    // Example: a blank SurecAdi with UygulamaExe "App.exe" gives "App".
    if (!string.IsNullOrWhiteSpace(SurecAdi)) return SurecAdi.Trim();
    return Path.GetFileNameWithoutExtension(UygulamaExe);
  }

  public string DeployIsaretYolu() => Path.Combine(HedefKlasor, DeployIsaretcisi);

  /// <summary>
  /// A blank CalismaKlasoru falls back to the given default.
  /// </summary>
  public string CalismaKlasoruCoz(string varsayilan)
    => string.IsNullOrWhiteSpace(CalismaKlasoru) ? varsayilan : CalismaKlasoru!;
}
