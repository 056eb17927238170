/*
 * Keeps named grid view templates for each screen code in an in-memory list, along with name
 * validation, a name-conflict exception and a store contract. Every store method first narrows the
 * list to entries whose screen code matches, so one screen never sees another screen's templates.
 * All writes run under one lock and rebuild records with `with`, because the records are
 * immutable. KaydetAsync and VarsayilanYapAsync clear a screen's default flag before setting it,
 * so at most one template per screen is the default. Ids come from a single counter shared by all
 * screens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Calsalor.Blazor;

/// <summary>
/// Tek bir grid görünüm şablonu. <see cref="DurumJson"/> alanı grid'in
/// çalışma anı durumunu tutan JSON'dur.
/// </summary>
public sealed record CalsalorGridSablon(
    long Id,
    string Ad,
    bool Varsayilan,
    string DurumJson,
    DateTimeOffset Guncellendi);

/// <summary>Aynı ekranda aynı ada sahip iki şablonu önlemek için atılır.</summary>
public sealed class CalsalorGridSablonAdCakismasi : InvalidOperationException
{
    /// <summary>
    /// The conflicting name is kept in Ad, so callers can show it without parsing the message.
    /// </summary>
    public CalsalorGridSablonAdCakismasi(string ad) : base($"«{ad}» adında bir görünüm zaten var.") => Ad = ad;

    public string Ad { get; }
}

/// <summary>
/// Görünüm şablon adı doğrulaması.
/// </summary>
public static class CalsalorGridSablonAdi
{
    /// <summary>
    /// The limit is checked against the trimmed length, so surrounding spaces do not count toward
    /// the 100 characters.
    /// </summary>
    public const int AzamiUzunluk = 100;

    /// <summary>Temizlenmiş adı döndürür; geçersizse null.</summary>
    public static string? Dogrula(string? ad)
    {
        // Trims first, so "  Rapor  " returns "Rapor". Null, "   " and a name longer than
        // AzamiUzunluk after trimming all return null.
        var t = ad?.Trim();
        return string.IsNullOrEmpty(t) || t.Length > AzamiUzunluk ? null : t;
    }
}

/// <summary>
/// Şablon deposunun sözleşmesi. Tüm metotlar ekrana göre kapsamlıdır; bir ekranın
/// şablonu başka ekranda görünmez.
/// </summary>
public interface ICalsalorGridSablonDeposu
{
    Task<IReadOnlyList<CalsalorGridSablon>> ListeleAsync(string ekranKodu, CancellationToken ct = default);

    /// <summary>Aynı ekranda aynı ada sahip şablon varsa yerinin üzerine yazar.</summary>
    Task<CalsalorGridSablon> KaydetAsync(
        string ekranKodu, string ad, string durumJson,
        bool varsayilan, CancellationToken ct = default);

    /// <summary>Yeni adı aynı ekrandaki başka bir şablonda zaten varsa atar.</summary>
    Task YenidenAdlandirAsync(string ekranKodu, long id, string yeniAd, CancellationToken ct = default);

    Task VarsayilanYapAsync(string ekranKodu, long? id, CancellationToken ct = default);
    Task SilAsync(string ekranKodu, long id, CancellationToken ct = default);
}

/// <summary>
/// <see cref="ICalsalorGridSablonDeposu"/>'nun şablonları yalnızca bellekte tutan uygulaması.
/// </summary>
public sealed class CalsalorBellekGridSablonDeposu : ICalsalorGridSablonDeposu
{
    /// <summary>
    /// Each entry pairs a screen code with its template, and the list is only read or changed while
    /// holding _kilit.
    /// </summary>
    private readonly List<(string Ekran, CalsalorGridSablon Sablon)> _kayitlar = [];
    private readonly object _kilit = new();
    /// <summary>
    /// Incremented only when KaydetAsync adds a new name and never reduced, so ids stay unique
    /// across all screens and are not reused after SilAsync.
    /// </summary>
    private long _sonId;

    public Task<IReadOnlyList<CalsalorGridSablon>> ListeleAsync(string ekranKodu, CancellationToken ct = default)
    {
        // The lock also covers ToList, so callers get a snapshot that later writes cannot change.
        // Names are sorted with Turkish culture rules, ignoring case.
        lock (_kilit)
            return Task.FromResult<IReadOnlyList<CalsalorGridSablon>>(
                _kayitlar.Where(x => x.Ekran == ekranKodu)
                  .Select(x => x.Sablon)
                  .OrderBy(s => s.Ad, StringComparer.Create(
                      System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true))
                  .ToList());
    }

    public Task<CalsalorGridSablon> KaydetAsync(
        string ekranKodu, string ad, string durumJson, bool varsayilan, CancellationToken ct = default)
    {
        // Validation runs before the lock and throws ArgumentException on a blank or too long
        // name, leaving the store untouched.
        var temiz = CalsalorGridSablonAdi.Dogrula(ad)
            ?? throw new ArgumentException("Geçersiz görünüm adı.", nameof(ad));

        lock (_kilit)
        {
            // Clearing runs before Bul, so an existing template with the same name also loses its
            // flag, but the new record sets it again from varsayilan.
            if (varsayilan) VarsayilaniKaldir(ekranKodu);

            var mevcut = Bul(ekranKodu, temiz);
            var kayit = new CalsalorGridSablon(
                Id: mevcut?.Id ?? ++_sonId,
                Ad: temiz,
                Varsayilan: varsayilan || mevcut is { Varsayilan: true },
                DurumJson: durumJson,
                Guncellendi: DateTimeOffset.Now);

            if (mevcut is not null)
            {
                // Replacing by index keeps the entry's position and Id, so an overwrite never adds
                // a second entry with the same name.
                var i = _kayitlar.FindIndex(x => x.Ekran == ekranKodu && x.Sablon.Id == mevcut.Id);
                _kayitlar[i] = (ekranKodu, kayit);
            }
            else _kayitlar.Add((ekranKodu, kayit));

            return Task.FromResult(kayit);
        }
    }

    public Task YenidenAdlandirAsync(string ekranKodu, long id, string yeniAd, CancellationToken ct = default)
    {
        var temiz = CalsalorGridSablonAdi.Dogrula(yeniAd)
            ?? throw new ArgumentException("Geçersiz görünüm adı.", nameof(yeniAd));

        lock (_kilit)
        {
            // Bul ignores case, so renaming a template to its own name in a different case is
            // allowed, while a name held by a different Id throws.
            var cakisan = Bul(ekranKodu, temiz);
            if (cakisan is not null && cakisan.Id != id)
                throw new CalsalorGridSablonAdCakismasi(temiz);

            var i = _kayitlar.FindIndex(x => x.Ekran == ekranKodu && x.Sablon.Id == id);
            // An unknown id changes nothing and raises no error, but the name-conflict check above
            // still runs first and can throw.
            if (i >= 0)
                _kayitlar[i] = (ekranKodu, _kayitlar[i].Sablon with { Ad = temiz, Guncellendi = DateTimeOffset.Now });
        }
        return Task.CompletedTask;
    }

    public Task VarsayilanYapAsync(string ekranKodu, long? id, CancellationToken ct = default)
    {
        lock (_kilit)
        {
            // All defaults of the screen are cleared first. A null or unknown id matches no entry,
            // so the call then leaves the screen without any default.
            VarsayilaniKaldir(ekranKodu);
            var i = _kayitlar.FindIndex(x => x.Ekran == ekranKodu && x.Sablon.Id == id);
            if (i >= 0) _kayitlar[i] = (ekranKodu, _kayitlar[i].Sablon with { Varsayilan = true });
        }
        return Task.CompletedTask;
    }

    public Task SilAsync(string ekranKodu, long id, CancellationToken ct = default)
    {
        // Removing an id that is not present does nothing.
        lock (_kilit) _kayitlar.RemoveAll(x => x.Ekran == ekranKodu && x.Sablon.Id == id);
        return Task.CompletedTask;
    }

    private CalsalorGridSablon? Bul(string ekran, string ad)
    {
        // Names match ordinally and ignoring case, and the first matching entry wins.
        var i = _kayitlar.FindIndex(x => x.Ekran == ekran
                                  && string.Equals(x.Sablon.Ad, ad, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? null : _kayitlar[i].Sablon;
    }

    private void VarsayilaniKaldir(string ekran)
    {
        // An index loop is used because each tuple must be replaced whole; entries of other
        // screens are skipped.
        for (var i = 0; i < _kayitlar.Count; i++)
            if (_kayitlar[i].Ekran == ekran && _kayitlar[i].Sablon.Varsayilan)
                _kayitlar[i] = (ekran, _kayitlar[i].Sablon with { Varsayilan = false });
    }
}
