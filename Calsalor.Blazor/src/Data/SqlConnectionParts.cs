using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Calsalor.Blazor.Data;

/// <summary>
/// SQL Server bağlantı dizesinin düzenlenebilir parçaları. <see cref="IntegratedSecurity"/> açıkken
/// kullanıcı/parola yazılmaz.
/// </summary>
public sealed record SqlConnectionParts
{
    /// <summary>Boş form: Windows kimliği kapalı, şifreleme kapalı, sunucu sertifikasına güvenilir (yerel kurulumların çoğu).</summary>
    public static SqlConnectionParts Empty { get; } = new();

    public string Server { get; init; } = "";
    public string Database { get; init; } = "";
    public bool IntegratedSecurity { get; init; }
    public string? UserId { get; init; }
    public string? Password { get; init; }
    public bool Encrypt { get; init; }
    public bool TrustServerCertificate { get; init; } = true;
}

/// <summary>Bağlantı dizesini parçalara ayırır, parçalardan kurar ve parolasını gizler.</summary>
public static partial class ConnectionStringBuilder
{
    /// <summary>Gizlenmiş parolanın yerine yazılan metin.</summary>
    public const string Maske = "••••••";

    [GeneratedRegex(@"((?:password|pwd)\s*=\s*)(""[^""]*""|'[^']*'|[^;]*)", RegexOptions.IgnoreCase)]
    private static partial Regex ParolaRx();

    /// <summary>Dizeyi parçalara ayırır; boş ya da çözülemeyen dizede <see cref="SqlConnectionParts.Empty"/>.</summary>
    public static SqlConnectionParts Parse(string? baglanti)
    {
        if (string.IsNullOrWhiteSpace(baglanti)) return SqlConnectionParts.Empty;
        SqlConnectionStringBuilder b;
        try { b = new SqlConnectionStringBuilder(baglanti); }
        catch (ArgumentException) { return SqlConnectionParts.Empty; }
        return new SqlConnectionParts
        {
            Server = b.DataSource,
            Database = b.InitialCatalog,
            IntegratedSecurity = b.IntegratedSecurity,
            UserId = string.IsNullOrEmpty(b.UserID) ? null : b.UserID,
            Password = string.IsNullOrEmpty(b.Password) ? null : b.Password,
            Encrypt = b.Encrypt != SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = b.TrustServerCertificate,
        };
    }

    /// <summary>Parçalardan bağlantı dizesi kurar.</summary>
    public static string Compose(SqlConnectionParts p)
    {
        ArgumentNullException.ThrowIfNull(p);
        var b = new SqlConnectionStringBuilder
        {
            DataSource = p.Server?.Trim() ?? "",
            Encrypt = p.Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = p.TrustServerCertificate,
        };
        if (!string.IsNullOrWhiteSpace(p.Database)) b.InitialCatalog = p.Database.Trim();
        if (p.IntegratedSecurity) b.IntegratedSecurity = true;
        else
        {
            if (!string.IsNullOrEmpty(p.UserId)) b.UserID = p.UserId;
            if (!string.IsNullOrEmpty(p.Password)) b.Password = p.Password;
        }
        return b.ConnectionString;
    }

    /// <summary>Gösterim için parolası gizlenmiş dize; boş girdide boş metin.</summary>
    public static string Mask(string? baglanti)
    {
        if (string.IsNullOrWhiteSpace(baglanti)) return "";
        try
        {
            var b = new SqlConnectionStringBuilder(baglanti);
            if (!string.IsNullOrEmpty(b.Password)) b.Password = Maske;
            return b.ConnectionString;
        }
        catch (ArgumentException)
        {
            // Çözülemeyen dizede de parola ekrana düşmesin.
            return ParolaRx().Replace(baglanti, m => m.Groups[1].Value + Maske);
        }
    }
}
