// SQL Server yerine geçen sunucunun uygulama kilitleri: sp_getapplock / sp_releaseapplock / APPLOCK_MODE,
// oturuma ya da işleme ait, gerçekten bekleten kilitler.
namespace SqlSunucu;

/// <summary>Veritabanı + kaynak adına göre tutulan uygulama kilitleri.</summary>
internal sealed class UygulamaKilitleri
{
    private sealed class Sahip { public int Oturum; public string Tur = ""; public string Mod = ""; public int Sayac; }

    private readonly object _k = new();
    private readonly Dictionary<string, List<Sahip>> _tablo = new(StringComparer.Ordinal);

    private static string Anahtar(string vt, string kaynak) => vt.ToLowerInvariant() + "|" + kaynak;

    private static string Ad(string mod) => mod.Trim().ToLowerInvariant() switch
    {
        "shared" => "Shared",
        "update" => "Update",
        "intentshared" => "IntentShared",
        "intentexclusive" => "IntentExclusive",
        "exclusive" => "Exclusive",
        _ => throw new SqlHatasi(50000, $"Invalid lock mode '{mod}'."),
    };

    private static bool Uyumlu(string x, string y) => (x, y) switch
    {
        ("Exclusive", _) or (_, "Exclusive") => false,
        ("IntentShared", _) or (_, "IntentShared") => true,
        ("Shared", "Shared") or ("Shared", "Update") or ("Update", "Shared") => true,
        ("IntentExclusive", "IntentExclusive") => true,
        _ => false,
    };

    /// <summary>0: hemen verildi, 1: bekleyerek verildi, -1: zaman aşımı.</summary>
    public int Al(string vt, string kaynak, string mod, int oturum, string tur, int zamanAsimiMs, Func<bool> kesildi)
    {
        mod = Ad(mod);
        var son = zamanAsimiMs < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(zamanAsimiMs);
        bool bekledi = false;
        lock (_k)
        {
            var anahtar = Anahtar(vt, kaynak);
            if (!_tablo.TryGetValue(anahtar, out var l)) _tablo[anahtar] = l = [];
            while (l.Any(s => s.Oturum != oturum && !Uyumlu(s.Mod, mod)))
            {
                var kalan = son == DateTime.MaxValue ? Timeout.InfiniteTimeSpan : son - DateTime.UtcNow;
                if (kalan != Timeout.InfiniteTimeSpan && kalan <= TimeSpan.Zero) return -1;
                // When the client cancels, this stub throws an error, while SQL Server's
                // sp_getapplock returns -2. The stub also never returns -3: it has no deadlock
                // detection, so a waiter sleeps until its timeout.
                if (kesildi()) throw new SqlHatasi(0, "İstemci isteği kesti.");
                bekledi = true;
                Monitor.Wait(_k, kalan);
            }
            var mevcut = l.FirstOrDefault(s => s.Oturum == oturum && s.Tur == tur && s.Mod == mod);
            if (mevcut is null) l.Add(new Sahip { Oturum = oturum, Tur = tur, Mod = mod, Sayac = 1 });
            else mevcut.Sayac++;
            return bekledi ? 1 : 0;
        }
    }

    /// <summary>Bekleyenleri uyandırır (kesilen istek beklemeyi bıraksın).</summary>
    public void Uyandir() { lock (_k) Monitor.PulseAll(_k); }

    /// <summary>0: bırakıldı, -999: bu sahip tutmuyordu.</summary>
    public int Birak(string vt, string kaynak, int oturum, string tur)
    {
        lock (_k)
        {
            if (!_tablo.TryGetValue(Anahtar(vt, kaynak), out var l)) return -999;
            var s = l.LastOrDefault(x => x.Oturum == oturum && x.Tur == tur);
            if (s is null) return -999;
            if (--s.Sayac == 0) l.Remove(s);
            Monitor.PulseAll(_k);
            return 0;
        }
    }

    /// <summary>Oturumun (sahip türüne göre) tuttuğu en güçlü kip, yoksa NoLock.</summary>
    public string Mod(string vt, string kaynak, int oturum, string tur)
    {
        lock (_k)
        {
            if (!_tablo.TryGetValue(Anahtar(vt, kaynak), out var l)) return "NoLock";
            var modlar = l.Where(s => s.Oturum == oturum && s.Tur == tur).Select(s => s.Mod).ToList();
            // Only a single held mode is reported, the first in this list. SQL Server's
            // APPLOCK_MODE can also report combined modes such as SharedIntentExclusive.
            foreach (var m in new[] { "Exclusive", "Update", "IntentExclusive", "Shared", "IntentShared" })
                if (modlar.Contains(m)) return m;
            return "NoLock";
        }
    }

    /// <summary>Oturumun kilitlerini bırakır (tur null ise hepsi).</summary>
    public void HepsiniBirak(int oturum, string? tur)
    {
        lock (_k)
        {
            foreach (var l in _tablo.Values) l.RemoveAll(s => s.Oturum == oturum && (tur is null || s.Tur == tur));
            Monitor.PulseAll(_k);
        }
    }
}
