using System.Globalization;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Tanimlar;
using Erp.Onay.Istemci;

namespace BorcTakip.Core.Isler;

/// <summary>Onaya sunulan çalışmayı dış onay servisine (LogoSurec) götüren kanal.</summary>
public interface IDisOnayKanali
{
    /// <summary>Çalışma için dış onay süreci başlatır.</summary>
    Task<DisOnayBaslatma> BaslatAsync(KapamaCalismasi c, KapamaTanimi t, CancellationToken ct);

    /// <summary>Artık onay beklemeyen çalışmanın dış sürecini iptal eder.</summary>
    Task IptalAsync(int surecId, string gerekce, CancellationToken ct);
}

/// <summary>
/// Dış onayın başlatılma sonucu: süreç açıldıysa kimliği ve adresi; açılmadıysa onay uygulama
/// içinde kalır ve <see cref="Uyari"/> nedenini söyler (<c>null</c> = dış onay seçili değil).
/// </summary>
public sealed record DisOnayBaslatma(int? SurecId, string? SurecUrl, string? Uyari);

/// <summary><see cref="IDisOnayKanali"/>'nin onay istemcisi (<see cref="IErpOnayIstemcisi"/>) üzerinden çalışanı.</summary>
public sealed class ErpOnayDisKanali(IErpOnayIstemcisi istemci) : IDisOnayKanali
{
    /// <summary>Onay servisindeki kapama şablonu.</summary>
    public const string SurecTipi = "dis.borctakip.kapama";

    /// <summary>Dış kaydın türü; kayıt numarası çalışmanın kimliğidir.</summary>
    public const string KayitTuru = "borctakip.kapama";

    public async Task<DisOnayBaslatma> BaslatAsync(KapamaCalismasi c, KapamaTanimi t, CancellationToken ct)
    {
        var kim = c.Kullanici ?? "BorcTakip";
        var kalem = new OnayKalem("KAPAMA",
            string.Create(CultureInfo.InvariantCulture, $"{t.Ad}: {c.CariSayisi} cari, {c.EslesmeSayisi} eşleşme"),
            1, c.KapanacakToplam, null);
        var sonuc = await istemci.BaslatAsync(new OnayBaslatIstegi(
            KayitTuru, c.Id.ToString(), SurecTipi, null, null,
            t.Firma.ToString("000", CultureInfo.InvariantCulture), t.Donem.ToString("00", CultureInfo.InvariantCulture),
            kim, new OnayRevizyon("Borç kapama planı", kim, c.Olusturma.UtcDateTime), [kalem]), ct);
        return sonuc is { LogoSurecte: true, Surec: { } s }
            ? new DisOnayBaslatma(s.SurecId, s.SurecUrl, null)
            : new DisOnayBaslatma(null, null, sonuc.Mesaj);
    }

    public Task IptalAsync(int surecId, string gerekce, CancellationToken ct) =>
        istemci.IptalAsync(surecId, gerekce, ct);
}
