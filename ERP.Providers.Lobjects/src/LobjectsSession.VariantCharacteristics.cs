/*
 * Writes an item's variant characteristics onto a write context. Pairs from every variant are
 * first merged into one ordered group per characteristic. The item is then flagged configurable,
 * and each group becomes a CHARACTERISTICS line with a nested VALUES line per value. Missing
 * sub-line collections are noted in skipped rather than stopping the write.
 */
using System.Collections.Concurrent;
using ERP.Core.Contracts;
using ERP.Providers.Lobjects.Mapping;
using Microsoft.Extensions.Logging;

namespace ERP.Providers.Lobjects;

internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    /// <summary>
    /// Writes the variant characteristic lines on a BO write context. No-op when the
    /// record has no variant values. Each characteristic gets one line under the
    /// CHARACTERISTICS sub-lines, plus one line under its VALUES sub-lines per
    /// distinct value.
    /// </summary>
    private static void ApplyVariantCharacteristics(
        dynamic data,
        IEnumerable<List<(long CharRef, long ValueRef)>> variants,
        Dictionary<long, string> charCodes,
        Dictionary<long, string> valCodes,
        List<string> skipped)
    {
        // Group by characteristic, preserving order, deduping value refs.
        var byChar = new List<(long CharRef, List<long> ValueRefs)>();
        foreach (var chk in variants)
        {
            foreach (var (cr, valRef) in chk)
            {
                // A linear search keeps first-seen order. For example, pairs
                // (A,1),(B,2),(A,1),(A,3) become [(A,[1,3]),(B,[2])].
                var gi = byChar.FindIndex(x => x.CharRef == cr);
                if (gi < 0) { byChar.Add((cr, new List<long>())); gi = byChar.Count - 1; }
                if (!byChar[gi].ValueRefs.Contains(valRef)) byChar[gi].ValueRefs.Add(valRef);
            }
        }

        // Empty input, or only empty variant lists, writes nothing, not even CANCONFIGURE.
        if (byChar.Count == 0) return;

        // Mark the item as configurable.
        LobjectsItemMapper.TrySet(data, skipped, "CANCONFIGURE", 1, "CANCONFIGURE");

        var char_h = LobjectsDataAccess.TryGetSubLines(data, "CHARACTERISTICS");
        if (char_h == null) { skipped.Add("Variants:CHARACTERISTICS"); return; }

        int testNr = 0;
        foreach (var (charRef, valueRefs) in byChar)
        {
            dynamic chd = NextLine(char_h);
            if (charCodes.TryGetValue(charRef, out var ccode))
                LobjectsDataAccess.SetLineField(chd, "CCODE", ccode);
            try { LobjectsDataAccess.SetLineField(chd, "CHARCODEREF", charRef); } catch { }
            try { LobjectsDataAccess.SetLineField(chd, "LINENR", ++testNr); } catch { }

            var vh = LobjectsDataAccess.TryGetLineSubLines(chd, "VALUES");
            // Only this characteristic loses its values; the remaining characteristics are still
            // written.
            if (vh == null) { skipped.Add("Variants:CHARACTERISTICS.VALUES"); continue; }
            // Restarts per characteristic, so each VALUES block is numbered from 1.
            int itemNr = 0;
            foreach (var valRef in valueRefs)
            {
                dynamic vd = NextLine(vh);
                // A value line repeats its parent characteristic's code. When a code lookup
                // misses, that field is simply left unset.
                if (charCodes.TryGetValue(charRef, out var vcode))
                    LobjectsDataAccess.SetLineField(vd, "CCODE", vcode);
                if (valCodes.TryGetValue(valRef, out var vvcode))
                    LobjectsDataAccess.SetLineField(vd, "VCODE", vvcode);
                try { LobjectsDataAccess.SetLineField(vd, "CHARCODEREF", charRef); } catch { }
                try { LobjectsDataAccess.SetLineField(vd, "CHARVALREF", valRef); } catch { }
                try { LobjectsDataAccess.SetLineField(vd, "LINENR", ++itemNr); } catch { }
            }
        }
    }
}
