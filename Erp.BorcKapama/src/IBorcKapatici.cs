namespace Erp.BorcKapama;

using Erp.Logo;

/// <summary>Logo borç kapama işlemi.</summary>
public interface IBorcKapatici
{
    /// <summary>Verilen alacak hareketini tarih aralığındaki borçlarla kapatır.</summary>
    Task<LogoBorcKapamaSonucu> KapatAsync(long alacakRef, DateTime baslangic, DateTime bitis, LogoPaytransBeklenen beklenen, CancellationToken ct);

    /// <summary>Verilen hareketin kapamalarını geri alır.</summary>
    Task<LogoBorcKapamaSonucu> GeriAlAsync(long paytransRef, LogoPaytransBeklenen beklenen, CancellationToken ct);
}
