using System.Globalization;

namespace ERP.Core.Models;

/// <summary>
/// Bir sorgu satırı: kolon adı → değer (adlar büyük/küçük harf duyarsız, DBNull null olarak tutulur).
/// </summary>
public sealed class ErpRow : Dictionary<string, object?>
{
    public ErpRow() : base(StringComparer.OrdinalIgnoreCase) { }

    /// <summary>Kolonu <typeparamref name="T"/> türüne çevirerek okur; yoksa ya da null ise varsayılan döner.</summary>
    public T? GetAs<T>(string column)
    {
        if (!TryGetValue(column, out var v) || v is null or DBNull) return default;
        if (v is T t) return t;
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)Convert.ChangeType(v, target, CultureInfo.InvariantCulture);
    }
}
