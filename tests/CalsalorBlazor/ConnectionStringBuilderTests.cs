/*
 * Converts SQL Server connection settings between a parts record and a connection string in both
 * directions, masks passwords, and checks that the connection probe reports failure instead of
 * throwing when no server is set.
 */
using Calsalor.Blazor.Data;
using Xunit;

namespace BorcTakip.Tests.CalsalorBlazor;

public class ConnectionStringBuilderTests
{
    [Fact]
    public void Parcalar_dizeye_ve_geri_ayni_doner()
    {
        // The password contains ; and =, so Compose must quote it for Parse to give back an equal
        // record.
        var p = SqlConnectionParts.Empty with { Server = @"sunucu\SQLEXPRESS,1433", Database = "LOGODB", UserId = "sa", Password = "p;a=ss" };
        var dize = ConnectionStringBuilder.Compose(p);
        Assert.Equal(p, ConnectionStringBuilder.Parse(dize));
        Assert.Equal(dize, ConnectionStringBuilder.Compose(ConnectionStringBuilder.Parse(dize)));

        var win = ConnectionStringBuilder.Parse("Server=.;Database=X;Integrated Security=true;Encrypt=True");
        Assert.True(win.IntegratedSecurity && win.Encrypt);
        // With integrated security on, the user id is left out of the composed string.
        Assert.DoesNotContain("User ID", ConnectionStringBuilder.Compose(win with { UserId = "u" }));
        Assert.Equal(SqlConnectionParts.Empty, ConnectionStringBuilder.Parse("bu bir dize değil"));
    }

    [Fact]
    public void Maske_parolayi_gizler()
    {
        var m = ConnectionStringBuilder.Mask("Server=s;Database=d;User ID=u;Password=gizli1");
        Assert.DoesNotContain("gizli1", m);
        Assert.Contains(ConnectionStringBuilder.Maske, m);
        // Both the Password and Pwd keys are masked, even when a malformed segment follows.
        Assert.DoesNotContain("gizli2", ConnectionStringBuilder.Mask("Server=s;Pwd=gizli2;Bozuk"));
        Assert.Equal("", ConnectionStringBuilder.Mask(null));
    }

    [Fact]
    public async Task Sinama_sunucu_yokken_hata_iletisiyle_doner()
    {
        var r = await SqlConnectionProbe.TestAsync(SqlConnectionParts.Empty, default);
        Assert.False(r.Ok);
        // The discovery variant points at the master database whatever database was set.
        Assert.Equal("master", SqlConnectionProbe.ForDiscovery(SqlConnectionParts.Empty with { Database = "X" }).Database);
    }
}
