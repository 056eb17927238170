/*
 * Two modes, with UygulamaIci as both the zero value and the ErpOnayAyarlari default.
 */
namespace Erp.Onay.Istemci;

public enum OnayModu { UygulamaIci, LogoSurec }
