namespace ERP.Core.Models.Entities;

/// <summary>Muhasebe fişinin biçim kuralları ve toplamları.</summary>
public static class ErpGlVoucherValidator
{
    /// <summary>
    /// Fiş kurallara uymuyorsa başarısız sonucu, uyuyorsa null döner. Kurallar: en az bir satır; her
    /// satırda hesap kodu; borç ve alacak negatif olamaz, satır ya borç ya alacak taşır (ikisi birden
    /// ya da ikisi de sıfır olamaz); borç toplamı alacak toplamına eşit olmalıdır.
    /// </summary>
    public static ErpResult<ErpGlVoucher>? TryFail(ErpGlVoucher voucher)
    {
        ArgumentNullException.ThrowIfNull(voucher);
        var errors = new List<ErpValidationError>();
        if (voucher.Lines.Count == 0)
            errors.Add(new ErpValidationError { Code = "lines_required", Message = "Fiste satir yok", FieldName = "Lines" });

        for (int i = 0; i < voucher.Lines.Count; i++)
        {
            var line = voucher.Lines[i];
            if (string.IsNullOrWhiteSpace(line.AccountCode))
                errors.Add(new ErpValidationError { Code = "account_required", Message = "Hesap kodu bos", FieldName = $"Lines[{i}].AccountCode" });
            if (line.Debit < 0 || line.Credit < 0)
                errors.Add(new ErpValidationError { Code = "amount_negative", Message = "Borc/alacak negatif olamaz", FieldName = $"Lines[{i}]" });
            else if ((line.Debit > 0) == (line.Credit > 0))
                errors.Add(new ErpValidationError { Code = "debit_xor_credit", Message = "Satir ya borc ya alacak tasimali", FieldName = $"Lines[{i}]" });
        }

        var totals = WithComputedTotals(voucher);
        if (errors.Count == 0 && totals.TotalDebit != totals.TotalCredit)
            errors.Add(new ErpValidationError { Code = "unbalanced", Message = $"Borc {totals.TotalDebit} != alacak {totals.TotalCredit}", FieldName = "Lines" });

        return errors.Count == 0
            ? null
            : ErpResult<ErpGlVoucher>.Fail($"GLVoucher gecersiz: number='{voucher.Number}' ({errors[0].Message}).", errors);
    }

    /// <summary>Satırların borç ve alacak toplamlarını başlığa yazar (ek alanlar aynı kalır).</summary>
    public static ErpGlVoucher WithComputedTotals(ErpGlVoucher voucher)
    {
        ArgumentNullException.ThrowIfNull(voucher);
        return voucher with
        {
            TotalDebit = voucher.Lines.Sum(l => l.Debit),
            TotalCredit = voucher.Lines.Sum(l => l.Credit),
        };
    }
}
