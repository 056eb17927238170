using ERP.Core.Exceptions;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Late-bound Logo veri nesnesi alanlarına "dene, olmazsa geç" erişimi: alan okuma, referans ve
/// metin/tarih yazımı. Yazım <see cref="LobjectsDataAccess.SetShorthand"/> yollarından geçer; başarısız
/// yazım false döner (PutRef yalnız <c>strict</c> ise hata fırlatır).
/// </summary>
internal static class DynamicComHelpers
{
    /// <summary>
    /// Başka bir karta verilen referansı (LOGICALREF) kaydın referans kolonuna yazar: cari (ARP)
    /// için <c>CLIENTREF</c>, diğerleri için <c>{ad}REF</c>.
    /// </summary>
    public static bool PutRef(dynamic unity, object data, long logicalRef, bool strict, string fieldName)
    {
        var column = fieldName == "ARP" ? "CLIENTREF" : fieldName + "REF";
        try
        {
            LobjectsDataAccess.SetShorthand(data, column, logicalRef);
            return true;
        }
        catch (ErpProviderException ex)
        {
            if (!strict) return false;
            throw new ErpProviderException($"{fieldName} referansi ({column}={logicalRef}) yazilamadi: {ComCrudHelper.SafeGetLastError(unity)}", ex);
        }
    }

    /// <summary>Alanı <c>DataFields.FieldByName</c> ile döner; veri nesnesinde yoksa null.</summary>
    public static object? TryGetField(object data, string name)
    {
        try { return ((dynamic)data).DataFields.FieldByName(name); }
        catch { return null; }
    }

    /// <summary>Alanı Logo kendisi doldurup salt okunur tutuyorsa (numara sayacı) true; okunamazsa false.</summary>
    public static bool IsIoIdentityField(object field)
    {
        try { return (bool)((dynamic)field).ReadOnly; }
        catch { return false; }
    }

    /// <summary>Metin alanı yazar; yazılamazsa false.</summary>
    public static bool TrySetFieldString(object data, string name, string value) => TrySet(data, name, value);

    /// <summary>Tarih alanı yazar; yazılamazsa false.</summary>
    public static bool TrySetFieldDateTime(object data, string name, DateTime value) => TrySet(data, name, value);

    private static bool TrySet(object data, string name, object value)
    {
        try
        {
            LobjectsDataAccess.SetShorthand(data, name, value);
            return true;
        }
        catch (ErpProviderException)
        {
            return false;
        }
    }
}
