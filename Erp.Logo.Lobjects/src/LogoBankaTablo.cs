/*
 * Builds Logo table names from a firm number formatted by LogoTablo.Firma3. For voucher and line
 * tables it also adds a two-digit period, so period 3 yields "_03_" before BNFICHE.
 */
using System.Globalization;

namespace Erp.Logo.Lobjects;

/// <summary>
/// Banka hesabı fiş defterinin tablo adları.
/// </summary>
public static class LogoBankaTablo
{
    public static string BankaHesap(int firma) => $"LG_{LogoTablo.Firma3(firma)}_BANKACC";

    public static string Cari(int firma) => $"LG_{LogoTablo.Firma3(firma)}_CLCARD";

    public static string Fis(int firma, int donem) => $"LG_{LogoTablo.Firma3(firma)}_{Donem2(donem)}_BNFICHE";

    public static string Satir(int firma, int donem) => $"LG_{LogoTablo.Firma3(firma)}_{Donem2(donem)}_BNFLINE";

    public static string CariSatir(int firma, int donem) =>
        $"LG_{LogoTablo.Firma3(firma)}_{Donem2(donem)}_CLFLINE";

    private static string Donem2(int donem)
    {
        // Periods outside 1–99 throw, because "D2" would give zero or a negative value, or render
        // 100 as three digits.
        if (donem <= 0 || donem >= 100)
        {
            throw new ArgumentOutOfRangeException(nameof(donem), donem, "Logo dönem numarası 1–99 olmalı.");
        }

        return donem.ToString("D2", CultureInfo.InvariantCulture);
    }
}
