namespace Erp.Onay.Istemci;

/// <summary>
/// Bir adım için atanan kişi.
/// </summary>
public sealed record SurecAtanan(string KullaniciAdi, string AdSoyad);
