using System;

namespace Erp.BorcKapama;

/// <summary>
/// Raporun tek bir satırı: borç ya da alacak yönünden gelen bir işlemin cari,
/// tarih/doküman/vade/döviz bilgileri ve kapama/kalan açık tutarları.
/// </summary>
/// <param name="CariKodu">Cari hesap kodu.</param>
/// <param name="CariUnvan">Cari hesabın unvanı.</param>
/// <param name="Ref">İşlemin kayıt numarası.</param>
/// <param name="Yon">İşlemin yönü (borç ya da alacak).</param>
/// <param name="Vade">Vade tarihi.</param>
/// <param name="IslemTarihi">İşlemin dokümandaki tarihi.</param>
/// <param name="ModulNo">Cari hareketin belge modülü.</param>
/// <param name="IslemTuru">İşlem türü.</param>
/// <param name="FisRef">İşlemin bağlı olduğu fişin kaydı.</param>
/// <param name="Doviz">İşlemin döviz kodu.</param>
/// <param name="Toplam">İşlemin toplam tutarı.</param>
/// <param name="KapananTutar">Kapatılan tutar.</param>
/// <param name="KalanAcik">Kalan açık tutar.</param>
/// <param name="PlanDisi">Ödeme planında olmayan belge.</param>
/// <param name="Bolunme">True ise bu satır bölünmüş bir belgenin bir kısmını taşıyor.</param>
public sealed record IslemSatiri(
    string CariKodu,
    string CariUnvan,
    long Ref,
    string Yon,
    DateTime? Vade,
    DateTime? IslemTarihi,
    int? ModulNo,
    int? IslemTuru,
    long? FisRef,
    int? Doviz,
    decimal? Toplam,
    decimal KapananTutar,
    decimal? KalanAcik,
    bool PlanDisi,
    bool Bolunme = false);
