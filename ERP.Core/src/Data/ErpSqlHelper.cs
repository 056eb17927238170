using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using ERP.Core.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace ERP.Core.Data;

/// <summary>
/// ADO.NET yardımcısı: her komut kendi bağlantısını açar (böylece bir okuyucu açıkken başka komut
/// çalışabilir), parametreleri adıyla bağlar, satırları <see cref="ErpRow"/> olarak akıtır.
/// Zaman aşımı verilmezse <see cref="DefaultTimeoutSeconds"/> kullanılır.
/// </summary>
public sealed class ErpSqlHelper
{
    /// <summary>Süzgeçsiz nesne listelerinde okunacak en fazla kayıt (tam tablo taramasına karşı).</summary>
    public const int MaxRecordCountObjects = 5000;

    /// <summary>Komut zaman aşımı verilmediğinde kullanılan süre (sn).</summary>
    public const int DefaultTimeoutSeconds = 30;

    private readonly IDbConnectionFactory _connectionFactory;
    private readonly ILogger? _logger;

    public ErpSqlHelper(IDbConnectionFactory connectionFactory, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// Sorgunun satırlarını akıtır. <paramref name="maxRows"/> verilirse o kadar satırdan sonra
    /// okuma durur; <paramref name="onMessage"/> sunucunun bilgi iletilerini (PRINT, uyarı) alır.
    /// </summary>
    public async IAsyncEnumerable<ErpRow> QueryAsync(
        string sql,
        IEnumerable<ErpSqlParameter>? parameters = null,
        int? commandTimeoutSeconds = null,
        Action<string>? onMessage = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default,
        int? maxRows = null)
    {
        await using var connection = await OpenAsync(onMessage, cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, sql, parameters, commandTimeoutSeconds);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        int count = 0;
        while ((maxRows is null || count < maxRows) && await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var row = new ErpRow();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            count++;
            yield return row;
        }
        _logger?.LogDebug("ErpSqlHelper: {Count} satir okundu.", count);
    }

    /// <inheritdoc cref="QueryAsync(string, IEnumerable{ErpSqlParameter}?, int?, Action{string}?, CancellationToken, int?)"/>
    public IAsyncEnumerable<ErpRow> QueryAsync(
        string sql, IEnumerable<ErpSqlParameter>? parameters, int? timeoutSeconds, CancellationToken cancellationToken = default)
        => QueryAsync(sql, parameters, timeoutSeconds, null, cancellationToken);

    /// <inheritdoc cref="QueryAsync(string, IEnumerable{ErpSqlParameter}?, int?, Action{string}?, CancellationToken, int?)"/>
    public IAsyncEnumerable<ErpRow> QueryAsync(
        string sql, IEnumerable<ErpSqlParameter>? parameters, CancellationToken ct, int? timeoutSeconds = null, int? commandTimeoutSeconds = null)
        => QueryAsync(sql, parameters, timeoutSeconds ?? commandTimeoutSeconds, null, ct);

    /// <summary>Sorgunun her satırını <paramref name="map"/> ile okuyup liste olarak döner.</summary>
    public async Task<IReadOnlyList<T>> QueryAsync<T>(
        string sql,
        Func<IDataRecord, T> map,
        IEnumerable<ErpSqlParameter>? parameters = null,
        int? timeoutSeconds = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(null, cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, sql, parameters, timeoutSeconds);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var list = new List<T>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            list.Add(map(reader));
        }
        return list;
    }

    /// <summary>İlk satırın ilk kolonunu <typeparamref name="T"/> olarak döner; satır yoksa ya da değer NULL ise varsayılan.</summary>
    public async Task<T> ExecuteScalarAsync<T>(
        string sql,
        IEnumerable<ErpSqlParameter>? parameters,
        int? commandTimeoutSeconds,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(null, cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, sql, parameters, commandTimeoutSeconds);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        if (value is null or DBNull) return default!;
        if (value is T t) return t;
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }

    /// <inheritdoc cref="ExecuteScalarAsync{T}(string, IEnumerable{ErpSqlParameter}?, int?, CancellationToken)"/>
    public Task<T> ExecuteScalarAsync<T>(
        string sql, IEnumerable<ErpSqlParameter>? parameters, CancellationToken ct, int? timeoutSeconds = null, int? commandTimeoutSeconds = null)
        => ExecuteScalarAsync<T>(sql, parameters, timeoutSeconds ?? commandTimeoutSeconds, ct);

    /// <summary>
    /// <see cref="ExecuteScalarAsync{T}(string, IEnumerable{ErpSqlParameter}?, int?, CancellationToken)"/> ile aynı;
    /// yalnız ilk satır okunduğundan <paramref name="maxRows"/> sonucu değiştirmez.
    /// </summary>
    public Task<T> ExecuteScalarAsync<T>(
        string sql, IEnumerable<ErpSqlParameter>? parameters = null, int? timeoutSeconds = null, int? maxRows = null, CancellationToken cancellationToken = default)
        => ExecuteScalarAsync<T>(sql, parameters, timeoutSeconds, cancellationToken);

    /// <summary>Yeni, açılmamış bir bağlantı döner (işlemi kendisi yöneten çağıranlar için).</summary>
    public DbConnection CreateConnection() => _connectionFactory.Create();

    private async Task<DbConnection> OpenAsync(Action<string>? onMessage, CancellationToken cancellationToken)
    {
        var connection = _connectionFactory.Create();
        if (onMessage is not null && connection is SqlConnection sql)
        {
            sql.InfoMessage += (_, e) => onMessage(e.Message);
        }
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static DbCommand CreateCommand(DbConnection connection, string sql, IEnumerable<ErpSqlParameter>? parameters, int? timeoutSeconds)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = timeoutSeconds ?? DefaultTimeoutSeconds;
        foreach (var p in parameters ?? [])
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = p.Name;
            parameter.Value = p.Value ?? DBNull.Value;
            if (p.DbType is { } dbType) parameter.DbType = dbType;
            if (p.Size is { } size) parameter.Size = size;
            command.Parameters.Add(parameter);
        }
        return command;
    }
}
