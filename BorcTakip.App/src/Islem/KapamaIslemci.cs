/*
 * Runs closing-definition actions from the UI (preview, run, approve, undo and reject) through
 * KapamaPaneli. It asks for confirmation where needed, then reports the outcome either as a toast
 * or by opening the resulting run. Every action except reject goes through Calistir. Calistir sets
 * Aktif, calls degisti so the page can redraw its disabled buttons, and clears Aktif again in
 * finally. Mesgul blocks a second action while one is running here or the panel reports a run.
 */
using BorcTakip.App.Altyapi;
using BorcTakip.App.Resources;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Tanimlar;
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace BorcTakip.App.Islem;

/// <summary>
/// Sayfalar arasındaki ortak davranış: panelin eş zamanlı bir çalıştırmaya izin
/// vermemesine ek olarak bir sonuca birden fazla tıklama mümkün olmasın diye UI
/// tarafında da engel koyuyoruz.
/// </summary>
public sealed class KapamaIslemci(
    KapamaPaneli panel,
    IKapamaCalismaDeposu depo,
    IStringLocalizer<AppStrings> L,
    NavigationManager nav,
    Func<CalsalorConfirm?> onay,
    Func<CalsalorToast?> toast,
    string kullanici,
    Func<Task> degisti,
    Func<Task> yenile)
{
    /// <summary>Çalışan işlem — düğmelerin devre dışı kalması için hangisi olduğu.</summary>
    public string? Aktif { get; private set; }

    /// <summary>
    /// True while this instance has an action in flight or the panel is running, so each entry
    /// point returns early.
    /// </summary>
    public bool Mesgul => Aktif is not null || panel.Calisiyor;

    /// <summary>Logo'ya hiçbir şey yazmadan kaçının olacağını döndürür.</summary>
    public Task OnizleAsync(KapamaTanimi t)
        => Calistir($"onizle:{t.Id}",
            new Dictionary<string, string> { ["tanim"] = t.Id.ToString(), ["kip"] = "rapor" },
            git: true);

    /// <summary>
    /// Aradaki onay adımı kasıtlı: çift tıklama ya da yanlış menü öğesiyle bir
    /// tanım doğrudan uygulanamamalı.
    /// </summary>
    public async Task CalistirTanimAsync(KapamaTanimi t)
    {
        if (Mesgul) return;

        // Only definitions set to close directly need confirmation. If no dialog is available
        // (onay returns null) or the user cancels, nothing runs.
        if (t.Uygulama == UygulamaKipi.DogrudanKapat
            && !(onay() is { } o && await o.AskAsync(string.Format(L["Islem.DogrudanSoru"].Value, t.Ad, t.Firma, t.Donem),
            L["Islem.DogrudanBaslik"].Value, L["Tanimlar.Calistir"].Value, L["Ortak.Vazgec"].Value)))
            return;

        await Calistir($"calistir:{t.Id}", new Dictionary<string, string> { ["tanim"] = t.Id.ToString() });
    }

    public async Task OnaylaAsync(KapamaCalismasi c)
    {
        if (Mesgul) return;

        var soru = string.Format(L["Islem.OnaySoru"].Value,
            c.TanimAdi, c.Firma, c.Donem, c.CariSayisi,
            CalismaGosterim.Para(c.KapanacakToplam))
            + "\n\n" + L["Islem.SorumlulukIbaresi"].Value;

        // The dialog title text is also used as the confirm button label.
        if (!(onay() is { } o && await o.AskAsync(soru, L["Islem.OnayBaslik"].Value, L["Islem.OnayBaslik"].Value,
            L["Ortak.Vazgec"].Value)))
            return;

        await Calistir($"onay:{c.Id}", new Dictionary<string, string> { ["onay"] = c.Id.ToString() });
    }

    public async Task GeriAlAsync(KapamaCalismasi c)
    {
        if (Mesgul) return;

        var soru = string.Format(L["Islem.GeriAlSoru"].Value, c.TanimAdi, c.Firma, c.Donem)
                   + "\n\nGeri alma tutarları ve satırları eski hâline döndürür; Logo kapama tarihini (MATCHDATE) ve geçmiş (HISTORY) kaydını silmez. Bölünüp birleşen satırların Logo ref numarası değişebilir.";

        if (!(onay() is { } o && await o.AskAsync(soru, L["Islem.GeriAlBaslik"].Value, L["Islem.GeriAl"].Value,
            L["Ortak.Vazgec"].Value)))
            return;

        // git is false, so an undo stays on the current page and shows a toast instead of opening
        // the run.
        await Calistir($"geriAl:{c.Id}",
            new Dictionary<string, string> { ["geriAl"] = c.Id.ToString() }, git: false);
    }

    /// <summary>
    /// Unlike the other actions, rejecting skips the Mesgul check and Calistir, and reports its
    /// result as a bool.
    /// </summary>
    public async Task<bool> ReddetAsync(KapamaCalismasi c, string neden)
    {
        try
        {
            var ok = await panel.ReddetAsync(c.Id, kullanici, neden);
            if (ok) toast()?.ShowSuccess(L["Islem.Reddedildi"].Value);
            else toast()?.ShowWarning(L["Islem.RedYapilamadi"].Value);

            // Red sonrası liste yenilenmeli
            await yenile();
            return ok;
        }
        catch (Exception ex)
        {
            toast()?.ShowError(ex.Message);
            return false;
        }
    }

    private async Task Calistir(string anahtar, Dictionary<string, string> p, bool git = true)
    {
        if (Mesgul) return;

        // Aktif is set before the first await, so a repeated click arriving meanwhile already sees
        // Mesgul as true.
        Aktif = anahtar;
        await degisti();
        try
        {
            var s = await panel.CalistirAsync(p, kullanici);

            if (s.Mesgul)
            {
                toast()?.ShowWarning(L["Panel.Mesgul"].Value);
                return;
            }

            // Navigation happens only when a run id came back and that run can still be loaded.
            // Otherwise the result falls through to a toast.
            if (git && s.CalismaId is { } id && await depo.GetirAsync(id) is not null)
            {
                nav.NavigateTo($"calismalar/{id}");
                return;
            }

            // Error text takes priority over the summary; with Hata empty and Ozet null, the
            // message is empty. Durum "Hata" shows an error, "Uyari" or "Atlandi" a warning, and
            // anything else a success.
            var metin = string.IsNullOrWhiteSpace(s.Hata) ? s.Ozet ?? "" : s.Hata;
            if (s.Durum == "Hata") toast()?.ShowError(metin);
            else if (s.Durum is "Uyari" or "Atlandi") toast()?.ShowWarning(metin);
            else toast()?.ShowSuccess(metin);
            await yenile();
        }
        catch (Exception ex)
        {
            toast()?.ShowError(ex.Message);
        }
        finally
        {
            Aktif = null;
            await degisti();
        }
    }
}
