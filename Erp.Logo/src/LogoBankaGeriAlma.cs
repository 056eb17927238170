/*
 * Immutable record bundling a LogoGeriAlmaSonucu, a text, and a string list.
 */
namespace Erp.Logo;

public sealed record LogoBankaGeriAlma(LogoGeriAlmaSonucu Sonuc,
                                       string Neden,
                                       IReadOnlyList<string> Denetimler);
