/*
 * Immutable status-query result from Onay whose Durum string, defaulting to "devam", feeds two
 * derived flags that JsonIgnore keeps out of serialized output.
 */
using System.Text.Json.Serialization;

namespace Erp.Onay.Istemci;

/// <summary>
/// Durum sorgularının Onay'dan dönen şekli.
/// </summary>
public sealed record SurecDurumu
{
    public int SurecId { get; init; }
    public string SablonKodu { get; init; } = "";
    public string Urun { get; init; } = "";
    public string DisKayitNo { get; init; } = "";

    /// <summary>
    /// Varsayılanı "devam"; "onaylandi" onaylanmış süreçtir.
    /// </summary>
    public string Durum { get; init; } = "devam";

    public string? BekleyenAdim { get; init; }

    public string? BekleyenAdimAd { get; init; }
    public IReadOnlyList<SurecAtanan> Atananlar { get; init; } = Array.Empty<SurecAtanan>();
    public DateTime BaslamaUtc { get; init; }
    public DateTime? BitisUtc { get; init; }

    public string? SurecUrl { get; init; }

    public bool Yeni { get; init; }

    /// <summary>
    /// Any Durum other than exactly "devam" counts as concluded, including empty or unknown values;
    /// the comparison is case-sensitive, so "Devam" is concluded too.
    /// </summary>
    [JsonIgnore]
    public bool Sonuclandi => Durum != "devam";

    /// <summary>
    /// A true Onaylandi always means a true Sonuclandi, because "onaylandi" differs from "devam".
    /// </summary>
    [JsonIgnore]
    public bool Onaylandi => Durum == "onaylandi";
}
