using Markdig;

namespace BorcTakip.App.Altyapi;

/// <summary>Sürüm notları: derlemeye gömülü <c>Resources/SurumNotlari.md</c> ve HTML'e çevirisi.</summary>
public static class SurumNotlari
{
    private static readonly MarkdownPipeline Boru = new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml().Build();

    /// <summary>Gömülü notların markdown metni; kaynak yoksa boş.</summary>
    public static string Markdown()
    {
        using var akis = typeof(SurumNotlari).Assembly.GetManifestResourceStream("BorcTakip.App.SurumNotlari.md");
        if (akis is null) return "";
        using var okuyucu = new StreamReader(akis);
        return okuyucu.ReadToEnd();
    }

    /// <summary>Markdown'ı HTML'e çevirir; metindeki ham HTML yazılmaz.</summary>
    public static string Html(string md) => Markdig.Markdown.ToHtml(md ?? "", Boru);
}
