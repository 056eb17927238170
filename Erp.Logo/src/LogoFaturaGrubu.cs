using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Erp.Logo;

/// <summary>
/// Aynı carinin aynı aya ve aynı türe düşen irsaliyeleri — tek bir fatura üretimine
/// gönderilecek birim.
/// </summary>
public sealed record LogoFaturaGrubu(
    string Anahtar,
    int CariRef,
    string CariKod,
    string CariUnvan,
    int TrCode,
    string Ay,
    IReadOnlyList<LogoIrsaliyeDurumu> Irsaliyeler)
{
    /// <summary>
    /// These totals are recomputed from Irsaliyeler on every read and are left out of JSON. An
    /// empty group gives zero.
    /// </summary>
    [JsonIgnore]
    public decimal Net => Irsaliyeler.Sum(i => i.Net);

    [JsonIgnore]
    public decimal Kdv => Irsaliyeler.Sum(i => i.Kdv);

    [JsonIgnore]
    public decimal Brut => Irsaliyeler.Sum(i => i.Brut);

    [JsonIgnore]
    public int SatirSayisi => Irsaliyeler.Sum(i => i.SatirSayisi);

    /// <summary>
    /// Max over nullable dates skips nulls. It returns null for an empty group or one with no
    /// dates, and does not throw.
    /// </summary>
    [JsonIgnore]
    public DateOnly? EnGecTarih => Irsaliyeler.Max(i => i.Tarih);
}
