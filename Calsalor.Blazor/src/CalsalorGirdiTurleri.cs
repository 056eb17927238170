namespace Calsalor.Blazor;

/// <summary>Temizlenen alanın türü; her tür kendi kurallarıyla temizlenir ve doğrulanır.</summary>
public enum CalsalorAlanTuru
{
    TekSatir,
    CokSatir,
    Kimlik,
    Iban,
    Kod,
    Sayi,
    Tarih,
    Eposta,
}

/// <summary>Temizleyicinin yaptığı işlem türleri (rapor sırası bu sıradır).</summary>
public enum CalsalorTemizlikIslemi
{
    SatirSonu,
    Sekme,
    BolunmezBosluk,
    SifirGenislik,
    Bom,
    YumusakTire,
    KontrolKarakteri,
    BasSonBosluk,
    CiftBosluk,
    AraBosluk,
    AkilliTirnak,
    UzunTire,
    ExcelMetinIsareti,
    BuyukHarf,
    ExcelTarihSeri,
    TarihBicimi,
    SayiBicimi,
}

/// <summary>Temizlenen değerde bulunan hata; adları kaynak anahtarlarında (<c>Girdi_Hata_*</c>) geçer.</summary>
public enum CalsalorGirdiHatasi
{
    Yok,
    BilimselGosterim,
    KimlikKarakter,
    KimlikBastakiSifir,
    KimlikUzunluk,
    VknSaglama,
    TcknSaglama,
    IbanGecersiz,
    EpostaGecersiz,
    SayiGecersiz,
    TarihGecersiz,
}
