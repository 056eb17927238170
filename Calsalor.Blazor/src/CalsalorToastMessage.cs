namespace Calsalor.Blazor;

/// <summary>
/// Id is the identity of a toast; Text and Kind may repeat across messages.
/// </summary>
public record CalsalorToastMessage(long Id, string Text, CalsalorToastKind Kind);

/// <summary>Tür adından sınıf seçimi.</summary>
/// <remarks>
/// Bilinmeyen bir değer <see cref="CalsalorToastKind.Info"/> olarak kabul edilir; desteklenmeyen bir tür yüzünden sayfa çökmesin.
/// </remarks>
public static class CalsalorToastCss
{
    /// <summary>
    /// Classes follow a BEM-style modifier on calsalor-toast, so stylesheets must define these exact
    /// names.
    /// </summary>
    public static string For(CalsalorToastKind kind) => kind switch
    {
        CalsalorToastKind.Success => "calsalor-toast--success",
        CalsalorToastKind.Warning => "calsalor-toast--warning",
        CalsalorToastKind.Error => "calsalor-toast--error",
        _ => "calsalor-toast--info",
    };
}
