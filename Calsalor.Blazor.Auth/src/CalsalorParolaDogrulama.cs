namespace Calsalor.Blazor.Auth;

/// <summary>Parolanın saklı özete karşı doğrulanma sonucu.</summary>
public enum CalsalorParolaDogrulama
{
    /// <summary>Parola tutmuyor ya da özet okunamıyor.</summary>
    Hatali,
    /// <summary>Parola doğru.</summary>
    Gecerli,
    /// <summary>Parola doğru, ama özet eski parametrelerle üretilmiş; yeniden özetlenmeli.</summary>
    GecerliYenidenOzetle,
}
