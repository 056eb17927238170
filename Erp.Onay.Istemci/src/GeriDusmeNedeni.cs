/*
 * Enumeration of five GeriDusmeNedeni values, with Yok as the default zero value.
 */
namespace Erp.Onay.Istemci;

public enum GeriDusmeNedeni { Yok, YapilandirmaEksik, Erisilemiyor, Yetkisiz, IstekHatasi }
