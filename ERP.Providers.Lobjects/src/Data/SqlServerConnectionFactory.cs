using System.Data.Common;
using ERP.Core.Data;
using Microsoft.Data.SqlClient;

namespace ERP.Providers.Lobjects.Data;

/// <summary>
/// SQL Server (<c>Microsoft.Data.SqlClient</c>) implementation of <see cref="IDbConnectionFactory"/>,
/// created per Logo company from the hosting layer's selection.
/// </summary>
internal sealed class SqlServerConnectionFactory : IDbConnectionFactory
{
    private readonly string _connectionString;

    public SqlServerConnectionFactory(string connectionString)
    {
        // A blank string is rejected here, so Create always has a non-empty connection string.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        _connectionString = connectionString;
    }

    public string ProviderName => "sqlserver";

    /// <summary>
    /// Each call returns a new, unopened connection that the caller must open and dispose.
    /// </summary>
    public DbConnection Create() => new SqlConnection(_connectionString);
}
