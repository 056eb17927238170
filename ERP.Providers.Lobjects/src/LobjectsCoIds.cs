namespace ERP.Providers.Lobjects;

/// <summary>
/// The COM identifiers of the Logo Unity server.
/// </summary>
internal static class LobjectsCoIds
{
    /// <summary>CLSID of the Unity Application dispatcher (CoCreateInstance'd by the COM client).</summary>
    public const string UnityApplicationClsId = "72DB412A-6BF5-4920-A002-2AAC679951DF";

    /// <summary>GUID of the LogoObjects type library UnityObjects2.tlb (a pinned reference fallback).</summary>
    public const string UnityObjectsTlbId = "51F6657D-9972-45FD-8D5D-98849802A9C9";
}
