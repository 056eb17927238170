using System.Security.Claims;
using BorcTakip.App.Altyapi;
using BorcTakip.App.Islem;
using BorcTakip.App.Resources;
using BorcTakip.Core.Calisma;
using BorcTakip.Core.Tanimlar;
using Calsalor.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;

namespace BorcTakip.App.Components.Pages;

// Tanımlar ekranı. Liste (CalsalorGrid — arama · grupla · dışa aktar) + düzenleyici;
// satırdaki ikon butonları: Önizle · Çalıştır · Düzenle · (Yönetici) Kopyala · Sil.
// Önizle ve Çalıştır KapamaIslemci üzerinden yürür.
[Authorize]
public partial class Tanimlar : ComponentBase
{
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] IKapamaCalismaDeposu Calismalar { get; set; } = default!;
    [Inject] KapamaPaneli Panel { get; set; } = default!;
    [Inject] AuthenticationStateProvider Auth { get; set; } = default!;
    [Inject] TanimDeposu Depo { get; set; } = default!;
    [Inject] IStringLocalizer<AppStrings> L { get; set; } = default!;

    [CascadingParameter] CalsalorConfirm? Onay { get; set; }
    [CascadingParameter] CalsalorToast? Toast { get; set; }

    /// <summary>
    /// Null until the first load. A failed first load sets it to an empty list, and a later failure
    /// keeps the previous list while _hata holds the message.
    /// </summary>
    IReadOnlyList<TanimOzeti>? _liste;
    KapamaTanimi? _duzen;
    /// <summary>
    /// _acik and _yeni drive the editor: whether it is open, and whether it holds a new or an
    /// existing definition. _admin gates copy and delete, and _islem is true for Admin or Operator.
    /// </summary>
    bool _acik, _yeni, _admin, _islem;

    KapamaIslemci? Islemci;
    string? _kullanici;
    string? _hata;

    List<CalsalorColumn<TanimOzeti>> _kolonlar = new();

    protected override async Task OnInitializedAsync()
    {
        var auth = await Auth.GetAuthenticationStateAsync();
        _admin = auth.User.IsInRole("Admin");
        _kullanici = auth.User.Identity?.Name;
        _islem = _admin || auth.User.IsInRole("Operator");

        // Confirm and toast are passed as lambdas, so the processor reads the current cascading
        // values when it calls them. YukleAsync is handed over so the processor can reload the
        // list.
        Islemci = new KapamaIslemci(Panel, Calismalar, L, Nav, () => Onay, () => Toast,
            _kullanici, () => InvokeAsync(StateHasChanged), YukleAsync);

        Kolonlar();
        await YukleAsync();
    }

    async Task YukleAsync()
    {
        // A successful load clears any earlier error message.
        try { _liste = await Depo.ListeAsync(); _hata = null; }
        catch (Exception ex) { _liste ??= []; _hata = ex.Message; }
    }

    Task AcAsync(KapamaTanimi t) { _duzen = t; _yeni = false; _acik = true; return Task.CompletedTask; }
    Task YeniAsync() { _duzen = new KapamaTanimi(); _yeni = true; _acik = true; return Task.CompletedTask; }

    Task KopyalaAsync(KapamaTanimi t)
    {
        if (!_admin) return Task.CompletedTask;
        // The copy receives the names of all listed definitions, or no names if the list has not
        // loaded.
        _duzen = t.Kopya((_liste ?? []).Select(x => x.Tanim.Ad));
        _yeni = true; _acik = true;
        return Task.CompletedTask;
    }

    async Task SilAsync(KapamaTanimi t)
    {
        // Without a cascading confirm dialog, nothing is deleted and no message is shown.
        if (!_admin || Onay is null) return;
        if (!await Onay.AskAsync(string.Format(L["Tanimlar.SilSoru"].Value, t.Ad),
            L["Tanimlar.Sil"].Value, L["Tanimlar.Sil"].Value, L["Ortak.Vazgec"].Value, danger: true))
            return;
        try
        {
            // The list is reloaded only after a successful delete. A failure shows its message as
            // a toast and leaves the list as it is.
            await Depo.SilAsync(t.Id, _kullanici);
            Toast?.ShowSuccess(L["Tanimlar.Silindi"].Value);
            await YukleAsync();
        }
        catch (Exception ex) { Toast?.ShowError(ex.Message); }
    }

    async Task KaydedildiAsync()
    {
        Toast?.ShowSuccess(L["Ortak.Kaydedildi"].Value);
        await YukleAsync();
    }

    // ---- çalıştırma ----

    // Butonun devre dışı gerekçesi — null = etkin.
    string? CalistirNedeni()
    {
        // A missing role is reported before the busy state. While Islemci is still null, a role
        // holder sees the button as enabled.
        if (!_islem) return L["Neden.Rol"].Value;
        return Islemci?.Mesgul == true ? L["Panel.Mesgul"].Value : null;
    }

    /// <summary>
    /// Resource keys are built by appending the enum value's name to a fixed prefix.
    /// </summary>
    string TetikMetni(Tetikleme t) => L["Tanim.Tetik." + t].Value;
    string UygMetni(UygulamaKipi u) => L["Tanim.Uyg." + u].Value;
    string EvetHayir(bool b) => b ? L["Ortak.Evet"].Value : L["Ortak.Hayir"].Value;

    string CariOzeti(KapamaTanimi t)
    {
        // Tek and Joker both show the single code, with null shown as an empty string; any other
        // type shows the localized "all" text.
        var cari = t.CariKoduTipi switch
        {
            CariKoduTipi.Tek => t.CariKodu ?? "",
            CariKoduTipi.Aralik => $"{t.CariKodu} – {t.CariKoduBitis}",
            CariKoduTipi.Joker => t.CariKodu ?? "",
            _ => L["Tanim.CariTip.Hepsi"].Value,
        };
        // Counts active extra filters: one each for trade groups, authority codes and any date
        // bound, plus one per non-empty special-code entry. For example, groups, two filled
        // special codes and a start date give 4.
        int ek = (t.TicariIslemGruplari.Count > 0 ? 1 : 0) + (t.YetkiKodlari.Count > 0 ? 1 : 0)
            + t.OzelKodlar.Count(k => k.Value.Count > 0) + (t.TarihBaslangic is null && t.TarihBitis is null ? 0 : 1);
        // With no extra filters, only the customer summary is returned.
        return ek > 0 ? cari + " · " + string.Format(L["Tanimlar.Suzgec.Ek"].Value, ek) : cari;
    }
}
