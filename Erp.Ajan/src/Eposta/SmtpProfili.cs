using Erp.Ajan.Ayarlar;

namespace Erp.Ajan.Eposta;

/// <summary>Giden e-posta profili: SMTP sunucusu ya da klasöre yazma, gönderen bilgileri. Parola ayarlarda düz değil, <c>Smtp.Parola</c> sırrı olarak korunur.</summary>
public sealed record SmtpProfili(
    GonderimKipi Kip = GonderimKipi.Smtp,
    string Sunucu = "",
    int Port = 587,
    SmtpGuvenligi Guvenlik = SmtpGuvenligi.Otomatik,
    string KullaniciAdi = "",
    string Parola = "",
    string GonderenAd = "",
    string GonderenAdres = "",
    string KlasorYolu = "")
{
    public const string Anahtar = "Smtp.Profil";
    public const string ParolaAnahtari = "Smtp.Parola";

    /// <summary>Kayıtlı profili okur, parolayı sırdan çözer; gönderen adı boşsa ürün adı olur.</summary>
    public static async Task<SmtpProfili> OkuAsync(AjanAyarlari a, string urunAdi, CancellationToken ct = default)
    {
        var p = await a.NesneAsync<SmtpProfili>(Anahtar, ct) ?? new SmtpProfili();
        var sir = await a.SirAsync(ParolaAnahtari, ct);
        return p with
        {
            Parola = sir.Deger,
            GonderenAd = string.IsNullOrWhiteSpace(p.GonderenAd) ? urunAdi : p.GonderenAd,
        };
    }

    /// <summary>Profili parolasız yazar; parola doluysa sır olarak saklanır (boşsa kayıtlı parola korunur).</summary>
    public async Task YazAsync(AjanAyarlari a, CancellationToken ct = default)
    {
        await a.NesneYazAsync(Anahtar, this with { Parola = "" }, ct);
        await a.SirYazAsync(ParolaAnahtari, Parola, ct);
    }
}
