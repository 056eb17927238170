/*
 * Checks that the lookup box does not write the user's own typing back into its input. A custom
 * renderer plays the browser's part: it renders the component as a root and dispatches an input
 * event that carries the field's current value. It then records every value attribute set by later
 * render batches, and the test asserts that this list stays empty.
 */
using Bunit;
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;
using Xunit;

namespace BorcTakip.Tests.CalsalorBlazor;

public class CalsalorLookupTests
{
    /// <summary>
    /// Tarayıcının gördüğü gibi çizer: olay kutunun o anki değeriyle (EventFieldInfo) gelir, kutuya geri
    /// yazılan her "value" kaydedilir. bUnit olayı bu bilgiyle göndermediği için burada elle yapılır.
    /// </summary>
    private sealed class TarayiciGibi(IServiceProvider sp) : Renderer(sp, NullLoggerFactory.Instance)
    {
        /// <summary>
        /// Collects value attributes from every SetAttribute edit in every batch, in arrival order.
        /// </summary>
        public List<object?> KutuyaYazilan { get; } = [];
        public override Dispatcher Dispatcher { get; } = Dispatcher.CreateDefault();
        /// <summary>
        /// Rethrowing makes any component exception fail the test instead of being swallowed by the
        /// renderer.
        /// </summary>
        protected override void HandleException(Exception exception) => throw exception;

        protected override Task UpdateDisplayAsync(in RenderBatch batch)
        {
            // Each edit points into the batch's reference-frame array by index; only attribute
            // frames named value are kept.
            for (var i = 0; i < batch.UpdatedComponents.Count; i++)
                foreach (var d in batch.UpdatedComponents.Array[i].Edits)
                    if (d.Type == RenderTreeEditType.SetAttribute && batch.ReferenceFrames.Array[d.ReferenceFrameIndex] is { AttributeName: "value" } f)
                        KutuyaYazilan.Add(f.AttributeValue);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Everything runs on the renderer's dispatcher, which the rendering and event-dispatch
        /// calls require.
        /// </summary>
        public Task YazAsync(IComponent c, ParameterView p, string metin) => Dispatcher.InvokeAsync(async () =>
        {
            var id = AssignRootComponentId(c);
            await RenderRootComponentAsync(id, p);
            var f = GetCurrentRenderTreeFrames(id);
            // Takes the handler id of the first oninput attribute among the rendered frames.
            var oninput = f.Array.Take(f.Count).First(x => x.AttributeName == "oninput").AttributeEventHandlerId;
            // EventFieldInfo tells the renderer the field already holds this text, as a browser
            // event would.
            await DispatchEventAsync(oninput, new EventFieldInfo { ComponentId = id, FieldValue = metin }, new ChangeEventArgs { Value = metin });
        });
    }

    [Fact]
    public async Task Yazilan_metin_kutuya_geri_yazilmaz_sonraki_tuslar_kaybolmaz()
    {
        // The lookup needs an IJSRuntime, and the loose bUnit runtime answers any call with
        // defaults.
        var sp = new ServiceCollection().AddSingleton<IJSRuntime>(new BunitJSInterop { Mode = JSRuntimeMode.Loose }.JSRuntime).BuildServiceProvider();
        var r = new TarayiciGibi(sp);
        string[] liste = ["Bereket Gıda", "Çelik Yapı"];
        // Case-insensitive substring search over a fixed list that completes synchronously.
        Func<string, CancellationToken, Task<IReadOnlyList<string>>> ara =
            (m, _) => Task.FromResult<IReadOnlyList<string>>(liste.Where(x => x.Contains(m ?? "", StringComparison.OrdinalIgnoreCase)).ToList());

        // A zero delay lets the search run at once, with no debounce wait.
        await r.YazAsync(new CalsalorLookup<string, string>(), ParameterView.FromDictionary(new Dictionary<string, object?>
        {
            ["OnSearch"] = ara, ["SearchDelayMs"] = 0, ["KeyOf"] = (Func<string, string>)(x => x), ["TextOf"] = (Func<string, string>)(x => x),
            ["Columns"] = new List<CalsalorColumn<string>>(),
        }), "b");

        // Kutu tarayıcıda zaten "b"; aynı metni geri yazmak, o arada basılan tuşları silerdi ("bere" -> "bre").
        Assert.Empty(r.KutuyaYazilan);
    }
}
