using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsalor.Blazor;

/// <summary>
/// Kolon bazli coklu secim (set filtre) durumunu tutar: her anahtar icin secili degerler,
/// son gorulen distinct degerler ve ilklendirilmis kolonlar.
/// </summary>
public sealed class CalsalorSetSelectionState
{
    private readonly Dictionary<string, HashSet<string>> _selected = new(StringComparer.Ordinal);

    // Her kolon icin son Sync'te gelen distinct degerler; yeni gelen degerleri ayirt etmek icin
    private readonly Dictionary<string, HashSet<string>> _seen = new(StringComparer.Ordinal);

    // Bos olmayan bir distinct listesiyle en az bir kez senkronlanmis kolonlar
    private readonly HashSet<string> _initialized = new(StringComparer.Ordinal);

    private static readonly IReadOnlyCollection<string> None = Array.Empty<string>();

    /// <summary>
    /// Returns the live set, so later toggles show through to the caller.
    /// </summary>
    public IReadOnlyCollection<string> Selected(string key) =>
        _selected.TryGetValue(key, out var set) ? set : None;

    public bool IsSelected(string key, string value) =>
        _selected.TryGetValue(key, out var set) && set.Contains(value);

    public int SelectedCount(string key) =>
        _selected.TryGetValue(key, out var set) ? set.Count : 0;

    public bool IsInitialized(string key) => _initialized.Contains(key);

    // Secili sayi distinct sayidan azsa filtre daraltiyor demektir
    public static bool IsNarrowing(int selectedCount, int distinctCount) =>
        distinctCount > 0 && selectedCount < distinctCount;

    // Ilk kez: <paramref name="defaultUnchecked"/> disindaki tum degerler secili olur.
    // Sonrasinda: yalnizca daha once gorulmemis degerler (defaultUnchecked haric) secime eklenir.
    public void Sync(string key, IReadOnlyList<string> distinct, IReadOnlyCollection<string>? defaultUnchecked = null)
{
        HashSet<string>? skip = defaultUnchecked is { Count: > 0 }
            ? new(defaultUnchecked, StringComparer.Ordinal)
            : null;

        if (!_initialized.Contains(key))
{
            // Overwrites any earlier set for this key, including toggles made before the first
            // non-empty Sync.
            _selected[key] = new(skip is null ? distinct : distinct.Where(v => !skip.Contains(v)), StringComparer.Ordinal);

            // Bos liste gelirse kolon ilklendirilmis sayilmaz
            if (distinct.Count > 0) _initialized.Add(key);
        }
        else
        {
            // Only values absent from the previous Sync are added, so values the user unticked
            // stay unticked. Values that drop out are not removed, and a value that drops out and
            // comes back is ticked again.
            var set = Mutable(key);
            var seen = _seen.TryGetValue(key, out var s) ? s : null;
            foreach (var v in distinct)
            {
                if (seen is null || !seen.Contains(v))
                {
                    if (skip is null || !skip.Contains(v)) set.Add(v);
                }
            }
        }
        _seen[key] = new(distinct, StringComparer.Ordinal);
    }

    public void Toggle(string key, string value)
    {
        var set = Mutable(key);
        if (!set.Remove(value)) set.Add(value);
    }

    // Hepsi seciliyse tumunu kaldirir, degilse tumunu secer
    public void ToggleAll(string key, IReadOnlyList<string> distinct)
    {
        var set = Mutable(key);
        // All-selected is judged by equal counts only; the contents are not compared.
        var was = set.Count == distinct.Count;
        set.Clear();
        if (!was) foreach (var v in distinct) set.Add(v);
    }

    /// <summary>
    /// A new dictionary, but its values are the same live sets.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> Snapshot() =>
        _selected.ToDictionary(kv => kv.Key, kv => (IReadOnlyCollection<string>)kv.Value, StringComparer.Ordinal);

    private HashSet<string> Mutable(string key) =>
        _selected.TryGetValue(key, out var set) ? set : _selected[key] = new HashSet<string>(StringComparer.Ordinal);
}
