using ObtaZa.Core.Api;

namespace Erp.Update.Applier;

/// <summary>Güncelleme denetiminin ritmi; yeniden denemeler aynı geri çekilişi kullanır.</summary>
public static class GuncellemeZamanlayici
{
    /// <summary>İki denetim arasındaki en kısa süre (sunucunun sorgu tabanı: bir saat).</summary>
    public static readonly TimeSpan EnAz = TimeSpan.FromSeconds(SorguRitmi.TabanSec);
}
