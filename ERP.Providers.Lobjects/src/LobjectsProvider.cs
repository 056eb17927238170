/*
 * Exposes a Logo Tiger LOBJECTS backend through IErpProvider. Every session this provider opens
 * shares one StaWorker, which is created on first use and guarded by a double-checked lock. Logins
 * are serialized by _sessionLock, so only one LobjectsSession.OpenAsync runs at a time per
 * provider. The diagnostic methods (connection info, data object read, type scan and write
 * self-test) each open a temporary session through LoginAsync and dispose it with await using.
 * Disposal runs once and shuts down the worker, then both semaphores.
 */
using System.Globalization;
using System.Text;
using ERP.Core.Contracts;
using ERP.Core.Exceptions;
using ERP.Core.Models;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects.Worker;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Logo Tiger → LOBJECTS.DLL <see cref="IErpProvider"/> uygulaması.
/// Runtime köprüsü: System.Runtime.InteropServices -> COM STA thread üzerinde çağrılır
/// (bkz. <see cref="StaWorker"/>).
/// </summary>
public sealed class LobjectsProvider : IErpProvider, IAsyncDisposable
{
    private readonly LobjectsOptions _options;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<LobjectsProvider> _logger;

    /// <summary>
    /// Created lazily by EnsureStaAsync and shared by every session; it is read without a lock on
    /// the fast path.
    /// </summary>
    private StaWorker? _sta;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private readonly SemaphoreSlim _sessionLock = new(1, 1);
    /// <summary>
    /// 0 while alive and 1 after DisposeAsync; it is an int so Interlocked.Exchange can flip it
    /// atomically.
    /// </summary>
    private int _disposed;

    public LobjectsProvider(IOptions<LobjectsOptions> options, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        _options = options.Value;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<LobjectsProvider>();
        // Capabilities are fixed at construction, and the backend version is always reported as
        // "unknown".
        Capabilities = new LobjectsCapabilities(
            providerVersion: typeof(LobjectsProvider).Assembly.GetName().Version?.ToString() ?? "0.0.0",
            backendVersion: "unknown");
    }

    public string Name => "lobjects";

    public string Version => typeof(LobjectsProvider).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    public IErpCapabilities Capabilities { get; }

    public async Task<IErpSession> LoginAsync(ErpLoginRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ThrowIfDisposed();

        // The worker is ensured before the session lock is taken, so a slow first start holds only
        // _initLock.
        var sta = await EnsureStaAsync(cancellationToken).ConfigureAwait(false);

        // LOBJECTS.DLL girisi firma basina kilitli: esanli login acilislarini serilestir.
        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var sessionLogger = _loggerFactory.CreateLogger<LobjectsSession>();
            // The session lock covers only the opening call; once OpenAsync returns, the lock is
            // released and the session is used outside it.
            return await LobjectsSession.OpenAsync(sta, request, _options, sessionLogger, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    private async Task<StaWorker> EnsureStaAsync(CancellationToken cancellationToken)
    {
        // Nothing in this class sets _sta back to null, so once it is set a plain read without the
        // lock is enough.
        var existing = _sta;
        if (existing != null)
        {
            return existing;
        }

        await _initLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-checked under the lock because two callers can both see null on the fast path;
            // the first creates the worker and the second returns that same instance.
            if (_sta == null)
            {
                _logger.LogInformation("StaWorker baslatiliyor (queueCapacity={Cap}).", _options.WorkerQueueCapacity);
                _sta = new StaWorker("ErpLobjectsSta", _loggerFactory.CreateLogger<StaWorker>(), _options.WorkerQueueCapacity);
            }

            return _sta;
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// LOBJECTS'in kendi acik baglanti bilgisini (GetDBConnInfo) okur. Bu cagri icin
    /// gecici bir oturum acilip kapatilir.
    /// </summary>
    public async Task<ErpDbConnInfo> GetDbConnInfoAsync(ErpLoginRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ThrowIfDisposed();

        // await using closes the temporary session even when the call below throws; LoginAsync
        // returns the interface, so the type check gates access to the LOBJECTS-only method.
        await using var session = await LoginAsync(request, cancellationToken).ConfigureAwait(false);
        if (session is not LobjectsSession lobjectsSession)
        {
            throw new ErpProviderException("GetDbConnInfo yalnizca LOBJECTS oturumunda desteklenir.");
        }

        return await lobjectsSession.GetDbConnInfoAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// LOBJECTS.ReadDataObject ile tek bir data object'i XML olarak okur (probe/diagnostik).
    /// Her cagri icin gecici oturum acip kapatir.
    /// </summary>
    public async Task<string> ReadDataObjectXmlAsync(ErpLoginRequest request, int dataObjectType, int logicalRef, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ThrowIfDisposed();

        await using var session = await LoginAsync(request, cancellationToken).ConfigureAwait(false);
        if (session is not LobjectsSession lobjectsSession)
        {
            throw new ErpProviderException("ReadDataObject yalnizca LOBJECTS oturumunda desteklenir.");
        }

        return await lobjectsSession.ReadDataObjectXmlAsync(dataObjectType, logicalRef, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Yazma yolu oz-testi: sablon item'i okur, gecici kodla kopyasini olusturur, geri okur
    /// ve her durumda siler. Sonuc rapor metni.
    /// </summary>
    public async Task<string> RunItemWriteSelfTestAsync(ErpLoginRequest request, string templateCode, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(templateCode);
        ThrowIfDisposed();

        var report = new StringBuilder();
        await using var session = await LoginAsync(request, cancellationToken).ConfigureAwait(false);
        if (session is not LobjectsSession lobjectsSession)
        {
            // Unlike the other diagnostic methods, a wrong session type here produces a FAIL
            // report string instead of an exception.
            return "FAIL: LOBJECTS oturumu degil.";
        }

        var template = await lobjectsSession.GetItemByCodeAsync(templateCode, cancellationToken).ConfigureAwait(false);
        if (!template.Success || template.Value is null)
        {
            return $"FAIL: sablon item '{templateCode}' okunamadi: {template.Message}";
        }

        report.AppendLine($"1) Sablon okundu: {templateCode} (UnitSet={template.Value.UnitSetCode}, Card={template.Value.CardType})");

        // Builds the test code as "ZZTEST" followed by the current tick count in invariant digits,
        // so there are no culture-specific separators.
        var testCode = "ZZTEST" + DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture);
        // The record copy keeps the template's other values, such as unit set and card type, and
        // replaces only Code and Name.
        ErpItem testItem = template.Value with { Code = testCode, Name = "TEST - SILINECEK (write-selftest)" };
        try
        {
            var created = await lobjectsSession.UpsertItemAsync(testItem, cancellationToken).ConfigureAwait(false);
            report.AppendLine($"2) CREATE {testCode}: {(created.Success ? "OK" : "FAIL — " + created.Message)}");
            if (created.Success)
            {
                var readBack = await lobjectsSession.GetItemByCodeAsync(testCode, cancellationToken).ConfigureAwait(false);
                report.AppendLine($"3) READBACK {testCode}: {(readBack.Success ? "OK (kayit olustu)" : "FAIL — bulunamadi")}");
            }
        }
        finally
        {
            // Cleanup runs whether creation succeeded, failed or threw, so a partly created record
            // is still targeted. A delete failure is written into the report instead of escaping
            // and hiding an earlier exception.
            try
            {
                var deleted = await lobjectsSession.DeleteItemAsync(testCode, cancellationToken).ConfigureAwait(false);
                report.AppendLine($"4) CLEANUP DELETE {testCode}: {(deleted.Success ? "OK (silindi)" : "FAIL — " + deleted.Message + "  >>> ELLE SIL!")}");
            }
            catch (Exception ex)
            {
                report.AppendLine($"4) CLEANUP DELETE {testCode}: EXCEPTION {ex.Message}  >>> ELLE SIL!");
            }
        }

        // The report has up to four numbered lines; step 3 appears only when creation succeeded,
        // and step 2 is missing if the create call threw.
        return report.ToString();
    }

    /// <summary>
    /// Aktif firma/donemde alt data object'leri tarar (LOBJECTS.ExDataObjCode). Sonuc rapor metni.
    /// </summary>
    public async Task<string> ScanDataObjectTypesAsync(ErpLoginRequest request, int maxType, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ThrowIfDisposed();

        await using var session = await LoginAsync(request, cancellationToken).ConfigureAwait(false);
        if (session is not LobjectsSession lobjectsSession)
        {
            throw new ErpProviderException("Scan yalnizca LOBJECTS oturumunda desteklenir.");
        }

        // maxType is passed through unchanged; the scan and its report format are handled by the
        // session.
        return await lobjectsSession.ScanDataObjectTypesAsync(maxType, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange returns the previous value, so only the first caller continues; repeated calls
        // return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        var sta = _sta;
        if (sta != null)
        {
            // The worker is shut down before the semaphores are disposed.
            await sta.DisposeAsync().ConfigureAwait(false);
        }

        _initLock.Dispose();
        _sessionLock.Dispose();
    }

    private void ThrowIfDisposed()
    {
        // The volatile read pairs with the Interlocked write in DisposeAsync so other threads see
        // the flag; it is checked only on entry, not after later awaits.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }
}
