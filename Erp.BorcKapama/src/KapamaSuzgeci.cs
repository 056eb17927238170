/*
 * Init-only filter criteria for a closing run. Three of the list and dictionary members start
 * empty, both date bounds start null, and DovizAyrimi starts false.
 */
using System;
using System.Collections.Generic;

namespace Erp.BorcKapama;

public sealed record KapamaSuzgeci
{
    public CariKoduKosulu CariKodu { get; init; } = null;

    public IReadOnlyList<string> TicariIslemGruplari { get; init; } = [];

    public IReadOnlyDictionary<int, IReadOnlyList<string>> OzelKodlar { get; init; } = new Dictionary<int, IReadOnlyList<string>>();

    public IReadOnlyList<string> YetkiKodlari { get; init; } = [];

    public DateOnly? TarihBaslangic { get; init; } = null;

    public DateOnly? TarihBitis { get; init; } = null;

    public bool DovizAyrimi { get; init; } = false;

    /// <summary>
    /// Unlike the other lists, this one starts with the single value 7, and setting the property
    /// replaces that default.
    /// </summary>
    public IReadOnlyList<int> HaricOdemeTurleri { get; init; } = [7];
}
