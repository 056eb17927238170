namespace Erp.Onay.Istemci;

/// <summary>
/// Sürecin Logo tarafı için net sonucu.
/// </summary>
public enum OnayBaslatTuru
{
    LogoOnayi,

    GeriDusme,

    UygulamaIciOnay,

    GeriDusmeyenUygulamaOnayi
}

/// <summary>
/// Eklentinin onay gerektiren işlemden döndüğü sonuç.
/// </summary>
/// <param name="Mesaj">Gösterilecek kısa metin.</param>
public sealed record OnayBaslatSonucu(
    OnayBaslatTuru Tur,
    SurecDurumu? Surec = null,
    GeriDusmeNedeni Neden = GeriDusmeNedeni.Yok,
    string? Mesaj = null)
{
    /// <summary>
    /// This flag and LogoSurecte never overlap, and together they cover every OnayBaslatTuru.
    /// Exactly one of them is true for any value.
    /// </summary>
    public bool UygulamaIciOnayGerekli =>
        Tur is OnayBaslatTuru.UygulamaIciOnay or OnayBaslatTuru.GeriDusmeyenUygulamaOnayi;

    /// <summary>
    /// True for the two kinds where the approval runs on the Logo side.
    /// </summary>
    public bool LogoSurecte => Tur is OnayBaslatTuru.LogoOnayi or OnayBaslatTuru.GeriDusme;
}
