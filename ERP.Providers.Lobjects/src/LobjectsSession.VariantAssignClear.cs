using ERP.Core.Contracts;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Configuration;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    /// <summary>
    /// Clears every characteristic assignment on one variant and posts it. Returns (lines before,
    /// lines after, error); -1 in both counts means the variant or collection could not be reached.
    /// </summary>
    private (int Before, int After, string? Error) ClearVariantAssigns(long variantRef)
    {
        dynamic? data = null;
        try
        {
            data = _unity.NewDataObject(DoVariant);
            if (!(bool)data.Read(variantRef))
                return (-1, -1, "Read: " + SafeGetLastError(_unity));

            dynamic? assigns = LobjectsDataAccess.TryGetSubLines(data, "VRNT_ASSIGNS", "CHARACTERISTICS", "CHAR_ASSIGNS");
            if (assigns is null)
                return (-1, -1, "VRNT_ASSIGNS koleksiyonu yok");

            int before = (int)assigns.Count;
            // Deletes from the last index down so removing a line never shifts the indexes still
            // to visit.
            for (int i = before - 1; i >= 0; i--)
            {
                // Tries DeleteLine first and falls back to Delete when that call throws.
                try { assigns.DeleteLine(i); }
                catch { assigns.Delete(i); }
            }
            int after = (int)assigns.Count;

            // Posts only when something was removed; an empty collection returns (0, 0, null)
            // without saving.
            if (before > 0 && !(bool)data.Post())
                return (before, after, "Post: " + ComCrudHelper.PostErrorDetail(data, _unity));

            return (before, after, null);
        }
        catch (Exception ex) { return (-1, -1, Ozet(ex)); }
        finally { Release(data); }
    }

    /// <summary>
    /// Best-effort delete: a missing record or any COM error is swallowed and nothing is reported.
    /// </summary>
    private void TryDeleteDataObject(int type, long logicalRef)
    {
        dynamic? data = null;
        try
        {
            data = _unity.NewDataObject(type);
            if ((bool)data.Read(logicalRef))
            {
                data.Delete();
                try { data.Post(); } catch { }
            }
        }
        catch { }
        finally { Release(data); }
    }

    private static void Skip(List<string> skipped, List<string> details, string field, string reason)
    {
        skipped.Add(field);
        details.Add(field + ": " + reason);
    }
}
