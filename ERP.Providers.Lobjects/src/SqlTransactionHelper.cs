using System.Data.Common;
using System.Diagnostics;

namespace ERP.Providers.Lobjects;

/// <summary>
/// STA iş parçacığında Logo SQL bağlantısı üzerinde açılan işlemleri tutar; veri değişikliğinden
/// sonra <see cref="SafeCommitTransactions"/> hepsini onaylayıp bağlantıları kapatır.
/// </summary>
internal static class SqlTransactionHelper
{
    [ThreadStatic] private static List<DbTransaction>? t_acik;

    /// <summary>Bağlantıyı açıp üzerinde işlem başlatır; bu iş parçacığında açık işlem sayısını döner.</summary>
    public static int Begin(DbConnection connection)
    {
        connection.Open();
        (t_acik ??= []).Add(connection.BeginTransaction());
        return t_acik.Count;
    }

    /// <summary>Bu iş parçacığında en son açılan işlem; yoksa null.</summary>
    public static DbTransaction? Current => t_acik is { Count: > 0 } acik ? acik[^1] : null;

    /// <summary>
    /// Bu iş parçacığındaki açık işlemlerin hepsini onaylar ve bağlantılarını kapatır; onaylanamayan
    /// işlem geri alınmış olur ve <paramref name="label"/> ile iz kaydına yazılır, hata fırlatılmaz.
    /// </summary>
    public static void SafeCommitTransactions(string? label)
    {
        if (t_acik is null) return;
        foreach (var tx in t_acik)
        {
            var connection = tx.Connection;
            try { tx.Commit(); }
            catch (Exception ex) { Trace.TraceWarning($"COMMIT basarisiz [{label}]: {ex.Message}"); }
            finally
            {
                tx.Dispose();
                connection?.Dispose();
            }
        }
        t_acik.Clear();
    }
}
