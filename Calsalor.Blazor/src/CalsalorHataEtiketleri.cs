/*
 * Holds the titles and messages for error pages, with Turkish defaults, and chooses the title,
 * message, icon class and tone by HTTP status code. Coz walks the Eslem table, which pairs each
 * localizer key with a setter. For each key it finds, it copies the current record with `with`, so
 * Varsayilan itself never changes. Anahtarlar exposes the same keys, taken from that table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Localization;

namespace Calsalor.Blazor;

/// <summary>
/// Hata sayfalarının metinleri. Varsayılan değerler Türkçedir; <see cref="Coz(IStringLocalizer)"/>
/// yerelleştiricide bulunan değerlerle bunların üzerine yazar.
/// </summary>
public sealed record CalsalorHataEtiketleri
{
    public string Baslik403 { get; init; } = "Erişim engellendi";
    public string Mesaj403 { get; init; } = "Bu sayfayı görüntüleme yetkiniz yok.";
    public string Baslik404 { get; init; } = "Sayfa bulunamadı";
    public string Mesaj404 { get; init; } = "Aradığınız sayfa taşınmış ya da hiç var olmamış olabilir.";
    public string Baslik500 { get; init; } = "Beklenmeyen bir hata oluştu";
    public string Mesaj500 { get; init; } = "İsteğiniz tamamlanamadı. Sorun sürerse hata kodunu destek ekibine iletin.";
    public string BaslikGenel { get; init; } = "Bir sorun oluştu";
    public string MesajGenel { get; init; } = "İstek işlenemedi.";
    public string Kimlik { get; init; } = "Hata kodu";
    public string AnaSayfa { get; init; } = "Ana sayfaya dön";

    /// <summary>Türkçe yedek değerler.</summary>
    public static CalsalorHataEtiketleri Varsayilan { get; } = new();

    /// <summary>
    /// 403, 404 and 500 have their own titles; any other code, such as 401 or 502, falls back to
    /// BaslikGenel.
    /// </summary>
    public string Baslik(int kod) => kod switch
    {
        403 => Baslik403,
        404 => Baslik404,
        500 => Baslik500,
        _ => BaslikGenel,
    };

    /// <summary>
    /// Uses the same code mapping as Baslik, with MesajGenel as the fallback.
    /// </summary>
    public string Mesaj(int kod) => kod switch
    {
        403 => Mesaj403,
        404 => Mesaj404,
        500 => Mesaj500,
        _ => MesajGenel,
    };

    /// <summary>
    /// Only 403 and 404 get their own icon class; 500 shares the fallback with every other code.
    /// </summary>
    public static string Ikon(int kod) => kod switch
    {
        403 => "bi-shield-lock",
        404 => "bi-signpost-split",
        _ => "bi-exclamation-octagon",
    };

    /// <summary>
    /// Any code from 500 upward, such as 503, gets "tehlike"; 404 or 403 gets "birincil".
    /// </summary>
    public static string Ton(int kod) => kod >= 500 ? "tehlike" : "birincil";

    /// <summary>
    /// Each key maps to exactly one property, so the order of the entries does not change the
    /// result of Coz. This field must stay declared above Anahtarlar, because static initializers
    /// run in text order and Anahtarlar reads it.
    /// </summary>
    private static readonly (string Anahtar, Func<CalsalorHataEtiketleri, string, CalsalorHataEtiketleri> Ata)[] Eslem =
    [
        ("Hata_403_Baslik", (e, v) => e with { Baslik403 = v }),
        ("Hata_403_Mesaj", (e, v) => e with { Mesaj403 = v }),
        ("Hata_404_Baslik", (e, v) => e with { Baslik404 = v }),
        ("Hata_404_Mesaj", (e, v) => e with { Mesaj404 = v }),
        ("Hata_500_Baslik", (e, v) => e with { Baslik500 = v }),
        ("Hata_500_Mesaj", (e, v) => e with { Mesaj500 = v }),
        ("Hata_Genel_Baslik", (e, v) => e with { BaslikGenel = v }),
        ("Hata_Genel_Mesaj", (e, v) => e with { MesajGenel = v }),
        ("Hata_Kimlik", (e, v) => e with { Kimlik = v }),
        ("Hata_AnaSayfa", (e, v) => e with { AnaSayfa = v }),
    ];

    /// <summary>
    /// Yerelleştiricide bulunan ve boş olmayan her değer, ilgili yedek değerin
    /// yerine geçer; bulunmayan anahtarlarda yedek değer kalır.
    /// </summary>
    public static CalsalorHataEtiketleri Coz(IStringLocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        // Starts from the shared defaults. Each assignment returns a new record, so Varsayilan is
        // not modified.
        var e = Varsayilan;
        foreach (var (anahtar, ata) in Eslem)
        {
            // A key is applied only when the resource exists and its value is not empty, so an
            // empty translation keeps the Turkish default.
            var d = localizer[anahtar];
            if (!d.ResourceNotFound && !string.IsNullOrEmpty(d.Value))
                e = ata(e, d.Value);
        }
        return e;
    }

    /// <summary>Bu sınıfın okuduğu bütün anahtarlar.</summary>
    public static IReadOnlyList<string> Anahtarlar { get; } = Eslem.Select(x => x.Anahtar).ToArray();
}
