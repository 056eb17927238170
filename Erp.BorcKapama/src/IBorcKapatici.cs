namespace Erp.BorcKapama;

using Erp.Logo;

/// <summary>Logo bor√ß kapama iŇülemi.</summary>
public interface IBorcKapatici
{
    /// <summary>Verilen alacak hareketini tarih aralńĪńüńĪndaki bor√ßlarla kapatńĪr.</summary>
    Task<LogoBorcKapamaSonucu> KapatAsync(long alacakRef, DateTime baslangic, DateTime bitis, LogoPaytransBeklenen beklenen, CancellationToken ct);

    /// <summary>Verilen hareketin kapamalarńĪnńĪ geri alńĪr.</summary>
    Task<LogoBorcKapamaSonucu> GeriAlAsync(long paytransRef, LogoPaytransBeklenen beklenen, CancellationToken ct);
}
