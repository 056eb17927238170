using System.Net.Mail;
using Erp.Ajan.Ayarlar;

namespace Erp.Ajan.Eposta;

/// <summary>Adlandırılmış alıcı grubu; işler e-posta raporlarını grup koduyla gönderir. Hepsi <c>Eposta.Gruplar</c> anahtarında JSON.</summary>
public sealed record AliciGrubu(string Kod, string Ad, IReadOnlyList<string> Adresler)
{
    public const string Anahtar = "Eposta.Gruplar";

    public static async Task<IReadOnlyList<AliciGrubu>> OkuAsync(AjanAyarlari a, CancellationToken ct = default) =>
        await a.NesneAsync<List<AliciGrubu>>(Anahtar, ct) ?? [];

    public static Task YazAsync(AjanAyarlari a, IEnumerable<AliciGrubu> gruplar, CancellationToken ct = default) =>
        a.NesneYazAsync(Anahtar, gruplar.ToList(), ct);

    /// <summary>Serbest metindeki adresleri (<c>;</c>, <c>,</c>, boşluk ya da satır sonuyla ayrılmış) ayırır: geçerliler (tekrarsız, büyük/küçük harf duyarsız) ve geçersizler.</summary>
    public static (IReadOnlyList<string> Gecerli, IReadOnlyList<string> Gecersiz) Ayristir(string? metin)
    {
        List<string> gecerli = [], gecersiz = [];
        foreach (var p in (metin ?? "").Split([';', ',', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Yalnız çıplak adres kabul edilir ("Ad <adres>" değil); alan adında nokta aranır.
            var gecerliMi = MailAddress.TryCreate(p, out var a) && a.Address == p && a.Host.Contains('.');
            var hedef = gecerliMi ? gecerli : gecersiz;
            if (!hedef.Contains(p, StringComparer.OrdinalIgnoreCase)) hedef.Add(p);
        }
        return (gecerli, gecersiz);
    }
}
