namespace Erp.Logo;

/// <summary>
/// LOGO'ya yazılacak tek bir stok kartının tüm alanlarını tutan immutable kayıt.
/// </summary>
public sealed record LogoStokKart
{
    // ------------------------------------------------------------------
    // Kimlik
    // ------------------------------------------------------------------
    /// <summary>Stok kodu (benzersiz). LOGO'ya <c>LG_001_ITEMS.CODE</c> olarak yazılır.</summary>
    public required string Kod { get; init; }

    /// <summary>Stok adi (ana dil). LOGO <c>LG_001_ITEMS.NAME</c>.</summary>
    public required string Ad { get; init; }

    /// <summary>Stok adi (ikinci dil, opsiyonel). LOGO <c>LG_001_ITEMS.NAME2</c>.</summary>
    public string? Ad2 { get; init; }

    // ------------------------------------------------------------------
    // Tur / sinif
    // ------------------------------------------------------------------

    /// <summary>
    /// Stok turu/sınıfı: 0 = Hizmet, 1 = Stok/Malzeme (varsayılan stok), 2 = Sarf.
    /// </summary>
    public int Tur { get; init; } = 1;

    /// <summary>
    /// Stok kart seti kodu (<c>UNITSETCODE</c> esdegeri); ornegin
    /// <c>"VG_SERI_ADET"</c> (Seri/Adet), <c>"VG_CESITLI_ADET"</c> (Cesitli/Adet).
    /// Bos/null ise LOGO varsayilani uygulanir.
    /// </summary>
    public string? BirimSetiKodu { get; init; }

    /// <summary>
    /// Stok birim setindeki ana birim kodu (LOGO <c>LG_0xx_UNITSETL.UNIT_CODE</c>). Ornek:
    /// <c>"AD"</c>, <c>"KG"</c>.
    /// </summary>
    public string? AnaBirimKodu { get; init; }

    /// <summary>KDV orani (ornek: <c>20</c> = %20).</summary>
    public decimal? KdvOrani { get; init; }

    /// <summary>Fatura ile satis icin uygulanacak KDV orani (<c>SALE_VAT_RATE</c>).</summary>
    public decimal? SatisKdvOrani { get; init; }

    /// <summary>Fatura ile iade icin uygulanacak KDV orani (<c>RETURN_VAT_RATE</c>).</summary>
    public decimal? IadeKdvOrani { get; init; }

    // ------------------------------------------------------------------
    // Sinif / ozel kodlar
    // ------------------------------------------------------------------

    /// <summary>Stok grubu/sinif kodu.</summary>
    public string? GrupKodu { get; init; }

    /// <summary>Serbest ozel kod 1 (LOGO <c>SPECODE1</c>).</summary>
    public string? OzelKod1 { get; init; }

    /// <summary>Serbest ozel kod 2 (LOGO <c>SPECODE2</c>).</summary>
    public string? OzelKod2 { get; init; }

    /// <summary>Serbest ozel kod 3 (LOGO <c>SPECODE3</c>).</summary>
    public string? OzelKod3 { get; init; }

    /// <summary>Serbest ozel kod 4 (LOGO <c>SPECODE4</c>).</summary>
    public string? OzelKod4 { get; init; }

    /// <summary>Serbest ozel kod 5 (LOGO <c>SPECODE5</c>).</summary>
    public string? OzelKod5 { get; init; }

    /// <summary>Yetki kodu.</summary>
    public string? YetkiKodu { get; init; }

    /// <summary>Uretici kodu (LOGO <c>LG_0xx_ITEMS.PRODUCER_CODE</c>).</summary>
    public string? UreticiKodu { get; init; }

    /// <summary>GTIP / HS kodu (orn 8471.xx.xx).</summary>
    public string? GtipKodu { get; init; }

    /// <summary>
    /// Stok takip seviyesi:
    /// <c>0</c> takipsiz, <c>1</c> Lot takipli, <c>2</c> Seri takipli.
    /// </summary>
    public int TakipTuru { get; init; }

    /// <summary>Lokasyon takibi.</summary>
    public bool? LokasyonTakibi { get; init; }

    // ------------------------------------------------------------------
    // Barkodlar
    // ------------------------------------------------------------------
    /// <summary>Stok kartina bagli barkod satirlari (<c>LG_0xx_MULTICODES</c>).</summary>
    public IReadOnlyList<LogoStokBarkodu> Barkodlar { get; init; } = [];

    // ------------------------------------------------------------------
    // Fiyatlar
    // ------------------------------------------------------------------

    /// <summary>Kart uzerindeki aktif satis fiyati (Fiyat listesi, LOGO <c>LG_0xx_PRCLIST</c>).</summary>
    public LogoStokFiyati SatisFiyati { get; init; } = new(0m);

    /// <summary>Kart uzerindeki aktif alis fiyati (Fiyat listesi).</summary>
    public LogoStokFiyati AlisFiyati { get; init; } = new(0m);

    // ------------------------------------------------------------------
    // Varyantlar
    // ------------------------------------------------------------------
    /// <summary>Varyant (kumas tipi, ebat, renk gibi) satirlari.</summary>
    public IReadOnlyList<LogoStokVaryanti> Varyantlar { get; init; } = [];

    /// <summary>LOGO kaydi olarak pasif isaretli mi (<c>ACTIVE == 0</c>).</summary>
    public bool Pasif { get; init; }
}
