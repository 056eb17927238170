/*
 * Declares the service states, from absent through running to unknown.
 */
namespace Erp.Ajan.Servis;

public enum ServisDurumu { Yok, Durdu, Calisiyor, Baslatiliyor, Durduruluyor, Bilinmiyor }
