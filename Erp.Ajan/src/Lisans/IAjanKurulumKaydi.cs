namespace Erp.Ajan.Lisans;

/// <summary>
/// Kurulum sihirbazındaki otomatik kayıt adımının işi.
/// </summary>
public interface IAjanKurulumKaydi
{
    /// <summary>
    /// Bu kurulumu Lisans Merkezi'ne kaydetmeyi dener.
    /// </summary>
    Task<OtomatikKayitSonucu> KayitOlAsync(CancellationToken ct = default);

    /// <summary>
    /// Bu çalıştırmada en son kayıt denemesinin sonucu.
    /// </summary>
    OtomatikKayitSonucu Son { get; }
}
