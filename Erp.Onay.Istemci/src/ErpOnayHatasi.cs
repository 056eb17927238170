/*
 * Exception carrying a message, an optional HTTP status code and an optional inner exception.
 */
namespace Erp.Onay.Istemci;

public sealed class ErpOnayHatasi(string mesaj, int? httpKodu = null, Exception? ic = null)
    : Exception(mesaj, ic)
{
    public int? HttpKodu { get; } = httpKodu;
}
