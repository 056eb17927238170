namespace Calsalor.Blazor;

using System.Collections.Generic;

/// <summary>Adim bileseninde bir adimin tamamlanip tamamlanmadigi.</summary>
public static class CalsalorStepsDurum
{
    /// <summary>
    /// completed listesi verilmis ve index icindeyse ondaki deger; aksi halde
    /// gecerli adimdan onceki adimlar tamamlanmis sayilir.
    /// </summary>
    public static bool Tamamlandi(IReadOnlyList<bool> completed, int index, int current)
    {
        // A null list, a negative index or an index past the end all fall back to position: with
        // current 2, steps 0 and 1 count as done and step 2 does not.
        if (completed == null || index < 0 || index >= completed.Count)
        {
            return index < current;
        }
        return completed[index];
    }
}
