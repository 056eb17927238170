namespace Erp.Ajan.Blazor.Resources;

/// <summary>Ajan arayüzünün metinleri için yerelleştirme işaretçisi: çeviriler <c>AjanMetinleri.resx</c> kaynağından gelir (nötr dil Türkçe).</summary>
public sealed class AjanMetinleri
{
}
