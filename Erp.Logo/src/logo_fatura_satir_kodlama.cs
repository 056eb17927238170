using System;
using System.Collections.Generic;

namespace Erp.Logo;

/// <summary>
/// Bir fatura satırının sınıflandırma kodları.
///
/// <para><see cref="SatirRef"/> satırın referansını, <see cref="Alanlar"/> alan adı → kod
/// eşlemesini, <see cref="Beklenen"/> ise varsa beklenen kodları taşır.</para>
///
/// <para><see cref="Kur"/> boş olmayan değerleri kırpıp <c>ACCOUNT</c>, <c>CENTER</c> ve
/// <c>PROJECT</c> anahtarlarına yazar; anahtarlar büyük/küçük harf duyarsızdır.</para>
/// </summary>
public sealed record LogoFaturaSatirKodu(
    int SatirRef,
    IReadOnlyDictionary<string, string> Alanlar,
    IReadOnlyDictionary<string, string>? Beklenen = null)
{
    public static LogoFaturaSatirKodu Kur(
        int satirRef,
        string? hesap,
        string? mm,
        string? proje)
    {
        // Keys ignore case, so a lookup of "account" or "Account" finds the "ACCOUNT" entry.
        var a = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only null inputs are skipped. A blank or whitespace-only value is still stored, trimmed
        // to an empty string, so "  " gives an "ACCOUNT" entry of "".
        if (hesap is not null) a["ACCOUNT"] = hesap.Trim();
        if (mm is not null)    a["CENTER"]  = mm.Trim();
        if (proje is not null) a["PROJECT"] = proje.Trim();
        // Codes built here never carry expected values; Beklenen is left null.
        return new LogoFaturaSatirKodu(satirRef, a);
    }
}

/// <summary>
/// Bir faturanın satır sınıflandırma kodları.
/// Satır referansı her <see cref="LogoFaturaSatirKodu.SatirRef"/> üzerindedir.
/// </summary>
public sealed record LogoFaturaKodlama(
    int FaturaRef,
    IReadOnlyList<LogoFaturaSatirKodu> Satirlar,
    string? FaturaNo = null);
