/*
 * Lowercase string constants naming event kinds, including a hyphenated step-change value.
 */
namespace Erp.Onay.Istemci;

public static class OnayOlayTuru
{
    public const string Onaylandi = "onaylandi";
    public const string Reddedildi = "reddedildi";
    public const string Iptal = "iptal";
    public const string AdimDegisti = "adim-degisti";
}
