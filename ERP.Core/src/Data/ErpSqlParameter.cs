using System.Data;

namespace ERP.Core.Data;

/// <summary>SQL komutuna adıyla verilen bir parametre.</summary>
public sealed record ErpSqlParameter(string Name, object? Value, DbType? DbType = null, int? Size = null)
{
    public static ErpSqlParameter Of(string name, object? value, DbType? dbType = null, int? size = null)
        => new(name, value, dbType, size);
}

/// <summary>Her çağrıda yeni, açılmamış bir veritabanı bağlantısı üretir.</summary>
public interface IDbConnectionFactory
{
    string ProviderName { get; }

    System.Data.Common.DbConnection Create();
}
