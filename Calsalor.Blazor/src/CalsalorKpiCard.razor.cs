using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor;

/// <summary>
/// Gösterge kartı — "dashboard da bu sidebar'da kullanılıyor"
/// kararındaki üye: etiket, büyük değer, değişim göstergesi, ISTEGE BAĞLI küçük çizgi grafik
/// (<see cref="CalsalorSpark"/>'a delege eder), ISTEGE BAĞLı detay butonu.
/// </summary>
public class CalsalorKpiCard : ComponentBase
{
    /// <summary>Kart etiketi. Her zaman görünür; ek açıklama <see cref="AltSatir"/> olarak.</summary>
    [Parameter, EditorRequired] public string Etiket { get; set; } = "";

    /// <summary>Önceden <b>biçimlenmiş</b> değer; olduğu gibi basılır.</summary>
    [Parameter, EditorRequired] public string Deger { get; set; } = "";

    /// <summary>Değişim oranı; <c>null</c> → oran satırı hiç basılmaz.</summary>
    [Parameter] public double? Oran { get; set; }

    /// <summary>Artış olumlu mu (değişim tonunu belirler); varsayılan <c>true</c>.</summary>
    [Parameter] public bool ArtisIyi { get; set; } = true;

    /// <summary>Küçük alt satır (örn. "son 10 ölçüm"); opsiyonel.</summary>
    [Parameter] public string? AltSatir { get; set; }

    /// <summary>Küçük trend serisi; verilmezse spark YOK (KPI=durum-skor, grafiksiz alternatif
    /// de doğru tasarım).</summary>
    [Parameter] public IReadOnlyList<double>? Spark { get; set; }

    /// <summary>Spark rengi paletten.</summary>
    [Parameter] public int RenkSirasi { get; set; }

    /// <summary>Detay butonuna basılınca.</summary>
    [Parameter] public EventCallback OnAyrinti { get; set; }

    /// <summary>Dil/uyarlama — <c>null</c> → <see cref="CalsalorGrafikEtiketleri.Varsayilan"/>.</summary>
    [Parameter] public CalsalorGrafikEtiketleri? Etiketler { get; set; }

    /// <summary>
    /// Oran, AltSatir and the detail button are all optional; the label, value and CalsalorSpark
    /// component are always emitted.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "calsalor-kpi");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "calsalor-kpi__etiket");
        builder.AddContent(4, Etiket);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-kpi__deger");
        builder.AddContent(8, Deger);
        builder.CloseElement();

        // Oran is a fraction: 0.125 is formatted by P1 as 12.5% in the current culture, so pass
        // 0.125, not 12.5.
        if (Oran is double oran)
        {
            var etiketler = Etiketler ?? CalsalorGrafikEtiketleri.Varsayilan;
            // Yon returns a direction key; any value other than "yukari" or "asagi" gets the flat
            // right arrow.
            var yon = CalsalorKpiDegisim.Yon(oran);
            var okIkonu = yon == "yukari" ? "bi-arrow-up-right"
                : yon == "asagi" ? "bi-arrow-down-right"
                : "bi-arrow-right";

            builder.OpenElement(9, "div");
            // Colour tone depends on both sign and ArtisIyi, so a rise can be styled as bad when
            // ArtisIyi is false.
            builder.AddAttribute(10, "class", "calsalor-kpi__degisim calsalor-kpi__degisim--" + CalsalorKpiDegisim.Ton(oran, ArtisIyi));
            builder.OpenElement(11, "i");
            builder.AddAttribute(12, "class", "bi " + okIkonu);
            builder.AddAttribute(13, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n");
            builder.OpenElement(15, "span");
            builder.AddContent(16, oran.ToString("P1"));
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "calsalor-kpi__alt");
            builder.AddContent(20, etiketler.OncekiDoneme);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(AltSatir))
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "calsalor-kpi__alt");
            builder.AddContent(23, AltSatir);
            builder.CloseElement();
        }

        // CalsalorSpark is always added, even when Spark is null, so the null case is left to that
        // component.
        builder.OpenComponent<CalsalorSpark>(24);
        builder.AddComponentParameter(25, "Degerler", Spark);
        builder.AddComponentParameter(26, "RenkSirasi", RenkSirasi);
        builder.CloseComponent();

        // The button appears only when a handler is bound, so a card without OnAyrinti has no dead
        // button.
        if (OnAyrinti.HasDelegate)
        {
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "class", "calsalor-btn calsalor-btn--sm calsalor-kpi__ayrinti");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAyrinti));
            // Same null fallback as the change row, resolved again here because that row may not
            // render.
            builder.AddContent(31, (Etiketler ?? CalsalorGrafikEtiketleri.Varsayilan).Ayrinti);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
