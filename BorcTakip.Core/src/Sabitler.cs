namespace BorcTakip.Core;

/// <summary>Ürünün sabitleri.</summary>
public static class Sabitler
{
    /// <summary>Lisansta açılan modüller (dal kodu, ekrandaki adı).</summary>
    public static readonly IReadOnlyList<(string Dal, string Ad)> Moduller =
    [
        ("BORCTAKIP.KAPAMA.001", "Logo'ya yazım: kapama, onaylı kapama, geri alma"),
        ("BORCTAKIP.ZAMAN.001", "Zamanlanmış çalışma"),
    ];
}
