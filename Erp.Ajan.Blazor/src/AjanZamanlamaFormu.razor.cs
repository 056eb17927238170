/*
 * Code-behind for a schedule form that edits a ZamanlamaAyari through two-way binding. Each setter
 * parses the typed text and either sets a localized error in _hata and leaves the value alone, or
 * builds a `with` copy and hands it to Degistir. Time windows are held as minutes since midnight,
 * with -1 meaning no window.
 */
using Erp.Ajan.Blazor.Resources;
using Erp.Ajan.Zamanlama;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Erp.Ajan.Blazor;

public partial class AjanZamanlamaFormu
{
    [Inject] private IStringLocalizer<AjanMetinleri> L { get; set; } = default!;

    /// <summary>Öğe kimliklerinin öneki (bir sayfada birden çok form olabilir).</summary>
    [Parameter] public string Id { get; set; } = "zamanlama";
    [Parameter, EditorRequired] public ZamanlamaAyari Value { get; set; } = new();
    [Parameter] public EventCallback<ZamanlamaAyari> ValueChanged { get; set; }
    /// <summary>Doluysa form kilitlenir ve bu neden gösterilir (ör. modül lisanslı değil).</summary>
    [Parameter] public string? KapaliNedeni { get; set; }
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Pazartesi'den Pazar'a.</summary>
    private static readonly DayOfWeek[] Gunler =
        [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday];

    /// <summary>
    /// Error shown under the form; Degistir clears it, so it only lasts until the next successful
    /// change.
    /// </summary>
    private string? _hata;

    private async Task Degistir(ZamanlamaAyari yeni)
    {
        _hata = null;
        // Set locally before the callback so the form shows the new setting at once, before the
        // parent passes it back.
        Value = yeni;
        await ValueChanged.InvokeAsync(yeni);
    }

    /// <summary>Geçersiz saat metni değeri değiştirmez, hata gösterir.</summary>
    private Task SaatAyarla(string? metin)
    {
        // The start time is parsed with 23 as the hour limit, while window ends pass 24.
        if (!ZamanlamaAyari.SaatAyristir(metin ?? "", 23, out var s, out var d))
        {
            _hata = L["Zamanlama.SaatGecersiz"].Value;
            return Task.CompletedTask;
        }
        return Degistir(Value with { Saat = s, Dakika = d });
    }

    /// <summary>Boş metin pencereyi kaldırır (-1); bitiş 24:00 olabilir.</summary>
    private Task PencereAyarla(string? metin, bool bitis)
    {
        int dk = -1;
        if (!string.IsNullOrWhiteSpace(metin))
        {
            if (!ZamanlamaAyari.SaatAyristir(metin, bitis ? 24 : 23, out var s, out var d))
            {
                _hata = L["Zamanlama.SaatGecersiz"].Value;
                return Task.CompletedTask;
            }
            // For example "08:30" gives 8*60+30 = 510.
            dk = s * 60 + d;
        }
        return Degistir(bitis ? Value with { PencereBitisDk = dk } : Value with { PencereBaslangicDk = dk });
    }

    /// <summary>
    /// Reverse of the minute form: 510 becomes "08:30", and -1 becomes empty text, matching how an
    /// empty box clears a window.
    /// </summary>
    private static string Dk(int dk) => dk < 0 ? "" : $"{dk / 60:00}:{dk % 60:00}";
}
