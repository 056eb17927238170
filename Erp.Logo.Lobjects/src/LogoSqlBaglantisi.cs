/*
 * Builds a SQL Server connection string from Logo connection settings, or returns null when no
 * server is set.
 */
using Microsoft.Data.SqlClient;

namespace Erp.Logo.Lobjects;

public static class LogoSqlBaglantisi
{
    public static string? Dize(LogoBaglantiAyari a)
    {
        if (string.IsNullOrWhiteSpace(a.SqlSunucu))
            return null; // yol kapalı
        var b = new SqlConnectionStringBuilder
        {
            DataSource = a.SqlSunucu.Trim(),
            TrustServerCertificate = true,
        };
        if (!string.IsNullOrWhiteSpace(a.SqlVeritabani))
            b.InitialCatalog = a.SqlVeritabani.Trim();
        // Windows authentication takes precedence. Only otherwise are the user name (trimmed) and
        // the password (as given) set.
        if (a.SqlWindowsAuth)
            b.IntegratedSecurity = true;
        else
        { b.UserID = a.SqlKullanici.Trim(); b.Password = a.SqlParola; }
        return b.ConnectionString;
    }
}
