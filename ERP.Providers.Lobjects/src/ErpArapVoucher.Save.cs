using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Mapping;

namespace ERP.Providers.Lobjects;

/// <summary><see cref="LobjectsSession"/> ARAP fiş kaydetme.</summary>
internal sealed partial class LobjectsSession
{
    /// <summary>ARAP fişi kaydetme adımı; oturum, fiş ve köken bilgisini taşır.</summary>
    private sealed class ArapVoucherSaveState
    {
        public LobjectsSession session = null!;
        public ErpArapVoucher voucher = null!;
        public ErpProvenance prov = null!;

        /// <summary>
        /// ARAP fişi kaydet: <c>NewDataObject(31)</c> ile veri nesnesi alınır, mapper ile
        /// başlık ve satırlar yazılır, <c>InsertOrUpdateThenPost</c> ile kaydedilir.
        /// Numara <c>~</c> ise Logo'nun verdiği fiş numarası okunur.
        /// </summary>
        internal ErpArapVoucher Run()
        {
            // The data object is a COM resource, so everything after this point runs inside the
            // try and is always released in the finally, even when mapping or posting throws.
            dynamic data = session._unity.NewDataObject(31);
            try
            {
                ComCrudHelper.NewSafely(data);

                // 1) Mapper — header + lines DataDict'e yaz
                LobjectsArapVoucherMapper.ApplyHeaderToLogo(data, voucher);
                for (int i = 0; i < voucher.Lines.Count; i++)
                    LobjectsArapVoucherMapper.AppendLineToLogo(data, voucher.Lines[i]);

                // 2) Insert + post
                ComCrudHelper.InsertOrUpdateThenPost(session._unity, data, false, "arap_voucher number='" + voucher.Number + "'");

                long? logicalRef = ComCrudHelper.TryReadLogicalRef(data);
                // With the number "~", the number read back after posting is used, and the "~" is
                // kept if none can be read. Any other number is returned unchanged.
                dynamic acceptedNumber = voucher.Number == "~"
                    ? ComCrudHelper.TryReadFicheNo(data) ?? voucher.Number
                    : voucher.Number;

                // The result is a copy made with "with", so the caller's voucher keeps its
                // original number and provenance.
                var persisted = voucher with
                {
                    Number = acceptedNumber,
                    Provenance = prov,
                };
                // The record id is attached only when it can be read back. A missing id leaves
                // Extensions without the LOBJECTS:LOGICALREF key.
                if (logicalRef is { } lr)
                {
                    persisted.Extensions["LOBJECTS:LOGICALREF"] = new ErpFieldValue
                    {
                        Name = "LOGICALREF",
                        Kind = ErpFieldKind.Int64,
                        Origin = ErpFieldOrigin.System,
                        Value = lr,
                    };
                }

                return persisted;
            }
            finally
            {
                ComCrudHelper.ReleaseSilently(data);
            }
        }
    }
}
