/*
 * Turns raw codes into a success box and an error box, resolving each code through
 * CalsalorKimlikMetinleri with a "b_" or "h_" prefix. Any code without its own text falls back to
 * the h_oturum text. The lockout code "Kilitli" uses K to show the end time and the minutes
 * remaining.
 */
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Calsalor.Blazor.Auth.Components;

/// <summary>
/// Giriş ve parola sayfalarının paylaştığı bildiri/hata kutusu. Hata kodları ham biçimde
/// ("CooldownActive" gibi) dolaşır; görüntülenen metin aktif dile göre çözülür.
/// </summary>
public class CalsalorKimlikMesaj : ComponentBase
{
    [Parameter] public string? H { get; set; }
    [Parameter] public string? B { get; set; }
    /// <summary>
    /// K is read as Unix seconds and is used only for the "Kilitli" code.
    /// </summary>
    [Parameter] public long? K { get; set; }

    private string? Bilgi => string.IsNullOrWhiteSpace(B) ? null : Metin("b_" + B);

    /// <summary>
    /// For example, H = "Kilitli, Yok,,Kilitli" splits and trims to Kilitli, Yok, Kilitli.
    /// Duplicates are removed after translation, so two different unknown codes that both fall back
    /// to h_oturum display once.
    /// </summary>
    private List<string> Hatalar => (H ?? string.Empty)
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(Cevir)
        .Distinct()
        .ToList();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Bilgi and Hatalar recompute on every read, so each is read once into a local here.
        var bilgi = Bilgi;
        if (bilgi != null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "calsalor-auth__mesaj calsalor-auth__mesaj--basari");
            builder.AddAttribute(2, "role", "status");
            builder.AddMarkupContent(3, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9.5\"></circle><path d=\"m8 12.5 2.8 2.8L16.5 9.5\"></path></svg>\n");
            builder.OpenElement(4, "span");
            builder.AddContent(5, bilgi);
            builder.CloseElement();
            builder.CloseElement();
        }

        var hatalar = Hatalar;
        if (hatalar.Count > 0)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "calsalor-auth__mesaj calsalor-auth__mesaj--hata");
            builder.AddAttribute(8, "role", "alert");
            builder.AddAttribute(9, "data-testid", "kimlik-hata");
            builder.AddMarkupContent(10, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9.5\"></circle><path d=\"M12 7.5v5.5M12 16.5v.01\"></path></svg>");
            // A single error renders as a plain span; two or more render as a list.
            if (hatalar.Count == 1)
            {
                builder.OpenElement(11, "span");
                builder.AddContent(12, hatalar[0]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(13, "ul");
                foreach (var hata in hatalar)
                {
                    builder.OpenElement(14, "li");
                    builder.AddContent(15, hata);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    private string Cevir(string kod)
    {
        // With K 90 seconds ahead, 1.5 minutes rounds up to 2, and the message shows the local
        // HH:mm end time. A missing K, or a lockout already over, falls through to the plain
        // h_Kilitli text.
        if (kod == "Kilitli" && K is { } saniye)
        {
            var bitis = DateTimeOffset.FromUnixTimeSeconds(saniye);
            var dakika = (int)Math.Ceiling((bitis - DateTimeOffset.UtcNow).TotalMinutes);
            if (dakika > 0)
            {
                return CalsalorKimlikMetinleri.Bicim("h_KilitliSure", bitis.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture), dakika);
            }
        }

        return Metin("h_" + kod);
    }

    private static string Metin(string anahtar)
    {
        var metin = CalsalorKimlikMetinleri.Al(anahtar);
        // A result equal to its key counts as no text and is replaced by h_oturum. This also
        // applies to b_ keys, so an unknown info code shows that text inside the success box.
        return metin == anahtar ? CalsalorKimlikMetinleri.Al("h_oturum") : metin;
    }
}
