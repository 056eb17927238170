using BorcTakip.Core.Isler;
using Erp.Ajan.Calisma;
using Erp.Ajan.Isler;

namespace BorcTakip.App.Altyapi;

/// <summary>Panelden başlatılan bir <c>borc-kapama</c> çalıştırmasının sonucu.</summary>
/// <param name="Mesgul">Başka bir çalıştırma sürdüğü için başlatılmadı.</param>
/// <param name="CalismaId">Ajan çalışmasının (ve kapama çalışmasının) kimliği.</param>
/// <param name="Durum">İş durumu adı: Basarili, Uyari, Hata, Atlandi.</param>
public sealed record PanelSonucu(bool Mesgul, Guid? CalismaId, string Durum, string? Ozet, string? Hata);

/// <summary>
/// Sayfaların <c>borc-kapama</c> işini ajan çalıştırıcısı üzerinden koşturduğu tek giriş: aynı anda
/// tek çalıştırma; ikincisi beklemeden <see cref="PanelSonucu.Mesgul"/> döner.
/// </summary>
public sealed class KapamaPaneli(AjanCalistirici calistirici, BorcKapamaIsi isi)
{
    private readonly SemaphoreSlim _tek = new(1, 1);

    /// <summary>Bir çalıştırma sürüyor.</summary>
    public bool Calisiyor => _tek.CurrentCount == 0;

    /// <summary>İşi verilen parametrelerle çalıştırır (tanim, kip, onay, geriAl, disOnay).</summary>
    public async Task<PanelSonucu> CalistirAsync(Dictionary<string, string> parametreler, string? kullanici,
        CancellationToken ct = default, Tetik tetik = Tetik.Elle)
    {
        if (!await _tek.WaitAsync(0, ct)) return new(true, null, "", null, null);
        try
        {
            var kayit = await calistirici.CalistirAsync(BorcKapamaIsi.IsKodu, tetik, kullanici ?? "?", parametreler, ct);
            return new(false, kayit.Id, kayit.Durum, kayit.Ozet, kayit.Hata);
        }
        finally { _tek.Release(); }
    }

    /// <summary>Onay bekleyen çalışmayı reddeder; onay beklemiyorsa false.</summary>
    public Task<bool> ReddetAsync(Guid calismaId, string? kullanici, string? neden, CancellationToken ct = default)
        => isi.ReddetAsync(calismaId, kullanici ?? "?", neden, ct);
}
