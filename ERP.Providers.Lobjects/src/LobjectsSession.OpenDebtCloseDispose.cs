/*
 * Opens a session on a late-bound COM application object that lives on a single STA worker, then
 * closes and rolls back debts through it. OpenAsync picks the extension and SQL connection string
 * from request ProviderOptions, falling back to configured options. It creates the object and logs
 * in on the worker, and releases the object if login fails. When no SQL string is supplied, it
 * derives one from the object's database settings through LogoSqlDizesi. The debt methods validate
 * the request, read rows through the SQL helper, make the COM call through ComAsync, then reread
 * rows to classify the result. DisposeAsync sets the shared _disposed flag once, and
 * ThrowIfDisposed checks that flag.
 */
using System.Runtime.InteropServices;
using ERP.Core.Contracts;
using ERP.Core.Data;
using ERP.Core.Exceptions;
using ERP.Core.Models;
using ERP.Providers.Lobjects.Data;
using ERP.Providers.Lobjects.Mapping;
using ERP.Providers.Lobjects.Worker;
using ERP.Shared.Contracts.Ipc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace ERP.Providers.Lobjects;

/// <summary>
/// LOGO LOBJECTS tabanlı oturum.
/// </summary>
internal sealed partial class LobjectsSession : IErpSession
{
    /// <summary>
    /// Returns a session that is already logged in to firm and period. Login failures are rethrown
    /// after the COM object is released, so the caller never receives a half-opened object.
    /// </summary>
    public static async Task<LobjectsSession> OpenAsync(
        StaWorker sta,
        ErpLoginRequest request,
        LobjectsOptions options,
        ILogger<LobjectsSession>? logger,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sta);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        // A non-blank request value wins over the configured one. For example,
        // ProviderOptions["LobjectsExtension"] = " " falls back to options.LoginExtension.
        var effectiveExtension = request.ProviderOptions.TryGetValue("LobjectsExtension", out var ext)
            && !string.IsNullOrWhiteSpace(ext)
                ? ext
                : options.LoginExtension;

        // This is checked before any COM work, so a missing extension fails without creating the
        // object.
        if (string.IsNullOrWhiteSpace(effectiveExtension))
        {
            throw new ErpAuthenticationException(
                "LobjectsExtension bos. appsettings.Logo.LoginExtension veya ProviderOptions['LobjectsExtension'] gerekli.");
        }

        var effectiveSqlConnectionString = request.ProviderOptions.TryGetValue("LogoSqlConnectionString", out var sql)
            && !string.IsNullOrWhiteSpace(sql)
                ? sql
                : options.LogoSqlConnectionString;
        // Stays null when neither source supplies a string; derivation is then attempted after
        // login.
        ErpSqlHelper? logoSql = null;
        if (!string.IsNullOrWhiteSpace(effectiveSqlConnectionString))
        {
            logoSql = new ErpSqlHelper(
                new SqlServerConnectionFactory(effectiveSqlConnectionString!),
                logger: null);
        }

        var clsidGuid = new Guid("72DB412A-6BF5-4920-A002-2AAC679951DF");

        // 1) STA: CoCreateInstance + UnityApplication
        var (unity, version, connectElapsed) = await sta.Submit(
            "lobjects.connect",
            () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();

                // COM olmayan yerde (Windows disi) Logo nesneleri yerine stubs/LogoNesneleri'nin sinifi yaratilir.
                var type = (OperatingSystem.IsWindows()
                    ? Type.GetTypeFromCLSID(clsidGuid, throwOnError: true)
                    : Type.GetType("LogoNesneleri.LogoUygulamasi, LogoNesneleri", throwOnError: true))
                    ?? throw new ErpProviderException($"CLSID {clsidGuid} icin Type cozulemedi.");

                // The object is created inside the worker delegate, so it belongs to that STA
                // thread, and each later call on it is submitted to the same worker.
                var obj = Activator.CreateInstance(type) ??
                    throw new ErpProviderException($"UnityApplication CoCreateInstance basarisiz: CLSID={clsidGuid}.");

                // If the version cannot be read, an empty string is returned instead of failing
                // the connect.
                var ver = SafeReadVersion(obj);
                sw.Stop();
                return (obj, ver, sw.ElapsedMilliseconds);
            },
            cancellationToken).ConfigureAwait(false);

        logger.LogInformation("LOBJECTS instance acildi. Version='{Version}', elapsed={Elapsed}ms",
            version, connectElapsed);

        // 2) LoginEx → CompanyLogin (firma + dönem)
        try
        {
            await sta.Submit(
                "lobjects.login_ex",
                () =>
                {
                    dynamic unitySnapshot = unity;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var ok = (bool)unitySnapshot.LoginEx(
                        request.UserName,
                        request.Password,
                        request.FirmNumber,
                        effectiveExtension);
                    sw.Stop();

                    // The error text is read before the release, because the object can no longer
                    // be queried once it is released.
                    if (!ok)
                    {
                        var err = SafeGetLastError(unity);
                        ReleaseSilently(unity);
                        throw new ErpAuthenticationException(
                            $"LOBJECTS LoginEx basarisiz. firm={request.FirmNumber} user='{request.UserName}' err='{err}'");
                    }

                    var sw2 = System.Diagnostics.Stopwatch.StartNew();
                    // Runs only after LoginEx returns true. Its exceptions reach the outer catch,
                    // which releases the object.
                    unitySnapshot.CompanyLogin(request.FirmNumber, request.PeriodNumber);
                    sw2.Stop();

                    logger.LogInformation(
                        "LOBJECTS login OK. user='{User}' firm={Firm} period={Period} login={LoginMs}ms company={CompanyMs}ms",
                        request.UserName,
                        request.FirmNumber,
                        request.PeriodNumber,
                        sw.ElapsedMilliseconds,
                        sw2.ElapsedMilliseconds);
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Catches every failure, cancellation included. The release uses
            // CancellationToken.None so a cancelled token cannot skip it, and release errors are
            // swallowed so the throw below rethrows the original exception.
            try
            {
                await sta.Submit(
                    "lobjects.release",
                    () => ReleaseSilently(unity),
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // sessizce yut
            }
            throw;
        }

        // Pairs this assembly's version, or "0.0.0" when it has none, with the version string read
        // from the COM object.
        var capabilities = new LobjectsCapabilities(
            typeof(LobjectsSession).Assembly.GetName().Version?.ToString() ?? "0.0.0",
            version);

        // No period bounds are read here, so the period spans the whole DateOnly range.
        var period = new ErpPeriod
        {
            Number = request.PeriodNumber,
            BeginDate = DateOnly.MinValue,
            EndDate = DateOnly.MaxValue,
            IsActive = true
        };

        // The number is formatted to three digits; for example, firm 7 gives "FIRM-007".
        var firm = new ErpFirm { Number = request.FirmNumber, Name = $"FIRM-{request.FirmNumber:D3}" };
        var user = new ErpUserInfo { UserName = request.UserName };

        var oturum = new LobjectsSession(sta, unity, user, firm, period, options, capabilities, logger, logoSql);

        // Logo SQL dizesi verilmediyse LOBJECTS'in kendi DbConn ayarından türet.
        if (logoSql is null)
        {
            try
            {
                // Derivation failures are only logged. The session is still returned without a SQL
                // helper, so the debt operations later throw from EnsureSqlHelper.
                var conn = await oturum.GetDbConnInfoAsync(cancellationToken).ConfigureAwait(false);
                var turetilen = LogoSqlDizesi(conn);
                if (turetilen is not null)
                {
                    oturum._logoSql = new ErpSqlHelper(new SqlServerConnectionFactory(turetilen), logger: null);
                    logger.LogInformation(
                        "Logo SQL bağlantısı LOBJECTS ayarından türetildi: {Server}/{Database} (kimlik: {Kimlik})",
                        conn.Server, conn.Database, conn.HasSqlCredentials ? "SQL" : "Windows");
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    "Logo SQL bağlantısı LOBJECTS ayarından türetilemedi: {Hata}", ex.Message);
            }
        }

        return oturum;
    }

    /// <summary>
    /// LOBJECTS'in DbConn bilgisinden SQL Server bağlantı dizesi üretir; sunucu boşsa null döner.
    /// Kimlik bilgisi yoksa Windows kimliği kullanılır.
    /// </summary>
    public static string? LogoSqlDizesi(ErpDbConnInfo bilgi)
    {
        // A blank server yields null, and OpenAsync then keeps no SQL helper.
        if (string.IsNullOrWhiteSpace(bilgi.Server))
        {
            return null;
        }

        // For example, Server " SRV1 " with Database "DB1" gives Data Source=SRV1 and Initial
        // Catalog=DB1.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = bilgi.Server.Trim(),
            TrustServerCertificate = true,
            ApplicationName = "ErpLogoWorker"
        };

        // Without a database the catalog is left unset, so the server's default catalog for the
        // login applies.
        if (!string.IsNullOrWhiteSpace(bilgi.Database))
        {
            builder.InitialCatalog = bilgi.Database.Trim();
        }

        // The user name is trimmed but the password is used exactly as stored; without SQL
        // credentials, Windows integrated security is used.
        if (bilgi.HasSqlCredentials)
        {
            builder.UserID = bilgi.User.Trim();
            builder.Password = bilgi.Password;
        }
        else
        {
            builder.IntegratedSecurity = true;
        }

        return builder.ConnectionString;
    }

    // ----------------------------------------------------------------- SQL

    public IAsyncEnumerable<ErpRow> ExecSqlReadAsync(
        string sql,
        IReadOnlyDictionary<string, object?>? parameters,
        CancellationToken cancellationToken)
        => UnsupportedEnumerable<ErpRow>(ErpFeature.AdoSql);

    /// <summary>
    /// The returned task is already faulted, so the exception surfaces on await rather than at the
    /// call.
    /// </summary>
    public Task<ErpRawResult> ExecRawAsync(ErpRawPayload payload, CancellationToken cancellationToken)
        => Unsupported<ErpRawResult>(ErpFeature.RawExec);

    // ---------------------------------------------------------- DEBT CLOSE

    /// <summary>
    /// Logo <c>DebtCloseFIFO</c> çağrısı. Önce hedef ödeme satırı okunup denetlenir; COM
    /// çağrısından sonra aynı kartın satırları yeniden okunarak sonuç sınıflandırılır.
    /// </summary>
    public async Task<DebtCloseResult> CloseDebtFifoAsync(DebtCloseFifoRequest request, CancellationToken cancellationToken)
    {
        // The SQL helper is required up front because the target check and the outcome
        // classification both read payment rows through it.
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();

        // Request problems come back as a failed result with Outcome "failed", not as an
        // exception.
        var closeProblem = LobjectsDebtClose.CloseRequestProblem(
            request.TransRef, request.StartDate, request.EndDate);
        if (closeProblem is not null)
            return new DebtCloseResult { Success = false, Outcome = "failed", ErrorMessage = closeProblem };

        // When CloseRowBlock returns a result, that result is returned as is and no COM call is
        // made.
        var target = await ReadPaytransAsync(request.TransRef, cancellationToken).ConfigureAwait(false);
        if (LobjectsDebtClose.CloseRowBlock(target) is { } targetBlock)
            return targetBlock;

        // Compares the caller's expected card, sign, open amount and currency with the target row,
        // and stops before the COM call on any mismatch.
        var mismatch = LobjectsDebtClose.ExpectationProblem(target,
            request.ExpectedCardRef, request.ExpectedSign, request.ExpectedOpen, request.ExpectedCurrency);
        if (mismatch is not null)
            return LobjectsDebtClose.MismatchResult(target, mismatch);

        // Snapshot of the card's rows before the call; CloseResult compares it with the reread
        // rows to find what changed.
        var once = await ReadCardPaytransAsync(target, cancellationToken).ConfigureAwait(false);

        // TransRef is cast to int for the COM call, and both dates are truncated to their date
        // part.
        var (ok, code, error) = await ComAsync($"lobjects.debt.close_fifo[{(int)request.TransRef}]", () =>
        {
            return (bool)_unity.DebtCloseFIFO((int)request.TransRef, request.StartDate.Date, request.EndDate.Date);
        }, cancellationToken).ConfigureAwait(false);

        // Sonuç her halükârda gerçek satırlardan okunur.
        var records = await ReadCardPaytransAsync(target, CancellationToken.None).ConfigureAwait(false);
        // The reread above uses CancellationToken.None, so the classification reflects what the
        // COM call did even if the caller cancelled meanwhile.
        var result = LobjectsDebtClose.CloseResult(ok, target, once, records, code, error);
        _logger?.LogInformation(
            "debt.close_fifo ref {Ref}: {Outcome}, kapanan {Tutar}, degisen satir {Adet}.",
            (int)request.TransRef, result.Outcome, result.ClosedAmount, result.ChangedRows.Count);
        return result;
    }

    /// <summary>
    /// Logo <c>debt.rollback</c> çağrısı: <c>RollBackDebtClose(ref)</c>. Referans olarak verilen
    /// ödeme satırının kapanışı geri alınır.
    /// </summary>
    public async Task<DebtCloseResult> RollbackDebtCloseAsync(DebtRollbackRequest request, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        EnsureSqlHelper();

        var rollbackProblem = LobjectsDebtClose.RollbackRequestProblem(request.TransRef);
        if (rollbackProblem is not null)
            return new DebtCloseResult { Success = false, Outcome = "failed", ErrorMessage = rollbackProblem };

        var target = await ReadPaytransAsync(request.TransRef, cancellationToken).ConfigureAwait(false);
        if (LobjectsDebtClose.RollbackRowBlock(target) is { } targetBlock)
            return targetBlock;

        // Rollback checks card, sign and currency only; the open-amount expectation is passed as
        // null.
        var mismatch = LobjectsDebtClose.ExpectationProblem(target,
            request.ExpectedCardRef, request.ExpectedSign, null, request.ExpectedCurrency);
        if (mismatch is not null)
            return LobjectsDebtClose.MismatchResult(target, mismatch);

        // Rows read before the call, so RollbackResult can diff them against the rows read
        // afterwards.
        var once = await ReadCardPaytransAsync(target, cancellationToken).ConfigureAwait(false);

        var (ok, code, error) = await ComAsync($"lobjects.debt.rollback[{(int)request.TransRef}]", () =>
        {
            return (bool)_unity.RollBackDebtClose((int)request.TransRef);
        }, cancellationToken).ConfigureAwait(false);

        // Reread without cancellation for the same reason as in CloseDebtFifoAsync.
        var records = await ReadCardPaytransAsync(target, CancellationToken.None).ConfigureAwait(false);
        var result = LobjectsDebtClose.RollbackResult(ok, target, once, records, code, error);
        // The ClosedAmount of the rollback result is logged as the difference.
        _logger?.LogInformation(
            "debt.rollback ref {Ref}: {Outcome}, fark {Tutar}, degisen satir {Adet}.",
            (int)request.TransRef, result.Outcome, result.ClosedAmount, result.ChangedRows.Count);
        return result;
    }

    /// <summary>
    /// COM çağrısını STA worker'da çalıştırır ve (success, code, error) üçlüsünü döner.
    /// </summary>
    private Task<(bool Ok, int? Code, string? Error)> ComAsync(string ad, Func<bool> cagri, CancellationToken ct)
        => _sta.Submit(ad, () =>
        {
            bool ok;
            try
            {
                // Exceptions other than cancellation become a failed triple that carries the
                // exception message; cancellation propagates to the caller.
                ok = cagri();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                var err = (ex as COMException)?.Message ?? ex.Message;
                return (false, SonHataKodu(), err);
            }
            // SonHataKodu is read after the call in both paths. A false return takes its error
            // text from GetLastErrorString, and a success carries no error.
            return (ok, SonHataKodu(), ok ? null : ((string?)SafeGetLastError(_unity) ?? "Islem basarisiz."));
        }, ct);

    public async ValueTask DisposeAsync()
    {
        // Only the first caller sees 0 and disconnects. For two concurrent calls, the second sees
        // 1 and returns, and later ThrowIfDisposed checks fail.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            // CancellationToken.None ensures the disconnect is still submitted to the worker.
            await _sta.Submit(
                "lobjects.disconnect",
                () =>
                {
                    try
                    {
                        // A failed Disconnect is only logged, and the finally block still releases
                        // the object.
                        _unity.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "LOBJECTS Disconnect istisna firlatti.");
                    }
                    finally
                    {
                        ReleaseSilently(_unity);
                    }
                },
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Worker failures are logged and not rethrown, so DisposeAsync does not throw.
            _logger?.LogWarning(ex, "LobjectsSession Dispose sirasinda istisna.");
        }
    }

    // -------------------------------------------------------------- helpers

#pragma warning disable CS1998
    private Task<T> Unsupported<T>(ErpFeature feature)
        => Task.FromException<T>(new ErpUnsupportedFeatureException(feature));

    private static async IAsyncEnumerable<T> UnsupportedEnumerable<T>(ErpFeature feature)
#pragma warning restore CS1998
    {
        throw new ErpUnsupportedFeatureException(feature);
        yield break;
    }

    /// <summary>
    /// Volatile.Read pairs with the Interlocked.Exchange in DisposeAsync, so other threads see the
    /// flag.
    /// </summary>
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

    private void EnsureSqlHelper()
    {
        if (_logoSql is null)
        {
            throw new ErpProviderException(
                "Logo SQL connection string yapilandirilmamis. appsettings.Logo.LogoSqlConnectionString " +
                "veya ProviderOptions['LogoSqlConnectionString'] gerekli.");
        }
    }

    private static string SafeReadVersion(dynamic? instance)
    {
        try
        {
            // A null Version, or any exception such as a missing member, yields an empty string.
            return (string)instance.Version ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string? SafeGetLastError(dynamic? instance)
    {
        try
        {
            // A failing call yields a fixed text instead of propagating, so callers always get a
            // message to include.
            return (string)instance.GetLastErrorString() ?? string.Empty;
        }
        catch
        {
            return "(GetLastErrorString cagrisi basarisiz)";
        }
    }

    /// <summary>
    /// Logo COM nesnesini güvenli bırak + ardından GC reset.
    /// </summary>
    private static void ReleaseSilently(dynamic? comObject)
    {
        try
        {
            // Objects that are not COM objects are not released, but the GC steps below still run.
            if (comObject is not null && Marshal.IsComObject(comObject))
            {
                Marshal.FinalReleaseComObject(comObject);
            }
        }
        catch
        {
            // sessizce yut
        }
        finally
        {
            // Collect, wait for finalizers, then collect again, so objects freed by finalizers are
            // reclaimed in the second pass.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }
}
