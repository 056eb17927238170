/*
 * Immutable record holding one current-account card's data, grouped into general, tax, e-invoice,
 * category, payment, address, contact, status and usage fields, several annotated with their
 * CL_CARD columns. Being a record, two instances with the same property values compare equal, and
 * changes are made by copying with a with expression.
 */
namespace Erp.Logo;

public sealed record LogoCariKart
{
    // ── Genel bilgiler ──────────────────────────────────────
    public required string Kod { get; init; }
    public required string Unvan { get; init; }
    public string? Ad { get; init; }
    public string? Soyad { get; init; }
    /// <summary>
    /// Defaults to 3 when the initializer does not set it, so an unspecified card gets the combined
    /// buyer and seller type.
    /// </summary>
    public int Tur { get; init; } = 3;                // 1=Alıcı, 2=Satıcı, 3=Alıcı/Satıcı
    public string? TcKimlikNo { get; init; }
    public string? Ulke { get; init; }
    public string? Il { get; init; }
    public string? Ilce { get; init; }
    public string? Adres { get; init; }
    public string? Telefon { get; init; }
    public string? EPosta { get; init; }
    public string? OzelKod2 { get; init; }
    public string? OzelKod3 { get; init; }
    public string? OzelKod4 { get; init; }
    public string? MuhasebeKodu { get; init; }
    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool SahisSirketi { get; init; }

    // ── Vergi ──────────────────────────────────────────────
    public string? VergiNo { get; init; }
    public string? VergiDairesi { get; init; }
    public string? VergiDairesiKodu { get; init; }

    // ── E-Fatura ───────────────────────────────────────────
    public bool? EFaturaKullanicisi { get; init; }    // CL_CARD.EINVOICE
    public int? EFaturaSenaryosu { get; init; }       // CL_CARD.EINVOICE_SCENARIO — 1:Temel, 2:Ticari
    public string? EFaturaPostaKutusu { get; init; }  // CL_CARD.EINVOICE_ALIAS — GB etiket
    public string? EArsivEPosta { get; init; }        // CL_CARD_EARSIV_INFO.EMAIL

    // ── Kategori ve Yetki ─────────────────────────────────
    public string? OzelKod1 { get; init; }
    public string? OzelKod5 { get; init; }
    public string? YetkiKodu { get; init; }

    // ── Ödeme ve Risk Limitleri ────────────────────────────
    public string? OdemePlaniKodu { get; init; }
    /// <summary>
    /// Null means no limit value was supplied, which differs from a limit of zero.
    /// </summary>
    public decimal? RiskLimiti { get; init; }

    // ── Adres — devamı ─────────────────────────────────────
    public string? Adres2 { get; init; }              // CL_CARD.ADDR2
    public string? Semt { get; init; }                // CL_CARD.SUBDISTRICT
    public string? PostaKodu { get; init; }           // CL_CARD.POSTCODE
    public string? UlkeKodu { get; init; }            // CL_CARD.COUNTRY_CODE

    // ── İletişim — devamı ──────────────────────────────────
    public string? Telefon2 { get; init; }            // CL_CARD.TELEPHONE2
    public string? CepTelefonu { get; init; }         // CL_CARD.CELLPHONE
    public string? Faks { get; init; }                // CL_CARD.TELEFAX
    public string? WebAdresi { get; init; }           // CL_CARD.WEBADDR
    public string? IlgiliKisi { get; init; }          // CL_CARD.RELATIONSHIP_NAME

    // ── Durum ──────────────────────────────────────────────
    public bool Pasif { get; init; }

    // ── Kullanım yeri ──────────────────────────────────────
    public LogoCariKullanimYeri KullanimYeri { get; init; }
}
