namespace ERP.Core.Models.Entities;

/// <summary>
/// Cari kartın alış/satış/ithalat/ihracat/finans işlemlerinde kullanılabilirliği.
/// </summary>
public sealed record ErpArpUsage(bool Purchase, bool Sales, bool Import, bool Export, bool Finance)
{
    /// <summary>
    /// Kart türüne ve yurt dışı olup olmamasına göre varsayılan kullanım: müşteri satışta, tedarikçi
    /// alışta, diğerleri ikisinde de kullanılır; ithalat alış, ihracat satış tarafında yalnız yurt dışı
    /// kartlarda açılır; finans her kartta açıktır.
    /// </summary>
    public static ErpArpUsage Default(ErpArpKind kind, bool isForeign)
    {
        bool purchase = kind != ErpArpKind.Customer;
        bool sales = kind != ErpArpKind.Supplier;
        return new ErpArpUsage(purchase, sales, isForeign && purchase, isForeign && sales, true);
    }

    /// <summary>
    /// Ülke kodu ya da adı verilmiş ve Türkiye değilse kart yurt dışı sayılır; ikisi de boşsa yurt içi.
    /// </summary>
    public static bool IsForeign(string? countryCode, string? countryName)
    {
        string? code = countryCode?.Trim();
        if (!string.IsNullOrEmpty(code))
            return !(code.Equals("TR", StringComparison.OrdinalIgnoreCase) || code.Equals("TUR", StringComparison.OrdinalIgnoreCase) || code == "90");
        string? name = countryName?.Trim();
        if (string.IsNullOrEmpty(name))
            return false;
        string upper = name.ToUpperInvariant().Replace('İ', 'I').Replace('Ü', 'U');
        return upper is not ("TURKIYE" or "TURKEY");
    }
}
