// Derlemeye girmez: OnayBaslatSonucu.cs'de ikinci kez duran GeriDusmeNedeni (kazanan GeriDusmeNedeni.cs);
// buraya olduğu gibi taşındı. README "Left out of the build".
namespace Erp.Onay.Istemci;

public enum GeriDusmeNedeni
{
    /// <summary>Neden yok.</summary>
    Yok,

    OnayliYol,

    AktifYol,

    KullaniciYok,

    /// <summary>Başka nedenler.</summary>
    Diger
}

