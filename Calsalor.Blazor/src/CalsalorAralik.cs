namespace Calsalor.Blazor;

/// <summary>
/// Hazır tarih aralıkları. Sıra önemlidir: <see cref="BuAy"/>'dan sonrakiler geniş varyantın
/// (“Diğer ▾” ve “Özel…”) aralıklarıdır (bkz. <see cref="CalsalorTarihAraligi.GenisMi"/>).
/// </summary>
public enum CalsalorAralik
{
    Tumu,
    Bugun,
    BuHafta,
    BuYil,
    BuAy,
    Dun,
    GecenHafta,
    GecenAy,
    BuCeyrek,
    GecenCeyrek,
    GecenYil,
    Son30Gun,
    Ozel,
}
