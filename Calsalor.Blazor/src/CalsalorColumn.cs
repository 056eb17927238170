namespace Calsalor.Blazor;

using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;

/// <summary>Kolon tanimi. Value verilmezse Text kullanilir. Template verilirse
/// hucre icerigini bununla olusturur (badge, buton vb.).
/// SortKey: cok-seviye siralama icin karsilastirilabilir anahtar (ornek
/// `item => item.BakiyeTl`).</summary>
public class CalsalorColumn<TItem>
{
    /// <summary>
    /// Title defaults to empty so ResolvedKey and the header never read null when Key is also
    /// unset.
    /// </summary>
    public string Title { get; set; } = "";
    /// <summary>Kolon anahtari. Verilmezse Title kullanilir (bkz. ResolvedKey).
    /// Title her zaman GORUNUR metin olarak kalir.</summary>
    public string Key { get; set; }
    /// <summary>Gecerli kolon anahtari: Key, yoksa Title.</summary>
    public string ResolvedKey => Key ?? Title;

    /// <summary>
    /// The default Text returns empty, so FilterValueOf and RawValue still give an empty string for
    /// columns that set neither Text nor Value.
    /// </summary>
    public Func<TItem, string> Text { get; set; } = _ => "";
    /// <summary>
    /// When Value is null, RawValue falls back to Text's string, so sorting or totals on that
    /// column see text rather than a number.
    /// </summary>
    public Func<TItem, object> Value { get; set; }
    public string Format { get; set; }
    public Func<TItem, IComparable> SortKey { get; set; }
    /// <summary>Gosterge: sayi/tutar kolonu icin toplama bilgisi
    /// (Toplam / Ortalama / Min / Max / Sayi).</summary>
    public GridAggregate Aggregate { get; set; }
    public string Width { get; set; }
    /// <summary>Varsayilan olarak gizli baslar. Sutun menusunden acilinca gorunur.</summary>
    public bool DefaultHidden { get; set; }
    /// <summary>Otomatik tip belirleme override'ı (ornek Text | Number | Badge).</summary>
    public GridColType Type { get; set; }
    /// <summary>Ozel hucre sablonu.</summary>
    public RenderFragment<TItem> Template { get; set; }
    /// <summary>Hucre icin ek sinif.</summary>
    public string CssClass { get; set; }
    /// <summary>Bu sutun kolon menusune dahil edilmez (ornek: edit/delete action).</summary>
    public bool ActionOnly { get; set; } = false;
    /// <summary>Sutun gruplamaya acik mi.</summary>
    public bool Gruplanabilir { get; set; } = true;

    /// <summary>Kolonun filtreleme tipi.</summary>
    public CalsalorColFilterKind Filter { get; set; }
    /// <summary>Liste icin her item'dan alinan display degeri (ornek item => item.HesapAdi).</summary>
    public Func<TItem, string> FilterValue { get; set; }
    /// <summary>Liste icin VARSAYILAN olarak isaretSIZ gelen degerler.</summary>
    public IReadOnlyCollection<string> DefaultUncheckedValues { get; set; }

    /// <summary>Filtre icin kullanilan metin: FilterValue, yoksa Text; null ise bos metin.</summary>
    public string FilterValueOf(TItem item) => (FilterValue ?? Text)(item) ?? "";

    /// <summary>Kolonun DOGAL TIPLI degeri: Value verilmisse o, yoksa Text'in
    /// ham sonucu.</summary>
    public object RawValue(TItem item) => Value != null ? Value(item) : Text(item);
}
