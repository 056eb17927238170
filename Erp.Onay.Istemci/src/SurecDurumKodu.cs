/*
 * Lowercase status codes, three of which share their text with OnayOlayTuru constants.
 */
namespace Erp.Onay.Istemci;

public static class SurecDurumKodu
{
    public const string Devam = "devam";
    public const string Onaylandi = "onaylandi";
    public const string Reddedildi = "reddedildi";
    public const string Iptal = "iptal";
}
