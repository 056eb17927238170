namespace ERP.Providers.Lobjects.Mapping;

/// <summary>Item delete cascade — hareket ve varyant atama sayimlari icin SQL yardimcilari.</summary>
internal static class ItemCascadeSql
{
    /// <summary>Hareket sayim toplami — firmanin tum donem STLINE tablolarinda STOCKREF = @r.</summary>
    public static string MovementCount(int firmNumber) => $"""
DECLARE @s nvarchar(max) = N'';
SELECT @s = @s + N'SELECT COUNT(*) AS N FROM dbo.' + QUOTENAME(name) + N' WHERE STOCKREF = @r UNION ALL '
FROM sys.tables WHERE name LIKE 'LG[_]{firmNumber:D3}[_][0-9][0-9][_]STLINE';
IF LEN(@s) = 0 SELECT CAST(0 AS int);
ELSE BEGIN SET @s = N'SELECT SUM(N) FROM (' + LEFT(@s, LEN(@s) - 10) + N') x'; EXEC sp_executesql @s, N'@r bigint', @r = @r; END
""";

    /// <summary>Varyant atama sayimi — firma tablo yoksa 0.</summary>
    public static string VariantAssignCount(int firmNumber) => $"""
IF OBJECT_ID(N'dbo.{LobjectsTableNames.VrntCharAsgn(firmNumber)}') IS NULL SELECT CAST(0 AS int);
ELSE SELECT COUNT(*) FROM dbo.{LobjectsTableNames.VrntCharAsgn(firmNumber)} WHERE ITEMREF = @r;
""";

    /// <summary>Cascade istenmis, <paramref name="variantCount"/> &gt; 0 ve hareket yoksa once varyantlar silinir.</summary>
    public static bool DeleteVariantsFirst(bool cascade, int variantCount, int movementCount)
        => cascade && variantCount > 0 && movementCount == 0;
}
