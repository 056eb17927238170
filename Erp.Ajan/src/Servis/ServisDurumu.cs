/*
 * Lists the states a service can be in, including transitional ones.
 */
namespace Erp.Ajan.Servis;

/// <summary>
/// Yok comes first, so it is the enum's default value.
/// </summary>
public enum ServisDurumu { Yok, Calisiyor, Durdu, Baslatiliyor, Durduruluyor, Bilinmiyor }
