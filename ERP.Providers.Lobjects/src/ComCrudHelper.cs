using System;
using System.Globalization;
using System.Linq;
using System.Text;
using ERP.Core.Exceptions;

namespace ERP.Providers.Lobjects
{
    /// <summary>
    /// LOGO Data nesnesi cagrilarini (Data.New/Read/Post/Delete)
    /// tek bir noktadan yapan yardimci. Late-bound cagrilar ve COM nesnelerinin
    /// serbest birakilmasi bu sinif uzerinden gecer.
    ///
    /// Data.Read(logicalref) ve Data.Post() bool dondurur; FALSE ise
    /// hata detayi ile birlikte
    /// <see cref="ErpProviderException"/> firlatilir.
    /// Post basarisizsa <see cref="InsertOrUpdateThenPost"/> metodu
    /// ErrorCode/ErrorDesc/DBErrorDesc/ValidateErrors alanlarindan detay toplar.
    /// </summary>
    internal static class ComCrudHelper
    {
        /// <summary>
        /// Data.New() — yeni insert kaydi acar.
        /// </summary>
        public static void NewSafely(dynamic data)
        {
            // Donus degeri ve olasi hata yok sayilir.
            try { data.New(); } catch { }
        }

        /// <summary>
        /// Update senaryosunda Data.Read(logicalRef) — false donerse
        /// (kayit yok veya okuma basarisiz) son hata detayi ile
        /// ErpProviderException olarak surface eder.
        /// </summary>
        public static void ReadForUpdate(dynamic unity, dynamic data, long logicalRef, string context)
        {
            bool ok;
            try
            {
                ok = (bool)data.Read(logicalRef);
            }
            catch (Exception ex)
            {
                throw new ErpProviderException(
                    $"Data.Read(ref={logicalRef}) hata [{context}]: {ex.Message}", ex);
            }

            // A false result with no exception means the record was not loaded, so the last error
            // text from unity is the only detail available.
            if (!ok)
            {
                var detail = SafeGetLastError(unity);
                throw new ErpProviderException(
                    $"Data.Read basarisiz [{context}] ref={logicalRef}: {detail}");
            }
        }

        /// <summary>
        /// Data.Post() — False donerse detayli hata firlatir. Detayda Data.ErrorCode
        /// + Data.ErrorDesc + Data.DBErrorDesc + validate hatalari (ValidateErrors) yer alir.
        /// </summary>
        /// <param name="unity">Son hata mesajinin okundugu nesne.</param>
        /// <param name="data">Post edilecek kayit.</param>
        /// <param name="isUpdate">
        /// True = guncelleme, False = yeni kayit.
        /// Sadece hata mesaji icin; davranis ayni.
        /// </param>
        /// <param name="context">
        /// Hata mesajinda izleme icin kullan "Item.Insert", "CheckNote.Update" gibi.
        /// </param>
        public static void InsertOrUpdateThenPost(
            dynamic unity, dynamic data, bool isUpdate, string context)
        {
            bool ok;
            try { ok = (bool)data.Post(); }
            catch (Exception ex)
            {
                throw new ErpProviderException($"Data.Post hata [{context} ({(isUpdate ? "Update" : "Insert")})]: {ex.Message}", ex);
            }

            // The error fields are read only after a false result, because they describe this
            // failed Post.
            if (!ok)
            {
                string detail = ComCrudHelper.BuildPostErrorDetail(data, unity);
                throw new ErpProviderException("Data.Post basarisiz ["
                    + context + " (" + (isUpdate ? "Update" : "Insert")
                    + ")]: " + detail);
            }
        }

        /// <summary>
        /// Kaydi tek adimda yazar: guncellemede Data.Read(existingRef), eklemede Data.New(); baslik
        /// alanlari ve satirlar (guncellemede eski satirlar silinerek) verilen islerle doldurulur,
        /// sonra Post. Kaydin LOGICALREF'ini doner (okunamazsa null). dumpDeserror ise Post
        /// hatasina son hata metni (GetLastErrorString) de eklenir.
        /// </summary>
        public static long? ReadInsertOrUpdatePost(
            object unity, object data, long? existingRef, bool isUpdate,
            Action<dynamic> assignHeaderScalars, Action<dynamic> lineSaver, bool dumpDeserror, string caller)
        {
            if (isUpdate) ReadForUpdate(unity, data, existingRef!.Value, caller);
            else NewSafely(data);
            assignHeaderScalars(data);
            if (isUpdate) LobjectsDataAccess.ClearLines(data);
            lineSaver(data);
            try { InsertOrUpdateThenPost(unity, data, isUpdate, caller); }
            catch (ErpProviderException ex) when (dumpDeserror)
            {
                throw new ErpProviderException(ex.Message + " LastError='" + SafeGetLastError(unity) + "'", ex);
            }
            return TryReadLogicalRef(data);
        }

        /// <summary>
        /// Data.Post hata detayini olusturur. Public olarak expose edildi ki
        /// diger write path'leri ayni detail builder'i tekrar kullanabilsin.
        /// </summary>
        public static string PostErrorDetail(dynamic data, dynamic unity)
        {
            // This only delegates, so the public entry point and the Post failure path always
            // produce the same text.
            return BuildPostErrorDetail(data, unity);
        }

        private static string BuildPostErrorDetail(dynamic data, dynamic unity)
        {
            var sb = new StringBuilder();

            // 1) Data.ErrorCode + ErrorDesc + DBErrorDesc
            try { int? ec = (int?)data.ErrorCode; if (ec != null) sb.Append("ErrorCode=").Append(ec).Append(' '); } catch { }
            try { string ed = (string)data.ErrorDesc; if (!string.IsNullOrWhiteSpace(ed)) sb.Append("ErrorDesc='").Append(ed).Append("' "); } catch { }
            try { string ded = (string)data.DBErrorDesc; if (!string.IsNullOrWhiteSpace(ded)) sb.Append("DBErrorDesc='").Append(ded).Append("' "); } catch { }

            // 2) Data.ValidateErrors - en fazla ilk 10 validate hatasi (ID-Error).
            //    Okunamayan eleman veya koleksiyon atlanir.
            try
            {
                // If the collection or its Count cannot be read, the whole ValidateErrors section
                // is dropped and the other details remain.
                int n = (int)data.ValidateErrors.Count;
                if (n > 0)
                {
                    sb.Append("ValidateErrors=[");
                    for (int i = 0; i < Math.Min(n, 10); i++)
                    {
                        try
                        {
                            // Each item is read on its own so that one unreadable entry is skipped
                            // while the rest are still listed.
                            dynamic e = data.ValidateErrors.Item(i);
                            sb.Append('(').Append((int)e.ID).Append('-').Append((string)e.Error).Append(')');
                        }
                        catch { }
                    }
                    // The suffix reports how many errors were left out, so 13 errors print the
                    // first 10 followed by "...+3".
                    if (n > 10) sb.Append("...+").Append(n - 10);
                    sb.Append("] ");
                }
            }
            catch { }

            // 3) Fallback: hicbir detay yoksa son hata mesaji.
            if (sb.Length == 0) sb.Append(SafeGetLastError(unity));

            // Each appended part ends with a space, so trimming removes only the final separator.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Data.Read(logicalRef) + Data.Delete() + Data.Post() tek adimda.
        /// Delete basarisiz olursa detail ile ErpProviderException.
        /// </summary>
        public static void ReadDeletePost(dynamic unity, dynamic data, long logicalRef, string context)
        {
            // Casting to object here keeps this call statically bound; passing the dynamic values
            // directly would make the compiler dispatch the static call at run time instead.
            ComCrudHelper.ReadForUpdate((object)unity, (object)data, logicalRef, context);
            bool ok;
            try { ok = (bool)data.Delete(); }
            catch (Exception ex)
            {
                throw new ErpProviderException($"Data.Delete hata [{context}]: {ex.Message}", ex);
            }
            if (!ok)
            {
                throw new ErpProviderException($"Data.Delete basarisiz [{context}]: {SafeGetLastError(unity)}");
            }
            // Delete sonrasi Post; sonucu ve hatasi yok sayilir.
            try { data.Post(); }
            catch { }
        }

        /// <summary>
        /// Kaydin LOGICALREF degerini pozitif long olarak okur; bulunamazsa null.
        /// Sirayla LOGICALREF, INTERNAL_REFERENCE, LogicalRef ve DataReference denenir.
        /// </summary>
        public static long? TryReadLogicalRef(dynamic data)
        {
            try
            {
                var v = Pozitif(data.DataFields.DBFieldByName("LOGICALREF").Value);
                if (v != null) return v;
            }
            catch { }
            try
            {
                var v = Pozitif(data.DataFields.FieldByName("INTERNAL_REFERENCE").Value);
                if (v != null) return v;
            }
            catch { }
            try
            {
                var v = Pozitif(data.LogicalRef);
                if (v != null) return v;
            }
            catch { }
            // Each source is tried in turn, and a missing member, a zero, a negative, DBNull or an
            // unconvertible value moves on to the next one; null comes back only when all four
            // fail.
            try
            {
                var v = Pozitif(data.DataReference);
                if (v != null) return v;
            }
            catch { }
            return null;
        }

        private static long? Pozitif(object v)
        {
            if (v == null || v is DBNull) return null;
            try
            {
                // Converting with the invariant culture means a string value such as "1234" parses
                // the same under any thread culture; a double such as 12.6 would round to 13.
                var n = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                // Zero and negative values count as "no reference", so a record that has not been
                // saved yet gives null instead of 0.
                return n > 0 ? n : (long?)null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Otomatik olusturulan fis nosunu FICHENO (yoksa NUMBER) alanindan
        /// okuyup sagdan trim eder; okunamazsa null.
        /// </summary>
        public static string TryReadFicheNo(dynamic data)
        {
            try
            {
                string s = (string)data.DataFields.DBFieldByName("FICHENO").Value;
                // A null field value returns null without trying NUMBER; only a thrown error falls
                // through to the second field.
                return s?.TrimEnd();
            }
            catch { }
            try
            {
                string s = (string)data.DataFields.FieldByName("NUMBER").Value;
                return s?.TrimEnd();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// COM nesnesini serbest birak. Hata yutuluyor — cleanup'in
        /// throw etmesi asil hatayi gizler.
        /// </summary>
        public static void ReleaseSilently(object data)
        {
            // Null is accepted so cleanup blocks can call this without first checking whether the
            // object was ever created.
            if (data == null) return;
            try
            {
                // Objects that are not COM wrappers are ignored. FinalReleaseComObject drops every
                // reference count on the wrapper, so any other holder of the same object can no
                // longer use it.
                if (System.Runtime.InteropServices.Marshal.IsComObject(data))
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(data);
            }
            catch { /* ignore cleanup errors */ }
        }

        /// <summary>
        /// This never throws: a failed call returns a fixed marker text and a null message becomes
        /// an empty string, so it is safe to use while building another exception.
        /// </summary>
        public static string SafeGetLastError(dynamic unity)
        {
            try
            {
                string msg = (string)unity.GetLastErrorString();
                return msg ?? string.Empty;
            }
            catch
            {
                // The fixed text lets someone reading the log tell "the call failed" apart from
                // "no message was returned".
                return "(GetLastErrorString cagrisi basarisiz)";
            }
        }
    }
}
