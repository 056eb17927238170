/*
 * Runs Logo Unity COM operations for the session. A bank voucher cancel reads the voucher by its
 * logical ref, sets the header CANCELLED field to 1 and saves it with posting. ComCallState turns
 * a false return or an exception from a COM call into a failed tuple carrying the last error code
 * and a message. FieldProbeState runs diagnostic reads and writes one line per read, marked with +
 * or -.
 */
using System.Globalization;
using ERP.Core.Contracts;
using ERP.Providers.Lobjects.Mapping;
using Microsoft.Extensions.Logging;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Logo Unity üzerinden çalışan ERP oturumu. Implementasyon <c>LobjectsSession.*.cs</c>
/// partial dosyalarına bölünmüştür.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession, IAsyncDisposable
{
    /// <summary>Banka fişi iptali: fiş okunur, <c>CANCELLED</c> işaretlenir ve kaydedilir.</summary>
    private sealed partial class BankVoucherCancelState
    {
        internal void Run()
        {
            dynamic data = session._unity.NewDataObject(LobjectsBankVoucher.DataObjectType);
            try
            {
                // The voucher must be read before writing so that only CANCELLED changes and its
                // other fields are saved as they were.
                ComCrudHelper.ReadForUpdate(session._unity, data, logicalRef.Value, $"bank_voucher.cancel ref={logicalRef}");
                new LobjectsFieldWriter(data.DataFields, written, new List<string>())
                    .Write("baslik.CANCELLED", 1, true, "CANCELLED", new[] { "CANCELLED" }, false);
                ComCrudHelper.InsertOrUpdateThenPost(session._unity, data, true, $"bank_voucher.cancel ref={logicalRef}");
            }
            finally
            {
                // Runs even when the read or save throws, so the COM data object is released on
                // every path.
                ComCrudHelper.ReleaseSilently(data);
            }
        }
    }

    /// <summary>COM çağrısını sarar; başarısızlıkta son hata kodu ve mesajı döner.</summary>
    private sealed class ComCallState
    {
        public Func<bool> cagri = null!;
        public LobjectsSession session = null!;
        public string ad = null!;

        /// <summary>
        /// On a false return the message is the last Unity error; on an exception it is logged and
        /// the message is built from the exception's type name and text.
        /// </summary>
        internal (bool Ok, int? ErrorCode, string? ErrorMessage) Run()
        {
            try
            {
                if (cagri())
                    return (true, null, null);
                return (false, session.SonHataKodu(), ComCrudHelper.SafeGetLastError(session._unity));
            }
            catch (Exception ex)
            {
                session._logger.LogWarning(ex, "{Ad}: COM istisnasi", ad);
                return (false, session.SonHataKodu(), ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>Teşhis amaçlı alan okuma; sonucu satır satır yazar.</summary>
    private sealed partial class FieldProbeState
    {
        public Action<string> writeLine = null!;
        public object data = null!;

        internal void Probe(string ad, Func<object> f)
        {
            try
            {
                object deger = f();
                // Invariant culture keeps numbers and dates formatted the same on any machine
                // locale.
                writeLine("  + " + ad + " -> " + Kisalt(Convert.ToString(deger, CultureInfo.InvariantCulture)));
            }
            catch (Exception ex)
            {
                // A failing read is reported as a line and does not stop later probes.
                writeLine("  - " + ad + " -> " + Unwrap(ex).Message);
            }
        }

        internal object ReadCode()
        {
            return ((dynamic)data).DataFields.FieldByName("CODE").Value;
        }
    }
}
