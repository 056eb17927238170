using System.Text.Json;

namespace Erp.Logo.Lobjects;

/// <summary>
/// LObjects cevaplarındaki (JSON) alanları hata fırlatmadan okuma yardımcıları.
/// </summary>
public static class LobjectsJson
{
    /// <summary>Metin alanı; nesne değilse, alan yoksa ya da metin değilse null.</summary>
    public static string? Str(JsonElement e, string ad)
    {
        if (e.ValueKind != JsonValueKind.Object ||
            !e.TryGetProperty(ad, out var v) || v.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return v.GetString();
    }

    /// <summary>Mantıksal alan; yalnız <c>true</c> ise true.</summary>
    public static bool Bool(JsonElement e, string ad)
        => e.ValueKind == JsonValueKind.Object &&
           e.TryGetProperty(ad, out var v) &&
           v.ValueKind == JsonValueKind.True;

    /// <summary>Tamsayı alanı; sayı ya da sayıya çevrilebilen metin kabul edilir.</summary>
    public static int? Int(JsonElement e, string ad)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(ad, out var v))
        {
            return null;
        }

        // A number outside the int range, or with a fraction, fails TryGetInt32 and returns null
        // rather than throwing.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var sayi))
        {
            return sayi;
        }

        // A string like "42" is also accepted. It is parsed with the current culture rules for
        // int.TryParse.
        return v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out sayi) ? sayi : null;
    }

    /// <summary>Alt öğe; yoksa varsayılan (Undefined) öğe.</summary>
    public static JsonElement Obj(JsonElement e, string ad)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var v) ? v : default;

    /// <summary>Dizi alanının öğeleri; dizi değilse boş.</summary>
    public static IEnumerable<JsonElement> Dizi(JsonElement e, string ad)
    {
        var v = Obj(e, ad);
        // A missing field, a null, or a non-array value all give an empty sequence, so callers can
        // iterate without checks.
        return v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
    }

    /// <summary>
    /// <c>Extensions["LOBJECTS:LOGICALREF"]</c> değerini okur; değer doğrudan ya da
    /// <c>{ "Value": ... }</c> nesnesi içinde, sayı ya da metin olabilir.
    /// </summary>
    public static int? LogicalRef(JsonElement varlik)
    {
        var extensions = Obj(varlik, "Extensions");
        if (extensions.ValueKind != JsonValueKind.Object ||
            !extensions.TryGetProperty("LOBJECTS:LOGICALREF", out var lr))
        {
            return null;
        }

        // Accepts both { "Value": 5 } and a bare 5. If the object has no Value property, lr itself
        // is tested and yields null.
        var ham = lr.ValueKind == JsonValueKind.Object && lr.TryGetProperty("Value", out var i) ? i : lr;
        if (ham.ValueKind == JsonValueKind.Number && ham.TryGetInt32(out var sayi))
        {
            return sayi;
        }

        return ham.ValueKind == JsonValueKind.String && int.TryParse(ham.GetString(), out sayi) ? sayi : null;
    }

    /// <summary>
    /// Cevaptaki <c>ErrorMessage</c> ile <c>ValidationErrors</c> öğelerini tek bir
    /// hata metninde birleştirir.
    /// </summary>
    public static string Hata(JsonElement r)
    {
        var parcalar = new List<string>();
        var ana = Str(r, "ErrorMessage");
        if (!string.IsNullOrEmpty(ana))
        {
            parcalar.Add(ana);
        }

        foreach (var v in Dizi(r, "ValidationErrors"))
        {
            // A plain string entry is used as is. An object gives "Field: Message", or just the
            // message when there is no field. Anything else falls back to its raw JSON.
            parcalar.Add(v.ValueKind == JsonValueKind.String
                ? v.GetString()!
                : Str(v, "Message") is { } mesaj
                    ? Str(v, "Field") is { } alan ? alan + ": " + mesaj : mesaj
                    : v.GetRawText());
        }

        // Never returns empty, so callers can always show the text. Example: "Genel hata · CODE:
        // boş olamaz".
        return parcalar.Count == 0 ? "Logo işlemi başarısız (neden bildirilmedi)." : string.Join(" · ", parcalar);
    }
}
