/*
 * Renders the confirm dialog and toast components with bUnit. AskAsync returns a task that stays
 * pending until a button or key answers it, so the tests start it on the renderer's dispatcher,
 * act on the markup and then await the stored task. The gate helper and the toast are checked for
 * the case with no dialog and for timed removal.
 */
using Bunit;
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components.Web;
using Xunit;

namespace BorcTakip.Tests.CalsalorBlazor;

public class CalsalorOnayToastTests : BunitContext
{
    public CalsalorOnayToastTests() => JSInterop.Mode = JSRuntimeMode.Loose;

    [Fact]
    public async Task Onay_evet_true_vazgec_ve_esc_false_doner_tehlikede_enter_onaylamaz()
    {
        var c = Render<CalsalorConfirm>(p => p.Add(x => x.L_Yes, "Evet"));
        Assert.Empty(c.FindAll(".calsalor-confirm"));

        Task<bool> soru = null!;
        // Started inside InvokeAsync so the dialog re-renders on the dispatcher; the pending task
        // is kept in the outer variable for later awaiting.
        void Sor(string m, bool tehlike = false) => c.InvokeAsync(() => { soru = c.Instance.AskAsync(m, danger: tehlike); });
        Sor("Silinsin mi?");
        Assert.Contains("Silinsin mi?", c.Find(".calsalor-confirm__mesaj").TextContent);
        c.Find("[data-calsalor-evet]").Click();
        Assert.True(await soru);
        Assert.Empty(c.FindAll(".calsalor-confirm"));

        Sor("Tekrar?");
        // Escape on the dialog answers false and closes it.
        c.Find(".calsalor-confirm").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        Assert.False(await soru);

        Sor("Kalıcı sil?", true);
        Assert.Contains("btn-danger", c.Find("[data-calsalor-evet]").ClassName);
        // For a dangerous question Enter is ignored and the task stays pending until cancel is
        // clicked.
        c.Find(".calsalor-confirm").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        Assert.False(soru.IsCompleted);
        c.Find("[data-calsalor-vazgec]").Click();
        Assert.False(await soru);
    }

    [Fact]
    public async Task Onay_kapisi_pencere_yokken_uyari_gosterir_ve_false_doner()
    {
        var t = Render<CalsalorToast>();
        // With a null dialog the gate shows the not-ready text as an error toast and answers
        // false.
        var sonuc = await t.InvokeAsync(() => CalsalorOnayKapisi.AskAsync(null, t.Instance, "Sil?", hazirDegilMesaji: "Hazır değil"));
        Assert.False(sonuc);
        t.WaitForAssertion(() => Assert.Equal("Hazır değil", t.Find(".calsalor-toast--error").TextContent));
    }

    [Fact]
    public void Toast_turune_gore_cizilir_kapat_ve_sure_dolunca_kalkar()
    {
        var t = Render<CalsalorToast>(p => p.Add(x => x.L_Close, "Kapat"));
        t.InvokeAsync(() => t.Instance.ShowSuccess("Kaydedildi"));
        // The info toast lives 50 ms while the success toast keeps its default duration, so after
        // the wait only one remains, and its close button then removes it.
        t.InvokeAsync(() => t.Instance.Show("Bekleyin", CalsalorToastKind.Info, 50));
        t.WaitForAssertion(() => Assert.Equal(2, t.FindAll(".calsalor-toast").Count));
        Assert.Contains("calsalor-toast--success", t.FindAll(".calsalor-toast")[0].ClassName);

        t.WaitForAssertion(() => Assert.Single(t.FindAll(".calsalor-toast")), TimeSpan.FromSeconds(2));
        t.Find(".calsalor-toast button[aria-label=Kapat]").Click();
        Assert.Empty(t.FindAll(".calsalor-toast"));
    }
}
