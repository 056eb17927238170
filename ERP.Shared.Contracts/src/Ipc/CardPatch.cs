using System.Collections.Generic;

namespace ERP.Shared.Contracts.Ipc;

/// <summary>
/// Generic LOGO cari/malzeme kart patch isteği. Picker self-heal
/// badge'i bu tipi kullanır. <see cref="Kind"/> "customer" veya "material"
/// değerlerinden birini alır (sınıf ve KPS/yurtdışı uyarıları UI tarafında
/// sabit; backend gerçek kaydı PATCH'ler).
/// </summary>
/// <param name="Kind">"customer" | "material" — backend bunu CLCARD/ITEMS tablosuna map eder.</param>
/// <param name="Code">Preferred key: cari code veya malzeme code. Kart henüz yaratılmamışsa null.</param>
/// <param name="LogicalRef">Code yoksa fallback key (yeni kartlar için picker token'ından).</param>
/// <param name="Fields">
/// Maplanmış LOGO DB kolon değerleri (örn. customer kind'ında
/// <c>{ "TAXNR": "1234567890", "TCKNO": "", "ADDRLINE1": "Yeni Cad.", "TELNUMS": "5551112233" }</c>,
/// material kind'ında <c>{ "GTIPCODE": "...120.00", "SPECODE": "...", "ORJNAME": "..." }</c>).
/// </param>
/// <param name="Expected">
/// Optimistic concurrency için client'ın okuduğu değerler
/// (aynı map, opsiyonel — backend LOGICALREF'in rowversion'unu kontrol etmek yerine
/// değer set'ini karşılaştırır).
/// </param>
public sealed record CardPatchRequest
{
    public required string Kind { get; init; }
    /// <summary>
    /// Code is the preferred key, and LogicalRef is used only when Code is null, so a request
    /// should set at least one of them.
    /// </summary>
    public string? Code { get; init; }
    public long? LogicalRef { get; init; }
    public required IReadOnlyDictionary<string, string?> Fields { get; init; }
    /// <summary>
    /// When null, the backend has no client-read values to compare against before patching.
    /// </summary>
    public IReadOnlyDictionary<string, string?>? Expected { get; init; }
}

/// <summary>
/// PATCH satırı. Backend her değişen alan için bir adet üretir; pazar
/// trust + self-heal toast'u bu listeyi okur.
/// </summary>
/// <param name="Field">LOGO DB kolon adı (TAXNR, GTIPCODE, vb.).</param>
/// <param name="Old">Eski değer (yeni değer aynı satırda; aynıysa UI gösterim yapmaz).</param>
/// <param name="New">Yeni değer.</param>
/// <param name="Status">"applied" | "skipped" | "failed"</param>
/// <param name="Reason">"unchanged" | "empty_input" | "guard_failed" | "kps_notice" detay metni (skipped/failed için).</param>
/// <param name="Verified">"ok" | "mismatch" — re-read kontrolü (sadece applied için dolu).</param>
public sealed record CardFieldChange
{
    public required string Field { get; init; }
    public string? Old { get; init; }
    /// <summary>
    /// A null Old or New is a valid value, so it must not be treated as a missing entry.
    /// </summary>
    public string? New { get; init; }
    public required string Status { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// Filled only for rows whose Status is applied; null otherwise.
    /// </summary>
    public string? Verified { get; init; }
}
