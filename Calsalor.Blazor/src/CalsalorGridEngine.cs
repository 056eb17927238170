using System.Globalization;

namespace Calsalor.Blazor;

/// <summary>
/// CalsalorGrid'in kullandığı istemci tarafı motoru: Türkçe harfe duyarlı
/// filtre/sıralama/gruplama/toplam. CalsalorGrid bunun ÜSTÜNDE ince bir Razor
/// sarmalayıcıdır; iş mantığı burada, saf ve tekrar kullanılabilir.
///
/// <see cref="ToDecimal"/>, decimal/double/int/DateTime/DateOnly/string ve bool
/// değerlerini (aggregate hesabı için) sayıya çevirir; <see cref="Filter{T}"/>
/// tarih aralığı filtresini de uygular. Saf ve hiçbir bağımlılığı yoktur.
/// </summary>
public static class CalsalorGridEngine
{
    /// <summary>Grup yolu ayıracı.</summary>
    private const char PathSep = '¦';

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Türkçe harfe duyarlı küçük-harf/aksansız normalleştirme (aranan
    /// ve aranan metin için AYNI dönüşüm → tutarlı kıyas).</summary>
    public static string TrNorm(string? s)
    {
        // Null and empty input both become "", and every string contains "".
        if (string.IsNullOrEmpty(s)) return "";
        var ch = s.ToCharArray();
        for (int i = 0; i < ch.Length; i++)
            ch[i] = ch[i] switch
            {
                'I' => 'i', 'İ' => 'i', 'ı' => 'i',
                'Ç' or 'ç' => 'c', 'ş' or 'Ş' => 's', 'ğ' or 'Ğ' => 'g',
                'ü' or 'Ü' => 'u', 'ö' or 'Ö' => 'o',
                _ => ch[i]
            };
        // Both sides of every comparison go through this same mapping. So "İSTANBUL", "Istanbul"
        // and "ıstanbul" all become "istanbul", and "Çağ" becomes "cag". The Turkish letters are
        // folded first, and only then does the culture-independent lowering run.
        return new string(ch).ToLowerInvariant();
    }

    /// <summary>Türkçe farkındalıklı 'içerir' (büyük/küçük + aksansız).</summary>
    public static bool TrContains(string haystack, string needle)
        => TrNorm(haystack).Contains(TrNorm(needle), StringComparison.Ordinal);

    /// <summary>Değeri sayıya çevirir (aggregate için): sayısal türler doğrudan,
    /// diğerleri InvariantCulture ile ayrıştırılır, olmazsa null. DateTime →
    /// ticks, DateOnly → gün numarası, DateTimeOffset → UTC ticks.</summary>
    public static decimal? ToDecimal(object? v)
        => v switch
        {
            null => null,
            decimal d => d,
            double d => (decimal)d,
            float f => (decimal)f,
            int i => i,
            long l => l,
            short s => s,
            byte b => b,
            bool b => b ? 1 : 0,
            DateTime dt => dt.Ticks,
            DateOnly d => d.DayNumber,
            DateTimeOffset dto => dto.UtcTicks,
            _ => decimal.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : null
        };

    /// <summary>Gruplama/filtre/sıralama için anahtar metni: DateTime/DateOnly
    /// değerleri için TR dd.MM.yyyy formatı, diğerleri ToString().</summary>
    private static string GroupKeyOf(object? v) => v switch
    {
        DateTime dt => dt.ToString("dd.MM.yyyy", Tr),
        DateOnly d => d.ToString("dd.MM.yyyy", Tr),
        _ => v?.ToString() ?? ""
    };

    /// <summary>Bir değeri DateOnly'a çevirir: DateOnly/DateTime/DateTimeOffset
    /// doğrudan; string ise önce TR kültürüyle (dd.MM.yyyy vb.), sonra
    /// InvariantCulture'la (yyyy-MM-dd) ayrıştırılır. Olmazsa null.</summary>
    public static DateOnly? ToDate(object? v) => v switch
    {
        null => null,
        DateOnly d => d,
        DateTime dt => DateOnly.FromDateTime(dt),
        DateTimeOffset dto => DateOnly.FromDateTime(dto.DateTime),
        string s when DateOnly.TryParse(s, Tr, DateTimeStyles.None, out var d) => d,
        string s when DateOnly.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) => d,
        string s when DateTime.TryParse(s, Tr, DateTimeStyles.None, out var dt) => DateOnly.FromDateTime(dt),
        string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) => DateOnly.FromDateTime(dt),
        _ => null
    };

    /// <summary>value, [from,to] aralığına düşüyor mu? İkisi de null ise true
    /// (filtre yok); value bir tarihe çevrilemezse false; from/to yalnız biri
    /// doluysa yalnız ona bakar.</summary>
    public static bool DateInRange(object? value, DateOnly? from, DateOnly? to)
    {
        // Both bounds are inclusive. When a bound is set, a value that cannot be read as a date is
        // filtered out.
        if (from == null && to == null) return true;
        var d = ToDate(value);
        if (d == null) return false;
        if (from != null && d < from) return false;
        if (to != null && d > to) return false;
        return true;
    }

    /// <summary>Tarih aralığı filtre başlığı/özeti için okunur metin: ikisi doluysa
    /// "01.01.2026 – 31.12.2026", yalnız from doluysa "... →", yalnız to doluysa
    /// "→ ...", ikisi de yoksa boş.</summary>
    public static string FormatDateRange(DateOnly? from, DateOnly? to)
    {
        string F(DateOnly d) => d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        if (from != null && to != null) return $"{F(from.Value)} – {F(to.Value)}";
        if (from != null) return $"{F(from.Value)} →";
        if (to != null) return $"→ {F(to.Value)}";
        return "";
    }

    /// <summary>Kolon filtrelerini uygular. <paramref name="colFilters"/>:
    /// kolon-anahtarı → aranan (boş/null atlanır, tam-metin 'içerir').</summary>
    public static List<T> Filter<T>(
        IReadOnlyList<T> items,
        IReadOnlyList<ColumnSpec<T>> cols,
        IReadOnlyDictionary<string, string>? colFilters,
        string? globalSearch,
        Func<T, string>? rowText = null,
        IReadOnlyList<SetColumn<T>>? setColumns = null,
        IReadOnlyDictionary<string, IReadOnlyCollection<string>>? setFilters = null,
        IReadOnlyList<DateColumn<T>>? dateColumns = null,
        IReadOnlyDictionary<string, (DateOnly? From, DateOnly? To)>? dateFilters = null)
    {
        IEnumerable<T> q = items;

        if (colFilters is { Count: > 0 })
        {
            // ToDictionary throws if two columns share a key.
            var byKey = cols.ToDictionary(c => c.Key, c => c.Value);
            foreach (var (key, raw) in colFilters)
            {
                // Blank filter texts are skipped, and so are keys with no matching column.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                if (!byKey.TryGetValue(key, out var acc)) continue;
                var nv = TrNorm(raw);
                // Each active filter adds another Where, so a row must match all of them. Nothing
                // runs until the ToList at the end.
                q = q.Where(r => TrNorm(GroupKeyOf(acc(r))).Contains(nv, StringComparison.Ordinal));
            }
        }

        // Küme filtresi: değeri seçili kümede (Ordinal eşleşme) olan satırlar
        // kalır; null küme ya da tanımsız kolon atlanır.
        if (setFilters is { Count: > 0 } && setColumns is { Count: > 0 })
        {
            var setsByKey = setColumns.ToDictionary(c => c.Key, c => c.Value);
            foreach (var (key, values) in setFilters)
            {
                if (values is null) continue;
                if (!setsByKey.TryGetValue(key, out var acc)) continue;
                // A HashSet that is passed in is used as it is, with its own comparer. Any other
                // collection is copied into an ordinal set.
                var set = values as HashSet<string>
                    ?? new HashSet<string>(values, StringComparer.Ordinal);
                // A null cell value matches only when the selected set contains the empty string.
                q = q.Where(r => set.Contains(acc(r) ?? ""));
            }
        }

        // Tarih aralığı filtresi: yalnız aktif aralıklar (From veya To'dan
        // biri dolu) uygulanır.
        if (dateFilters is { Count: > 0 } && dateColumns is { Count: > 0 })
        {
            var datesByKey = dateColumns.ToDictionary(c => c.Key, c => c.Value);
            foreach (var (key, range) in dateFilters)
            {
                var (from, to) = range;
                // A range with neither bound set is not a filter. A column filter keyed to a
                // nonexistent column is ignored.
                if (from == null && to == null) continue;
                if (!datesByKey.TryGetValue(key, out var acc)) continue;
                q = q.Where(r => DateInRange(acc(r), from, to));
            }
        }

        if (!string.IsNullOrWhiteSpace(globalSearch))
        {
            var nv = TrNorm(globalSearch);
            // By default, the row text is every column's display key joined with spaces, so a
            // search term can match across the boundary between two columns.
            var text = rowText ?? (r => string.Join(" ", cols.Select(c => GroupKeyOf(c.Value(r)))));
            q = q.Where(r => TrNorm(text(r)).Contains(nv, StringComparison.Ordinal));
        }
        return q.ToList();
    }

    /// <summary>Bir string kolonunda geçen BENZERSİZ değerler (Ordinal
    /// eşleştirmeli, OrdinalIgnoreCase sıralamalı) — "Değerlerden Seç"
    /// dropdown'u için ortak yardımcı.</summary>
    public static List<string> DistinctSetValues<T>(IReadOnlyList<T> items, Func<T, string?> value)
        => items.Select(r => value(r) ?? "")
            .Distinct(StringComparer.Ordinal)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Görsel listede seçili veri satırının sırasını bulan ortak
    /// yardımcı. Seçili satır yoksa -1 döner.</summary>
    public static int SelectedIndex<T>(IReadOnlyList<GridVisual<T>> visuals, Func<T, bool>? isSelected)
    {
        // With no selection predicate there is no selected row, and -1 is returned.
        if (isSelected == null) return -1;
        for (var i = 0; i < visuals.Count; i++)
        {
            var v = visuals[i];
            if (v.IsData && v.Row is not null && isSelected(v.Row)) return i;
        }
        return -1;
    }

    /// <summary>Çok seviyeli multi-sort. <paramref name="sorts"/>: (anahtar, azalan_mı)
    /// önem sırasında. Sayı/para kolonları sayısal, diğerleri metin
    /// (OrdinalIgnoreCase) olarak sıralanır; eşitlikte özgün sıra korunur.</summary>
    public static List<T> Sort<T>(IReadOnlyList<T> items, IReadOnlyList<ColumnSpec<T>> cols, IReadOnlyList<(string key, bool desc)> sorts)
    {
        // Even without sorting, a new list is returned, so callers never get the input list
        // itself.
        if (sorts.Count == 0) return items.ToList();
        var byKey = cols.ToDictionary(c => c.Key, c => c);
        var indexed = items.Select((item, idx) => (item, idx)).ToList();
        // List.Sort is not stable. The original index breaks ties at the end, so rows that are
        // equal on every sort key keep their input order.
        indexed.Sort((a, b) =>
        {
            foreach (var (key, desc) in sorts)
            {
                if (!byKey.TryGetValue(key, out var col)) continue;
                var cmp = Compare(col, a.item, b.item);
                // Descending only flips the sign of this key's result. Later keys and the index
                // tie-break are unaffected.
                if (cmp != 0) return desc ? -cmp : cmp;
            }
            return a.idx.CompareTo(b.idx); // kararlı: dokunulmadan önceki sıra
        });
        return indexed.Select(x => x.item).ToList();
    }

    private static int Compare<T>(ColumnSpec<T> col, T a, T b)
    {
        var va = col.Value(a);
        var vb = col.Value(b);
        if (col.Type is GridColType.Number or GridColType.Money)
        {
            var na = ToDecimal(va); var nb = ToDecimal(vb);
            if (na == null && nb == null) return 0;
            // A value that won't convert to a number sorts after numbers when ascending. Because
            // of the negation above, it sorts before them when descending.
            if (na == null) return 1;
            if (nb == null) return -1;
            return na.Value.CompareTo(nb.Value);
        }
        // Tarihler kronolojik; diğer türler: GroupKeyOf metni üzerinden.
        if (va is DateTime ta && vb is DateTime tb) return ta.CompareTo(tb);
        if (va is DateOnly oa && vb is DateOnly ob) return oa.CompareTo(ob);
        var sa = GroupKeyOf(va);
        var sb = GroupKeyOf(vb);
        return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Tüm satırlara aggregate uygular; aggregate kolonu yoksa null.</summary>
    public static Dictionary<string, decimal>? GrandTotal<T>(IReadOnlyList<T> rows, IReadOnlyList<ColumnSpec<T>> cols)
    {
        var aggCols = cols.Where(c => c.Aggregate != GridAggregate.None).ToList();
        if (aggCols.Count == 0) return null;
        var akum = new Dictionary<string, AggAkum>();
        foreach (var r in rows)
            foreach (var c in aggCols)
            {
                // A column seen for the first time starts from the default accumulator, which has
                // Var set to false.
                akum[c.Key] = (akum.TryGetValue(c.Key, out var a) ? a : default).Ekle(ToDecimal(c.Value(r)));
            }
        // An aggregate column with no convertible values still gets an entry; for Sum, Count and
        // Avg it is 0.
        return aggCols.ToDictionary(c => c.Key, c => (akum.TryGetValue(c.Key, out var a) ? a : default).Sonuc(c.Aggregate));
    }

    /// <summary>Düz (liste) gruplama. <paramref name="groupKeys"/>: gruplamanın
    /// sırayla yapılacağı kolon anahtarları. Çıktıda her grup: grup başlığı
    /// (satır sayısı + aggregate) → İÇERİĞİ (satırlar) → grup bitiş satırı
    /// (yalnız aggregate kolonu varsa) sırasında peşpeşe eklenir.</summary>
    public static GroupResult<T> Group<T>(
        IReadOnlyList<T> rows,
        IReadOnlyList<string> groupKeys,
        IReadOnlyList<ColumnSpec<T>> cols,
        ISet<string>? collapsed = null,
        bool showTotals = true)
    {
        var byKey = cols.ToDictionary(c => c.Key, c => c);
        var aggCols = showTotals ? cols.Where(c => c.Aggregate != GridAggregate.None).ToList() : new List<ColumnSpec<T>>();

        // 1) Sayım/akümülasyonu, TÜM satırlar tek pass'te her önek için anahtarlanır.
        var sayim = new Dictionary<string, int>();
        var akum = new Dictionary<string, Dictionary<string, AggAkum>>(); // path → (col → akum)
        // Bir satırın groupKeys sırasındaki değerleri (tanımsız kolon için boş).
        string[] KeysOf(T r) => groupKeys.Select(g => byKey.TryGetValue(g, out var c) ? GroupKeyOf(c.Value(r)) : "").ToArray();
        foreach (var r in rows)
        {
            var keys = KeysOf(r);
            for (int i = 0; i < groupKeys.Count; i++)
            {
                // Every prefix of the key list gets its own path. For keys ["A","B"] these are "A"
                // and "A¦B". A row therefore counts toward its group at every level.
                var path = string.Join(PathSep, keys.Take(i + 1));
                sayim[path] = sayim.TryGetValue(path, out var n) ? n + 1 : 1;
                // Counting still runs when there are no aggregate columns, because headers always
                // show the row count.
                if (aggCols.Count == 0) continue;
                if (!akum.TryGetValue(path, out var dict)) { dict = new Dictionary<string, AggAkum>(); akum[path] = dict; }
                foreach (var c in aggCols)
                {
                    dict[c.Key] = (dict.TryGetValue(c.Key, out var a) ? a : default).Ekle(ToDecimal(c.Value(r)));
                }
            }
        }

        // Grup başlık etiketi (ör. 'Tür: MALİ SEKTÖR') ve grubun Sonuc() hesabı.
        string LabelOf(string key, string val) =>
            (byKey.TryGetValue(key, out var c) ? c.Title ?? key : key) + ": " + (val.Length == 0 ? "(boş)" : val);
        Dictionary<string, decimal> AggregateOfPath(string path)
        {
            akum.TryGetValue(path, out var d);
            var sonuc = new Dictionary<string, decimal>();
            foreach (var c in aggCols)
                sonuc[c.Key] = (d != null && d.TryGetValue(c.Key, out var a) ? a : default).Sonuc(c.Aggregate);
            return sonuc;
        }

        // Her seviye için önek yolları.
        var pathsByLevel = new Dictionary<int, List<string>>();
        foreach (var path in sayim.Keys)
        {
            // The level is the number of separators, so "A" is level 0 and "A¦B" is level 1.
            var level = path.Split(PathSep).Length - 1;
            if (!pathsByLevel.TryGetValue(level, out var l)) pathsByLevel[level] = l = new List<string>();
            l.Add(path);
        }

        // 2) Çıktı akümülatörüne doldurma (önceki satırla sapma noktasından sonrasını kapatıp aç).
        var acc = new List<GridVisual<T>>();
        string[]? prev = null;
        foreach (var r in rows)
        {
            var keys = KeysOf(r);
            // Only the levels from the first differing key onward are closed and reopened. Groups
            // are therefore contiguous only if the rows arrive ordered by the group keys. If a
            // group's rows are split apart, its header appears again, but every copy shows the
            // full count taken from the first pass.
            int diverge = 0;
            if (prev is not null)
                while (diverge < keys.Length && prev[diverge] == keys[diverge]) diverge++;
            // Biten grupların bitiş satırları içten dışa doğru eklenir.
            if (prev is not null)
                for (int i = prev.Length - 1; i >= diverge; i--) EmitFooter(i);
            for (int i = diverge; i < keys.Length; i++)
            {
                var path = string.Join(PathSep, keys.Take(i + 1));
                acc.Add(new GridVisual<T>(true, false, i,
                    LabelOf(groupKeys[i], keys[i]),
                    sayim[path], path, default, AggregateOfPath(path)));
            }
            prev = keys;
            // A data row's path is its full key path, so the collapse filter can match it against
            // any ancestor path.
            acc.Add(new GridVisual<T>(false, false, 0, "", 0, string.Join(PathSep, keys), r));
        }
        // After the last row, every still-open level is closed, including level 0.
        if (prev is not null)
            for (int i = prev.Length - 1; i >= 0; i--)
                EmitFooter(i);

        void EmitFooter(int level)
        {
            // When showTotals is false, aggCols is empty, so no footers are written and header
            // aggregate dictionaries stay empty.
            if (aggCols.Count == 0) return;
            // This is called before prev is overwritten, so it describes the group that has just
            // ended.
            var path = string.Join(PathSep, prev!.Take(level + 1));
            // An empty group value is shown as "(boş)", the same way the header label shows it.
            var label = prev![level].Length == 0 ? "(boş)" : prev[level];
            acc.Add(new GridVisual<T>(false, true, level, label, 0, path, default, AggregateOfPath(path)));
        }

        // Katlanmış başlığın ALTINDAKİ HER ŞEY gizlenir.
        if (collapsed is { Count: > 0 })
            acc = acc.Where(v => !collapsed.Any(p => v.Header ? v.Path != p && v.Path.StartsWith(p + PathSep, StringComparison.Ordinal) : (v.Path == p || v.Path.StartsWith(p + PathSep, StringComparison.Ordinal)))).ToList();
        return new GroupResult<T>(acc, pathsByLevel);
    }

    /// <summary>Öz-ilişkili (üst düğümlü) ağacı <see cref="Group{T}"/> ile AYNI
    /// çıktı tipine çevirir. <paramref name="keyOf"/> satırın benzersiz kimliği,
    /// <paramref name="parentOf"/> üst düğüm kimliği (yoksa null, kökler),
    /// <paramref name="labelOf"/> bir düğüm kimliğinin ekranda gösterilecek metni
    /// (verilmezse kimliğin kendisi). Çocuğu olan düğüm başlık olur (altındaki
    /// tüm satırların sayısı ve aggregate'i ile), kendi satırı varsa hemen
    /// altına eklenir; çocuklar doğal sırayla dolaşılır.</summary>
    public static GroupResult<T> GroupTree<T>(
        IReadOnlyList<T> rows,
        Func<T, string> keyOf,
        Func<string, string?> parentOf,
        IReadOnlyList<ColumnSpec<T>> cols,
        Func<string, string>? labelOf = null,
        ISet<string>? collapsed = null,
        bool showTotals = true)
    {
        var aggCols = showTotals ? cols.Where(c => c.Aggregate != GridAggregate.None).ToList() : new List<ColumnSpec<T>>();
        var rowByKey = new Dictionary<string, T>();
        foreach (var r in rows) rowByKey[keyOf(r)] = r;

        // Ağaç: her satırın tüm ata zinciri kaydedilir; aynı düğüm iki kez
        // kaydedilmez.
        var childrenOf = new Dictionary<string, HashSet<string>>();
        var allKeys = new HashSet<string>();
        var roots = new HashSet<string>();
        void RegisterNode(string key)
        {
            // A key that is already registered returns at once. Each node is therefore linked to
            // its parent only once, even when many rows share ancestors.
            if (!allKeys.Add(key)) return;
            var p = parentOf(key);
            if (p is null) { roots.Add(key); return; }
            // The parent is registered before linking, so ancestors that have no row of their own
            // still become nodes and, in the end, roots.
            RegisterNode(p);
            if (!childrenOf.TryGetValue(p, out var set)) childrenOf[p] = set = new HashSet<string>();
            set.Add(key);
        }
        foreach (var r in rows) RegisterNode(keyOf(r));

        var sayim = new Dictionary<string, int>();                  // düğümün kendisi + altındaki satırlar
        var akum = new Dictionary<string, Dictionary<string, AggAkum>>();
        foreach (var r in rows)
        {
            string? key = keyOf(r);
            // Each row is added to itself and to every ancestor up the parent chain. For row C
            // with parent B, whose parent is A, the counts of A, B and C each grow by 1.
            while (key is not null)
            {
                sayim[key] = sayim.TryGetValue(key, out var c) ? c + 1 : 1;
                if (aggCols.Count > 0)
                {
                    if (!akum.TryGetValue(key, out var dict)) akum[key] = dict = new Dictionary<string, AggAkum>();
                    foreach (var col in aggCols)
                        dict[col.Key] = (dict.TryGetValue(col.Key, out var a) ? a : default).Ekle(ToDecimal(col.Value(r)));
                }
                key = parentOf(key);
            }
        }

        Dictionary<string, decimal> AggregateOf(string key)
        {
            akum.TryGetValue(key, out var d);
            var sonuc = new Dictionary<string, decimal>();
            foreach (var c in aggCols)
                sonuc[c.Key] = (d != null && d.TryGetValue(c.Key, out var a) ? a : default).Sonuc(c.Aggregate);
            return sonuc;
        }

        // Deterministik sıra: kardeşler doğal kıyasla sıralanır.
        var acc = new List<GridVisual<T>>();
        var pathsByLevel = new Dictionary<int, List<string>>();
        void WalkNode(string key, int level, string path)
        {
            // Children are stored in HashSets, whose order is not fixed, so they are sorted here
            // to make the output repeatable.
            var kids = childrenOf.TryGetValue(key, out var set) ? DogalSirala<T>(set) : null;
            if (kids is { Count: > 0 })
            {
                acc.Add(new GridVisual<T>(true, false, level,
                    labelOf is null ? key : labelOf(key),
                    sayim.TryGetValue(key, out var c) ? c : 0, path, default, AggregateOf(key)));
                if (!pathsByLevel.TryGetValue(level, out var lst)) pathsByLevel[level] = lst = new List<string>();
                lst.Add(path);
                // Başlığın kendi satırı da veri satırı olarak eklenir.
                if (rowByKey.TryGetValue(key, out var own))
                    acc.Add(new GridVisual<T>(false, false, 0, "", 0, path + PathSep + key, own));
                foreach (var kid in kids) WalkNode(kid, level + 1, path + PathSep + kid);
                // Bitiş satırı: düğümün toplamı, etiket olarak düğüm anahtarı.
                if (aggCols.Count > 0)
                    acc.Add(new GridVisual<T>(false, true, level,
                        key,
                        0, path, default, AggregateOf(key)));
            }
            else
            {
                // Yaprak: yalnız kendi veri satırı.
                acc.Add(new GridVisual<T>(false, false, 0, "", 0, path, rowByKey[key]));
            }
        }

        // Roots are walked in the same natural order as siblings, and each root's path starts as
        // its own key.
        foreach (var root in DogalSirala<T>(roots)) WalkNode(root, 0, root);

        // These are the same collapse rules as in flat grouping.
        if (collapsed is { Count: > 0 })
            acc = acc.Where(v => !collapsed.Any(p => v.Header ? v.Path != p && v.Path.StartsWith(p + PathSep, StringComparison.Ordinal) : (v.Path == p || v.Path.StartsWith(p + PathSep, StringComparison.Ordinal)))).ToList();
        return new GroupResult<T>(acc, pathsByLevel);
    }

    /// <summary>Doğal kıyas: rakam dizileri baştaki sıfırlar atılıp önce
    /// uzunluğa, sonra ordinal olarak; diğer karakterler ordinal kıyaslanır
    /// ("9" &lt; "10", "91066/A" &lt; "91066/AG").</summary>
    private static readonly IComparer<string> DogalKarsilastirici = Comparer<string>.Create((a, b) =>
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int sA = i, sB = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                var da = a[sA..i].TrimStart('0');
                var db = b[sB..j].TrimStart('0');
                // Digit runs are compared as text and never parsed, so long numbers cannot
                // overflow. Leading zeros are dropped first, so "007" (7, length 1) sorts before
                // "10" (length 2).
                if (da.Length != db.Length) return da.Length - db.Length;
                int c = string.CompareOrdinal(da, db);
                if (c != 0) return c;
            }
            else
            {
                if (a[i] != b[j]) return a[i].CompareTo(b[j]);
                i++; j++;
            }
        }
        // If one string is a prefix of the other, the one with fewer leftover characters sorts
        // first. For example, "91066/A" vs "91066/AG" gives 0 - 1, which is negative.
        return (a.Length - i) - (b.Length - j);
    });

    internal static List<string> DogalSirala<T>(IEnumerable<string> keys) =>
        keys.OrderBy(k => k, DogalKarsilastirici).ToList();

    /// <summary>Bir kolon tanımı: anahtar, değer üreteci, tür, aggregate.</summary>
    public sealed record ColumnSpec<T>(
        string Key,
        Func<T, object?> Value,
        GridColType Type = GridColType.Text,
        GridAggregate Aggregate = GridAggregate.None,
        string? Title = null);

    /// <summary>Düzleştirilmiş görsel satır: grup başlığı, içerik satırı veya grup bitişi.</summary>
    public sealed record GridVisual<T>(
        bool Header,
        bool Footer,
        int Level,
        string Label,
        int Count,
        string Path,
        T? Row,
        IReadOnlyDictionary<string, decimal>? Agg = null)
    {
        public bool IsData => !Header && !Footer;
    }

    /// <summary>Bir metin kolonunun "Değerlerden Seç" dropdown filtresinde
    /// kullanılan değer üreticisi (anahtar + değer üreteci — aynı
    /// ColumnSpec anahtarlarıyla eşleştirmek için).</summary>
    public sealed record SetColumn<T>(string Key, Func<T, string?> Value);

    /// <summary>Bir tarih kolonunun filtre/aralık üreticisi — aynı ColumnSpec
    /// anahtarlarıyla eşleşmek için. Value'nun döndürdüğü nesne <see cref="ToDate"/>
    /// tarafından DateOnly'a çevrilebilmeli (DateOnly/DateTime/DateTimeOffset/TR-InvariantCulture
    /// parse edilmiş string).</summary>
    public sealed record DateColumn<T>(string Key, Func<T, object?> Value);

    /// <summary>Bir satır bölgesine uygulanacak aggregate toplayıcı.</summary>
    public readonly struct AggAkum
    {
        public decimal Sum { get; init; }
        public int Count { get; init; }
        public decimal Min { get; init; }
        public decimal Max { get; init; }
        public bool Var { get; init; }

        /// <summary>Bir değeri toplayıcıya ekler (null → değişmez). Min/max
        /// ilk değerle başlar (<c>Var</c>), böylece 0 tabanı negatif aralıklarda
        /// yanlış sonuç vermez.</summary>
        public AggAkum Ekle(decimal? v) =>
            v is not { } x ? this : new AggAkum
            {
                Sum = Sum + x,
                Count = Count + 1,
                Min = !Var || x < Min ? x : Min,
                Max = !Var || x > Max ? x : Max,
                Var = true
            };
        public decimal Sonuc(GridAggregate f) => f switch
        {
            GridAggregate.Sum => Sum,
            GridAggregate.Count => Count,
            GridAggregate.Avg => Count > 0 ? Sum / Count : 0,
            GridAggregate.Min => Min,
            GridAggregate.Max => Max,
            _ => 0
        };
    }

    /// <summary>Düzleştirilmiş çıktı + seviyelere göre grup yolları.</summary>
    public sealed record GroupResult<T>(List<GridVisual<T>> Visuals, Dictionary<int, List<string>> PathsByLevel);
}
