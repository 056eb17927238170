namespace Calsalor.Blazor.Auth;

/// <summary>
/// Parola özetleme ve özete karşı doğrulama.
/// </summary>
public interface ICalsalorParolaOzetleyici
{
    /// <summary>
    /// Dogrula takes the stored hash first, then the plain password.
    /// </summary>
    string Ozetle(string parola);
    CalsalorParolaDogrulama Dogrula(string ozet, string parola);
}
