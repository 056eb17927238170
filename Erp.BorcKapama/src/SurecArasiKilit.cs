/*
 * Holds an exclusive, session-owned SQL Server application lock for a firm and period on its own
 * non-pooled connection, for as long as the object lives. `AlAsync` makes one attempt with no wait
 * and returns null when another session holds the lock. After the lock is taken, two paths report
 * its loss through `Kayboldu`: the connection's StateChange event and a periodic `APPLOCK_MODE`
 * poll. `DisposeAsync` first signals a deliberate stop through `_dur`, then releases the lock if
 * it is still held, then closes the connection.
 */
namespace Erp.BorcKapama;

using System.Data;
using Microsoft.Data.SqlClient;

/// <summary>Kapatma akisi suresince firma/donem icin tutulan baglantili SQL uygulama kilidi; kilit kaybinda iptal tokeni tetiklenir.</summary>
public sealed class SurecArasiKilit : IAsyncDisposable, IKilitIzleme
{
    /// <summary>Kilidin hala tutuldugunu denetlemek icin varsayilan yoklama araligi.</summary>
    public static readonly TimeSpan VarsayilanIzlemeAraligi = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The lock belongs to this connection's session, so it is held only while this connection
    /// stays open.
    /// </summary>
    private readonly SqlConnection _cn;
    private readonly string _ad;
    private readonly Task _izleme;
    /// <summary>
    /// `_kayboldu` tells consumers the lock was lost, while `_dur` marks a deliberate shutdown, so
    /// the two cases can be told apart.
    /// </summary>
    private readonly CancellationTokenSource _kayboldu = new();
    private readonly CancellationTokenSource _dur = new();

    /// <summary>Firma/donem icin belirlenimci kilit adi.</summary>
    public static string Ad(int firma, int donem) => $"ErpBorcKapama:{firma:D3}:{donem:D2}";

    private SurecArasiKilit(SqlConnection cn, string ad, TimeSpan aralik)
    {
        _cn = cn;
        _ad = ad;
        // During dispose `_dur` is cancelled before the connection closes, so a close caused by
        // dispose is not reported as a loss.
        _cn.StateChange += (_, e) =>
        {
            if ((e.CurrentState == ConnectionState.Closed || e.CurrentState == ConnectionState.Broken) && !_dur.IsCancellationRequested)
                Kaybet();
        };
        // Polling starts at once, and the task is kept so that `DisposeAsync` can wait for it to
        // finish.
        _izleme = IzleAsync(aralik);
    }

    /// <summary>Tutulan kilidin adi.</summary>
    public string KaynakAdi => _ad;

    /// <summary>Kilit baglantisi koparsa veya kilit kaybolursa iptal edilir.</summary>
    public CancellationToken Kayboldu => _kayboldu.Token;

    private void Kaybet()
    {
        // This can run from both the state handler and the poll, and a token that is already
        // cancelled ignores repeated calls.
        try { _kayboldu.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Kilidin oturumda hala Exclusive olarak tutuldugunu belli araliklarla yoklar; degilse kaybi bildirir.</summary>
    private async Task IzleAsync(TimeSpan aralik)
    {
        using var zamanlayici = new PeriodicTimer(aralik);
        // Errors raised while stopping end the poll quietly, and any other error, such as a failed
        // query, counts as a loss of the lock.
        try
        {
            while (await zamanlayici.WaitForNextTickAsync(_dur.Token).ConfigureAwait(false))
            {
                const string sql = "SELECT APPLOCK_MODE('public', @ad, 'Session')";
                await using var k = new SqlCommand(sql, _cn) { CommandTimeout = 10 };
                k.Parameters.AddWithValue("@ad", _ad);
                // Any result other than the string "Exclusive", including a null, means this
                // session no longer holds the lock, so polling stops after reporting the loss.
                if (await k.ExecuteScalarAsync(_dur.Token).ConfigureAwait(false) is not string mode || mode != "Exclusive")
                {
                    Kaybet();
                    return;
                }
            }
        }
        catch (Exception) when (_dur.IsCancellationRequested) { }
        catch (Exception) when (!_dur.IsCancellationRequested) { Kaybet(); }
    }

    /// <summary>Ayni firma/donem icin baska surec kilidi tutuyorsa null doner.</summary>
    public static Task<SurecArasiKilit?> AlAsync(string baglanti, int firma, int donem, CancellationToken ct)
        => AlAsync(baglanti, Ad(firma, donem), VarsayilanIzlemeAraligi, ct);

    /// <summary>`sp_getapplock` ile oturum sahipli kilidi havuzlanmayan ayri bir baglantida alir; alinamazsa baglantiyi kapatip null doner.</summary>
    public static async Task<SurecArasiKilit?> AlAsync(string baglanti, string ad, TimeSpan izlemeAraligi, CancellationToken ct)
    {
        // Pooling is turned off so that disposing the connection ends the physical session, which
        // makes the server drop the session-owned lock.
        var cn = new SqlConnection(new SqlConnectionStringBuilder(baglanti) { Pooling = false, ApplicationIntent = ApplicationIntent.ReadWrite }.ConnectionString);
        try
        {
            await cn.OpenAsync(ct);
            const string sql = "sp_getapplock";
            await using var k = new SqlCommand(sql, cn) { CommandType = CommandType.StoredProcedure };
            k.Parameters.AddWithValue("@Resource", ad);
            k.Parameters.AddWithValue("@LockMode", "Exclusive");
            k.Parameters.AddWithValue("@LockOwner", "Session");
            // A timeout of 0 means the call does not wait for another holder and returns at once.
            k.Parameters.AddWithValue("@LockTimeout", 0);
            var donus = k.Parameters.Add("@ret", SqlDbType.Int);
            donus.Direction = ParameterDirection.ReturnValue;
            await k.ExecuteNonQueryAsync(ct);
            // `sp_getapplock` returns 0 or 1 when the lock is granted and a negative value when it
            // is not.
            if ((int)donus.Value >= 0)
                return new SurecArasiKilit(cn, ad, izlemeAraligi);
        }
        catch
        {
            // On failure the connection is disposed before the exception is rethrown, so it is not
            // left open.
            await cn.DisposeAsync();
            throw;
        }
        // This point is reached only when the lock was refused.
        await cn.DisposeAsync();
        return null;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Stopping first ends the poll, and it also keeps the coming close from firing `Kaybet`.
        await _dur.CancelAsync();
        // Waiting for the poll ensures it is no longer using `_cn` when the release command runs
        // on it.
        await _izleme;
        try
        {
            // If the lock is already lost or the connection is not open, no release is tried.
            if (_cn.State == ConnectionState.Open && !_kayboldu.IsCancellationRequested)
            {
                const string sql = "sp_releaseapplock";
                await using var k = new SqlCommand(sql, _cn) { CommandType = CommandType.StoredProcedure };
                k.Parameters.AddWithValue("@Resource", _ad);
                k.Parameters.AddWithValue("@LockOwner", "Session");
                await k.ExecuteNonQueryAsync();
            }
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException) { }
        finally
        {
            // Disposing the non-pooled connection ends the session, which also frees the lock if
            // the explicit release failed.
            await _cn.DisposeAsync();
            _dur.Dispose();
        }
    }
}
