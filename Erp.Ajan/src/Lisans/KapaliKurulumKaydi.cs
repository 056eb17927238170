namespace Erp.Ajan.Lisans;

/// <summary>
/// Otomatik kayıt kapalıyken kullanılan <see cref="IAjanKurulumKaydi"/>: koşulsuz
/// <see cref="OtomatikKayitSonucu.Kapali"/> döner.
/// </summary>
public sealed class KapaliKurulumKaydi : IAjanKurulumKaydi
{
    /// <summary>
    /// Son is never null here; it is always the shared Kapali instance.
    /// </summary>
    public OtomatikKayitSonucu? Son => OtomatikKayitSonucu.Kapali;

    /// <summary>
    /// Never contacts anything and never fails; cancellation is ignored.
    /// </summary>
    public Task<OtomatikKayitSonucu> KayitOlAsync(CancellationToken ct = default)
        => Task.FromResult(OtomatikKayitSonucu.Kapali);
}
