/*
 * Writes a diagnostic dump of a record's sub-collections through late-bound dynamic access, so it
 * works whatever the concrete record type is. DumpSubCollections walks the record's DataFields and
 * passes each field that has a non-null Lines collection to DumpLineCollection. DumpLineCollection
 * prints the line count and the fields of the first line only, then goes one level deeper into any
 * nested Lines. Read failures are written as messages through writeLine and skipped. When
 * allowAppend is true, an empty collection gets a line appended, so the dump can change the data
 * object. IsRefOrCapiField is a separate name test that the dump methods do not call.
 */
using System;
using ERP.Core.Contracts;

namespace ERP.Providers.Lobjects
{
    internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
    {
        /// <summary>
        /// Kaydin alt koleksiyonlarini (Lines) tip bagimsiz sekilde writeLine ile dokum eder.
        /// Degerler dynamic erisim + InvariantCulture formati ile yazilir.
        /// </summary>
        /// <param name="allowAppend">True ise bos koleksiyona AppendLine ile bos satir dener (Prilelio grid rebuild).</param>
        private static void DumpSubCollections(dynamic data, Action<string> writeLine, bool allowAppend)
        {
            int count;
            try
            {
                // If the count cannot be read, whether the member is missing or the cast fails,
                // the whole dump ends after a single message.
                count = (int)data.DataFields.Count;
            }
            catch (Exception ex)
            {
                writeLine("  DataFields.Count yok: " + Unwrap(ex).Message);
                return;
            }

            int printed = 0;
            for (int i = 0; i < count; i++)
            {
                string fName;
                dynamic dfField;
                try
                {
                    dfField = data.DataFields[i];
                    fName = (string)dfField.FieldName;
                }
                catch
                {
                    // Entries whose item or FieldName cannot be read are skipped without any
                    // output.
                    continue;
                }

                dynamic? lines;
                try
                {
                    lines = dfField.Lines;
                }
                catch
                {
                    continue;
                }

                // Only fields with non-null Lines count as sub-collections, and printed tallies
                // them so the "none" message appears only when no field qualified.
                if (lines == null)
                    continue;

                printed++;
                DumpLineCollection(lines, fName, writeLine, allowAppend, 0);
            }

            if (printed == 0)
                writeLine("  (alt koleksiyon yok)");
        }

        /// <summary>Satir icindeki Lines koleksiyonlarini (MAT/KOMP) icice goster.</summary>
        private static void DumpLineCollection(
            dynamic? lines,
            string path,
            Action<string> writeLine,
            bool allowAppend,
            int depth)
        {
            // Depth 0 gives 2 spaces and depth 1 gives 6, so nested collections line up under
            // their parent's field rows.
            string indent = new string(' ', 2 + depth * 4);

            int n;
            try
            {
                n = (int)lines!.Count;
            }
            catch (Exception ex)
            {
                writeLine($"{indent}[{path}] Count okunamadi: {Unwrap(ex).Message}");
                return;
            }

            // An empty collection gets AppendLine, or Append if that throws, and Count is read
            // again; this changes the live data object.
            if (n == 0 && allowAppend)
            {
                try
                {
                    try { lines.AppendLine(); }
                    catch { lines.Append(); }

                    n = (int)lines.Count;
                }
                catch (Exception ex)
                {
                    writeLine($"{indent}[{path}] bos; AppendLine olmadi: {Unwrap(ex).Message}");
                    return;
                }
            }

            writeLine($"{indent}[{path}] satir sayisi={n}");
            // With no lines there are no fields to show, so only the header line is written.
            if (n == 0) return;

            dynamic? line0;
            try
            {
                // Only the first line is dumped; it serves as a sample of the field layout.
                line0 = lines[0];
            }
            catch (Exception ex)
            {
                writeLine(indent + "  ilk satir alinamadi: " + Unwrap(ex).Message);
                return;
            }

            int m;
            try
            {
                // m is the number of fields in that first line, not the number of lines.
                m = (int)line0.Count;
            }
            catch (Exception ex)
            {
                writeLine(indent + "  satir.Count yok: " + Unwrap(ex).Message);
                return;
            }

            for (int j = 0; j < m; j++)
            {
                try
                {
                    dynamic df = line0[j];
                    string fieldName = (string)df.FieldName;
                    string dbFieldName = "";
                    // DBFieldName is optional, and a missing or null value leaves an empty string.
                    try { dbFieldName = (string)df.DBFieldName ?? ""; } catch { }
                    string val = "";
                    // Values are formatted with the invariant culture and passed through Kisalt;
                    // any failure leaves Value empty instead of dropping the row.
                    try { val = Kisalt(Convert.ToString((object)df.Value, System.Globalization.CultureInfo.InvariantCulture)!); } catch { }
                    writeLine($"{indent}  [{j:D3}] FieldName='{fieldName}' DBFieldName='{dbFieldName}' Value='{val}'");

                    // MAT/KOMP gibi alt koleksiyonlar
                    if (depth < 1)
                    {
                        // Recursion stops after one level, giving paths such as "LINES/MAT" but
                        // never three segments.
                        dynamic? subLines = null;
                        try { subLines = df.Lines; } catch { }
                        if (subLines != null)
                            DumpLineCollection(subLines, path + "/" + fieldName, writeLine, allowAppend, depth + 1);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one field is reported with its index, and the loop goes on to
                    // the next field.
                    writeLine($"{indent}  [{j:D3}] okunamadi: {Unwrap(ex).Message}");
                }
            }
        }

        /// <summary>
        /// *REF ile biten ya da CAPIBLOCK / DATAREFERENCE iceren alanlar icin true doner.
        /// </summary>
        private static bool IsRefOrCapiField(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName))
                return false;
            // All checks ignore case, so "custref" returns true in the same way as "CUSTREF".
            if (fieldName.EndsWith("REF", StringComparison.OrdinalIgnoreCase))
                return true;
            if (fieldName.Contains("CAPIBLOCK", StringComparison.OrdinalIgnoreCase))
                return true;
            if (fieldName.Contains("DATAREFERENCE", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }
    }
}
