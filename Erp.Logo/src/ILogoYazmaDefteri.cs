namespace Erp.Logo;

/// <summary>
/// Logo'ya yapılan her yazmanın defterdeki işlemleri.
/// </summary>
public interface ILogoYazmaDefteri
{
    /// <summary>Önceki bir koşumun kaydı; idempotency için.</summary>
    Task<LogoYazmaKaydi?> BulAsync(string anahtar, CancellationToken ct = default);

    /// <summary>
    /// Yazma için kayıt oluşturur, kimliğini döner.
    /// </summary>
    /// <exception cref="LogoYazmaTekrari">
    /// Önceki deneme yapısal redle bitmiştir. Aynen tekrarlamak aynı ret ile
    /// sonuçlanır; önce nedenin giderilmesi beklenir.
    /// </exception>
    Task<long> BaslatAsync(LogoYazmaIstegi istek, CancellationToken ct = default);

    /// <summary>Sonucu işaretler (durum, kayıt numarası, hata).</summary>
    Task TamamlaAsync(long id, LogoYazmaDurumu durum, string? kayitNo, string? hata, CancellationToken ct = default);

    /// <summary>
    /// Son denemelere bakış.
    /// <paramref name="azami"/> varsayılanı <b>5000</b>.
    /// </summary>
    Task<IReadOnlyList<LogoYazmaKaydi>> ListeleAsync(DateTimeOffset? baslangic = null, int azami = 5000, CancellationToken ct = default);
}
