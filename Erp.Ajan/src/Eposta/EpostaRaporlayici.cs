/*
 * Builds and sends the e-mail report for one job run. GonderAsync stops early, returning (null,
 * null), when the result or the job's e-mail setting rules out sending, and returns LisansYok when
 * a configured e-mail module is not licensed. Otherwise it resolves recipients from the stored
 * groups and builds the subject through Konu and the body and attachments from the result. It then
 * sends with the stored SMTP profile and records the outcome in the log book. Both the status and
 * any error message go back to the caller.
 */
using System.Globalization;
using System.Text;
using Erp.Ajan.Ayarlar;
using Erp.Ajan.Calisma;
using Erp.Ajan.Isler;
using Erp.Ajan.Kontrol;
using Erp.Ajan.Lisans;
using Erp.Ajan.Zamanlama;
using Microsoft.Extensions.Logging;

namespace Erp.Ajan.Eposta;

/// <summary>Bir çalışmanın e-posta raporu: işin e-posta ayarına göre alıcıları gruplardan toplar, konuyu şablondan kurar, HTML/Excel eklerini ekler, gönderir ve deftere yazar.</summary>
public sealed class EpostaRaporlayici(AjanAyarlari ayarlar, IEpostaGonderici gonderici, IEpostaDefteri defter,
    AjanSecenekleri secenekler, IAjanLisans lisans, ILogger<EpostaRaporlayici> log)
{
    public const string Gonderildi = "Gonderildi", Hata = "Hata", AliciYok = "AliciYok", LisansYok = "LisansYok";

    /// <summary>Raporu gönderir; e-posta istenmiyorsa (kapalı, iş göndermeyi kapattı, yalnız sorunda ve sorun yok) (null, null) döner, aksi halde e-posta durumu ve hatası.</summary>
    public async Task<(string? Durum, string? Hata)> GonderAsync(IAjanIsi isi, CalismaKaydi kayit, IsSonucu sonuc, CancellationToken ct = default)
    {
        // When the result sets this flag, the method returns before it reads any setting, so the
        // log book gets no entry.
        if (sonuc.EpostaGonderme) return (null, null);
        var ayar = await ayarlar.NesneAsync<EpostaAyari>(IsAyarAnahtarlari.Eposta(isi.Kod), ct);
        if (ayar is not { Aktif: true }) return (null, null);
        // Only successful and skipped runs are filtered out here, so Uyari and Hata runs still
        // send when YalnizSorunda is on.
        if (ayar.YalnizSorunda && sonuc.Durum is IsDurumu.Basarili or IsDurumu.Atlandi) return (null, null);
        // The licence check is made only when a module name is configured; a blank name means no
        // module is required.
        if (!string.IsNullOrWhiteSpace(secenekler.EpostaModulu) && !await lisans.ModulAcikAsync(secenekler.EpostaModulu, ct))
            return (LisansYok, "E-posta modülü lisanslı değil: " + secenekler.EpostaModulu);

        // İşin kendi grupları (ör. tanımdakiler) varsa onlar, yoksa iş ayarındakiler.
        var kodlar = sonuc.EpostaGruplari is { Count: > 0 } g ? g : ayar.GruplarVeyaBos;
        // Group codes match without regard to case, and the merged addresses are deduplicated the
        // same way, keeping the first spelling. For example, groups A {x@a, Y@b} and B {y@b} give
        // x@a and Y@b.
        var gruplar = await AliciGrubu.OkuAsync(ayarlar, ct);
        var alicilar = gruplar.Where(x => kodlar.Contains(x.Kod, StringComparer.OrdinalIgnoreCase))
            .SelectMany(x => x.Adresler).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With no recipients, nothing is sent and nothing is written to the log book; only the
        // status comes back.
        if (alicilar.Count == 0) return (AliciYok, null);

        var konu = Konu(ayar.KonuSablonu, isi, kayit, sonuc);
        List<EpostaEki> ekler = [];
        if (ayar.HtmlEk && sonuc.RaporHtml is { Length: > 0 } rh)
            ekler.Add(new EpostaEki("rapor.html", "text/html", Encoding.UTF8.GetBytes(rh)));
        // Every attachment the job produced is added, whatever its type, when the Excel flag is
        // on.
        if (ayar.ExcelEk) ekler.AddRange(sonuc.EklerVeyaBos);
        // The body uses EpostaHtml, then RaporHtml, then the HTML-encoded summary as one
        // paragraph. The checks table is always appended.
        var govde = (sonuc.EpostaHtml ?? sonuc.RaporHtml ?? $"<p>{AjanHtml.E(sonuc.Ozet)}</p>")
                    + KontrolRaporu.Html(sonuc.KontrollerVeyaBos, "Kontroller");

        string durum = Gonderildi; string? hata = null;
        try
        {
            // The profile is read inside the try, so a failure to load it is also recorded as
            // Hata.
            var profil = await SmtpProfili.OkuAsync(ayarlar, secenekler.UrunAdi, ct);
            await gonderici.GonderAsync(new EpostaMesaji(alicilar, konu, govde, ekler), profil, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            log.LogWarning(e, "{Is} raporu gönderilemedi", isi.Kod);
            (durum, hata) = (Hata, e.Message);
        }
        // Success and failure are both recorded, with the recipients joined by "; ". A
        // cancellation skips this line because it propagates past the catch.
        await defter.YazAsync(kayit.Id, string.Join("; ", alicilar), konu, durum, hata, ct);
        return (durum, hata);
    }

    /// <summary>Şablondaki <c>{urun} {is} {durum} {ozet} {tarih} {saat}</c> ve işin değerleri (<c>{ad}</c>) yerine konur.</summary>
    internal string Konu(string? sablon, IAjanIsi isi, CalismaKaydi kayit, IsSonucu sonuc)
    {
        var yerel = kayit.Baslangic.ToLocalTime();
        // The job's own values seed the map, and the fixed keys assigned after them overwrite any
        // value with the same name, compared without regard to case.
        var d = new Dictionary<string, string>(sonuc.DegerlerVeyaBos, StringComparer.OrdinalIgnoreCase)
        {
            ["urun"] = secenekler.UrunAdi, ["is"] = isi.Ad, ["durum"] = DurumMetni(sonuc.Durum), ["ozet"] = sonuc.Ozet,
            ["tarih"] = yerel.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            ["saat"] = yerel.ToString("HH:mm", CultureInfo.InvariantCulture),
        };
        var konu = string.IsNullOrWhiteSpace(sablon) ? EpostaAyari.VarsayilanKonu : sablon;
        // Placeholders are replaced without regard to case. For example, "{urun} - {is}: {durum}"
        // for a job named Stok with status Uyari becomes "<product> - Stok: Uyarı".
        foreach (var (k, v) in d) konu = konu.Replace("{" + k + "}", v, StringComparison.OrdinalIgnoreCase);
        // Konu tek satır olmalı.
        return konu.ReplaceLineEndings(" ").Trim();
    }

    /// <summary>
    /// Any status other than the three listed, including Atlandi, is shown as "Atlandı".
    /// </summary>
    private static string DurumMetni(IsDurumu d) => d switch
    {
        IsDurumu.Basarili => "Başarılı", IsDurumu.Uyari => "Uyarı", IsDurumu.Hata => "Hata", _ => "Atlandı",
    };
}
