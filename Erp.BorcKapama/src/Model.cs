/*
 * Defines the row the planner reads and the match it emits. The planner groups and sorts rows by
 * account, currency, side and due date, and consumes Acik.
 */
using System;

namespace Erp.BorcKapama;

/// <summary>
/// PAYTRANS'ın kapamayı anlayacak en küçük dilimi.
/// </summary>
public sealed record PaytransSatiri(
    long Ref,
    long CariRef,
    string CariKodu,
    string CariUnvan,
    int Isaret,
    DateTime Vade,
    DateTime IslemTarihi,
    decimal Toplam,
    decimal Odenen,
    int Doviz,
    int ModulNo,
    int IslemTuru,
    long FisRef,
    bool Iptal = false,
    long? KarsiRef = null,
    decimal? KarsiToplam = null,
    decimal? KapamaKuru = null)
{
    /// <summary>
    /// Negative when Odenen exceeds Toplam; the planner drops such rows.
    /// </summary>
    public decimal Acik => Toplam - Odenen;
}

/// <summary>
/// One credit spread over several debits produces one record per debit.
/// </summary>
public sealed record Eslesme(long AlacakRef, long BorcRef, decimal Tutar);
