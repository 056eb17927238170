namespace Erp.Ajan.Isler;

/// <summary>
/// İşin koşturulma biçimi. Hangi kaynaktan çalıştırıldığı her çalıştırma kaydında
/// izlenir; bir işin elle mi yoksa kendi kendine mi çalıştığını buradan okuruz.
/// </summary>
public enum Tetik
{
    /// <summary>Kullanıcı arayüzünden elle koşturuldu.</summary>
    Elle = 0,
    /// <summary>Bekçi, zamanı gelince koşturdu.</summary>
    Zamanli = 1,
    /// <summary>Ajan açılırken koşturuldu.</summary>
    Acilis = 2,
    /// <summary>Bekçi, izlediği bir duruma bağlı olarak koşturdu.</summary>
    Izleme = 3,
}
