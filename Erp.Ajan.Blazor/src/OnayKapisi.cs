using Calsalor.Blazor;

namespace Erp.Ajan.Blazor;

/// <summary>Eski çağıranlar için <c>CalsalorOnayKapisi.SorAsync</c>'e yönlendirir.</summary>
[Obsolete("Calsalor.Blazor.CalsalorOnayKapisi kullanın (Y-467).")]
public static class OnayKapisi
{
    /// <summary>
    /// Pure pass-through: the not-ready message and the ask delegate reach CalsalorOnayKapisi.SorAsync
    /// as given.
    /// </summary>
    public static Task<bool> SorAsync(CalsalorConfirm onay, CalsalorToast toast, string hazirDegilMesaji, Func<CalsalorConfirm, Task<bool>> sor)
        => CalsalorOnayKapisi.SorAsync(onay, toast, hazirDegilMesaji, sor);
}
