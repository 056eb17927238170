namespace Calsalor.Blazor.Auth;

/// <summary>
/// Yeni parolanın kuralları: en az <see cref="CalsalorKimlikSecenekleri.ParolaEnAzUzunluk"/> karakter;
/// büyük ve küçük harf, rakam ve özel karakter. Her ihlal bir <see cref="CalsalorKimlikHata"/> kodudur.
/// </summary>
public sealed class CalsalorParolaPolitikasi(CalsalorKimlikSecenekleri secenekler)
{
    /// <summary>Parolanın çiğnediği kuralların kodları; boş liste parolanın uygun olduğunu söyler.</summary>
    public IReadOnlyList<string> Ihlaller(string? parola)
    {
        parola ??= string.Empty;
        var liste = new List<string>();
        if (parola.Length < secenekler.ParolaEnAzUzunluk) liste.Add(CalsalorKimlikHata.ParolaKisa);
        if (!parola.Any(char.IsUpper)) liste.Add(CalsalorKimlikHata.ParolaBuyukHarf);
        if (!parola.Any(char.IsLower)) liste.Add(CalsalorKimlikHata.ParolaKucukHarf);
        if (!parola.Any(char.IsDigit)) liste.Add(CalsalorKimlikHata.ParolaRakam);
        if (parola.All(char.IsLetterOrDigit)) liste.Add(CalsalorKimlikHata.ParolaOzel);
        return liste;
    }
}
