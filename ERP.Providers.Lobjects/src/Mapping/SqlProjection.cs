namespace ERP.Providers.Lobjects.Mapping;

/// <summary>Helpers for building <c>SqlQuerySpec</c> projection fragments.</summary>
internal static class SqlProjection
{
    /// <summary>
    /// Returns a SQL fragment with explicit alias. Uses <c>CAST(NULL AS …)</c> when the physical
    /// <paramref name="column"/> is <c>null</c> or empty (firm schema variance).
    /// </summary>
    public static string ColumnOrNull(
        string tableAlias,
        string? column,
        string outputAlias,
        string nullSqlType)
    {
        // Alias and type are required even when the column is present, so bad arguments show up on
        // every call.
        ArgumentException.ThrowIfNullOrWhiteSpace(tableAlias);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputAlias);
        ArgumentException.ThrowIfNullOrWhiteSpace(nullSqlType);
        // Null or blank column means the firm schema lacks it, so a typed NULL keeps the result
        // shape stable. Example: ("i", null, "Code", "varchar(50)") gives "CAST(NULL AS
        // varchar(50)) AS [Code]".
        return string.IsNullOrWhiteSpace(column)
            ? $"CAST(NULL AS {nullSqlType}) AS [{outputAlias}]"
            : $"{tableAlias}.[{column}] AS [{outputAlias}]";
    }

    /// <summary>
    /// Returns a SQL fragment with explicit alias when an expression is available; otherwise
    /// <c>CAST(NULL AS …)</c>.
    /// </summary>
    public static string ExpressionOrNull(
        string? expression,
        string outputAlias,
        string nullSqlType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputAlias);
        ArgumentException.ThrowIfNullOrWhiteSpace(nullSqlType);
        // The expression is appended as written, with no brackets added, so callers must pass
        // complete SQL.
        return string.IsNullOrWhiteSpace(expression)
            ? $"CAST(NULL AS {nullSqlType}) AS [{outputAlias}]"
            : expression + " AS [" + outputAlias + "]";
    }
}
