/*
 * Checks pure rule helpers of the core ERP entities without a database: default account usage
 * flags, foreign detection, ledger account code levels and parents, and voucher validation.
 * Validation returns null on success or a failed result listing error codes.
 */
using ERP.Core.Models.Entities;
using Xunit;

namespace BorcTakip.Tests.ErpCore;

public class ErpCoreKuralTestleri
{
    [Fact]
    public void Cari_kullanim_varsayilani_ture_ve_ulkeye_gore()
    {
        Assert.Equal(new ErpArpUsage(false, true, false, false, true), ErpArpUsage.Default(ErpArpKind.Customer, isForeign: false));
        Assert.Equal(new ErpArpUsage(true, false, true, false, true), ErpArpUsage.Default(ErpArpKind.Supplier, isForeign: true));
        // Only the mixed kind turns every flag on, and the last flag is on in all three cases.
        Assert.Equal(new ErpArpUsage(true, true, true, true, true), ErpArpUsage.Default(ErpArpKind.Mixed, isForeign: true));

        Assert.False(ErpArpUsage.IsForeign(null, null));
        // A country code, trimmed and compared regardless of case, decides alone even against a
        // foreign country name. Only a null or empty code falls back to the name, where a local
        // name counts as domestic.
        Assert.False(ErpArpUsage.IsForeign(" tr ", "Germany"));
        Assert.False(ErpArpUsage.IsForeign(null, "Türkiye"));
        Assert.True(ErpArpUsage.IsForeign("DE", null));
        Assert.True(ErpArpUsage.IsForeign("", "Almanya"));
    }

    [Fact]
    public void Hesap_kodu_duzeyi_ve_ust_hesabi()
    {
        // The level counts dot-separated segments after trimming, so a blank code is 0 and
        // 120.01.001 is 3. The parent drops the last segment, and a single segment has none.
        Assert.Equal(0, ErpGlAccountCode.LevelOf("  "));
        Assert.Equal(1, ErpGlAccountCode.LevelOf("120"));
        Assert.Equal(3, ErpGlAccountCode.LevelOf("120.01.001"));
        Assert.Null(ErpGlAccountCode.ParentOf("120"));
        Assert.Equal("120.01", ErpGlAccountCode.ParentOf(" 120.01.001 "));
    }

    private static ErpGlVoucherLine Satir(string hesap, decimal borc, decimal alacak) =>
        new() { AccountCode = hesap, Debit = borc, Credit = alacak };

    [Fact]
    public void Muhasebe_fisi_toplamlari_ve_kurallari()
    {
        var fis = new ErpGlVoucher { Number = "F1", Lines = [Satir("120", 100m, 0), Satir("600", 0, 60m), Satir("391", 0, 40m)] };
        Assert.Null(ErpGlVoucherValidator.TryFail(fis));
        var toplamli = ErpGlVoucherValidator.WithComputedTotals(fis);
        Assert.Equal((100m, 100m), (toplamli.TotalDebit, toplamli.TotalCredit));

        var dengesiz = ErpGlVoucherValidator.TryFail(fis with { Lines = [Satir("120", 100m, 0), Satir("600", 0, 90m)] });
        Assert.False(dengesiz!.Success);
        Assert.Equal("unbalanced", Assert.Single(dengesiz.ValidationErrors).Code);

        // Errors come one per offending line, in line order, each named by a Lines[i].Property
        // path: a blank account, a line with both sides set, and a negative amount.
        var bozuk = ErpGlVoucherValidator.TryFail(fis with { Lines = [Satir(" ", 10m, 0), Satir("600", 10m, 10m), Satir("391", -1m, 0)] });
        Assert.Equal(["account_required", "debit_xor_credit", "amount_negative"], bozuk!.ValidationErrors.Select(e => e.Code));
        Assert.Equal("Lines[0].AccountCode", bozuk.ValidationErrors[0].FieldName);

        Assert.Equal("lines_required", Assert.Single(ErpGlVoucherValidator.TryFail(fis with { Lines = [] })!.ValidationErrors).Code);
    }
}
