namespace Erp.Ajan.Eposta;

/// <summary>Gönderilecek bir e-posta: alıcılar, konu, HTML gövde ve ekler.</summary>
public sealed record EpostaMesaji(
    IReadOnlyList<string> Alicilar,
    string Konu,
    string Html,
    IReadOnlyList<EpostaEki>? Ekler = null)
{
    public IReadOnlyList<EpostaEki> EklerVeyaBos => Ekler ?? [];
}

/// <summary>E-posta eki (ve çalışma arşivindeki dosya): ad, MIME türü, içerik.</summary>
public sealed record EpostaEki(string DosyaAdi, string IcerikTuru, byte[] Icerik);
