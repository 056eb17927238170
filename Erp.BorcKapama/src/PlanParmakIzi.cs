/*
 * Builds a SHA-256 fingerprint of a closing plan as uppercase hex. Entries are sorted by CariRef
 * and Doviz, then by AlacakRef and BorcRef, joined into one invariant-culture string and hashed. A
 * plan with no matches yields an empty string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Erp.BorcKapama;

public static class PlanParmakIzi
{
    public static string Hesapla(KapamaPlani plan)
    {
        if (plan.EslesmeSayisi == 0) return "";

        var birlesik = new StringBuilder();
        foreach (var cari in plan.Cariler.OrderBy(c => c.CariRef).ThenBy(c => c.Doviz))
        {
            foreach (var e in cari.Eslesmeler.OrderBy(e => e.AlacakRef).ThenBy(e => e.BorcRef))
            {
                // The 0.#### format keeps at most four decimals and drops trailing zeros, so 12.50
                // becomes 12.5, and amounts that differ only beyond the fourth decimal can produce
                // the same text.
                birlesik.Append(CultureInfo.InvariantCulture,
                    $"{cari.CariRef}|{cari.Doviz}|{e.AlacakRef}|{e.BorcRef}|{e.Tutar:0.####};");
            }
        }

        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(birlesik.ToString()));
        return Convert.ToHexString(digest);
    }
}
