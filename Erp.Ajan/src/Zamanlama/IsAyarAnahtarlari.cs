/*
 * Builds the Config table keys for per-job settings by joining "Is.", the job code and a setting
 * suffix.
 */
namespace Erp.Ajan.Zamanlama;

/// <summary>İş ayarlarının Config tablosundaki anahtar kuralı: "Is.&lt;IsKodu&gt;.&lt;Ayar&gt;".</summary>
public static class IsAyarAnahtarlari
{
    /// <summary>
    /// For example, job code "A" gives "Is.A.Zamanlama"; the code is neither checked nor escaped.
    /// </summary>
    public static string Zamanlama(string isKodu) => "Is." + isKodu + ".Zamanlama";
    public static string Eposta(string isKodu) => "Is." + isKodu + ".Eposta";
    public static string SonrakiCalisma(string isKodu) => "Is." + isKodu + ".Sonraki";
}
