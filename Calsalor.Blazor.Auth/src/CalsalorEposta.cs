namespace Calsalor.Blazor.Auth;

/// <summary>Taşıyıcı bağımsız e-posta: alıcı, konu, HTML ve düz metin gövde.</summary>
public sealed record CalsalorEposta(string Alici, string Konu, string HtmlGovde, string MetinGovde);
