namespace Erp.Licensing.Client.Blazor;

/// <summary>
/// Lisans ekranları ve uyarı bileşenleri için yerelleştirme işaretçisi:
/// çeviriler bu türe bağlı kaynaklardan gelir.
/// </summary>
public sealed class LisansStrings
{
}
