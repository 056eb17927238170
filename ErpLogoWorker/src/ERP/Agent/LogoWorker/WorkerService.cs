/*
 * Runs a worker that accepts one orchestrator connection on a named pipe, answers method calls
 * against a Logo Objects session, and reports health until it is told to stop or loses the
 * connection. RunAsync waits for the client while RegisterHandlers attaches the request and
 * notification handlers to the new IpcSession, then loops on a 10-second timer that sends
 * event.health built by CurrentMetrics. The handlers share _session, _state, _drainRequested and
 * the two job counters. lobjects.login must succeed first, because every other lobjects.* handler
 * throws WorkerNotReady while _session is null. When the loop ends, CleanupAsync disposes the Logo
 * session, the IPC session, the pipe and the provider.
 */
using System.Diagnostics;
using System.IO.Pipes;
using ERP.Agent.Shared.Ipc;
using ERP.Core.Models.Entities;
using ERP.Providers.Lobjects;
using ERP.Shared.Contracts.Ipc;
using Microsoft.Extensions.Logging;
using LobjectsArpGetReq = ERP.Shared.Contracts.Ipc.ArpGetRequest;
using LobjectsArpGetRes = ERP.Shared.Contracts.Ipc.ArpGetResult;
using LobjectsArpQueryReq = ERP.Shared.Contracts.Ipc.ArpQueryRequest;
using LobjectsArpQueryRes = ERP.Shared.Contracts.Ipc.ArpQueryResult;
using LobjectsArpUpsertReq = ERP.Shared.Contracts.Ipc.ArpUpsertRequest;
using LobjectsArpUpsertRes = ERP.Shared.Contracts.Ipc.ArpUpsertResult;
using LobjectsArpDeleteReq = ERP.Shared.Contracts.Ipc.ArpDeleteRequest;
using LobjectsArpDeleteRes = ERP.Shared.Contracts.Ipc.ArpDeleteResult;
using LobjectsBankVoucherReq = ERP.Shared.Contracts.Ipc.BankVoucherRequest;
using LobjectsBankVoucherPreviewRes = ERP.Shared.Contracts.Ipc.BankVoucherPreviewResult;
using LobjectsBankVoucherCreateRes = ERP.Shared.Contracts.Ipc.BankVoucherCreateResult;
using LobjectsBankVoucherKeyReq = ERP.Shared.Contracts.Ipc.BankVoucherKeyRequest;
using LobjectsBankVoucherInfoRes = ERP.Shared.Contracts.Ipc.BankVoucherInfoResult;
using LobjectsBankVoucherDeleteRes = ERP.Shared.Contracts.Ipc.BankVoucherDeleteResult;
using LobjectsInvoiceLinePatchReq = ERP.Shared.Contracts.Ipc.InvoiceLinePatchRequest;
using LobjectsInvoiceLinePatchRes = ERP.Shared.Contracts.Ipc.InvoiceLinePatchResult;
using LobjectsSalesInvoiceGetReq = ERP.Shared.Contracts.Ipc.SalesInvoiceGetRequest;
using LobjectsSalesInvoiceGetRes = ERP.Shared.Contracts.Ipc.SalesInvoiceGetResult;
using LobjectsSalesInvoiceQueryReq = ERP.Shared.Contracts.Ipc.SalesInvoiceQueryRequest;
using LobjectsSalesInvoiceQueryRes = ERP.Shared.Contracts.Ipc.SalesInvoiceQueryResult;
using LobjectsArapVoucherGetReq = ERP.Shared.Contracts.Ipc.ArapVoucherGetRequest;
using LobjectsArapVoucherGetRes = ERP.Shared.Contracts.Ipc.ArapVoucherGetResult;
using LobjectsArapVoucherQueryReq = ERP.Shared.Contracts.Ipc.ArapVoucherQueryRequest;
using LobjectsArapVoucherQueryRes = ERP.Shared.Contracts.Ipc.ArapVoucherQueryResult;
using LobjectsSalesOrderGetReq = ERP.Shared.Contracts.Ipc.SalesOrderGetRequest;
using LobjectsSalesOrderGetRes = ERP.Shared.Contracts.Ipc.SalesOrderGetResult;
using LobjectsSalesOrderQueryReq = ERP.Shared.Contracts.Ipc.SalesOrderQueryRequest;
using LobjectsSalesOrderQueryRes = ERP.Shared.Contracts.Ipc.SalesOrderQueryResult;
using LobjectsGlAccountGetReq = ERP.Shared.Contracts.Ipc.GlAccountGetRequest;
using LobjectsGlAccountGetRes = ERP.Shared.Contracts.Ipc.GlAccountGetResult;
using LobjectsGlAccountQueryReq = ERP.Shared.Contracts.Ipc.GlAccountQueryRequest;
using LobjectsGlAccountQueryRes = ERP.Shared.Contracts.Ipc.GlAccountQueryResult;
using LobjectsGlAccountUpsertReq = ERP.Shared.Contracts.Ipc.GlAccountUpsertRequest;
using LobjectsGlAccountUpsertRes = ERP.Shared.Contracts.Ipc.GlAccountUpsertResult;
using LobjectsGlAccountDeleteReq = ERP.Shared.Contracts.Ipc.GlAccountDeleteRequest;
using LobjectsGlAccountDeleteRes = ERP.Shared.Contracts.Ipc.GlAccountDeleteResult;
using LobjectsGlVoucherGetReq = ERP.Shared.Contracts.Ipc.GlVoucherGetRequest;
using LobjectsGlVoucherGetRes = ERP.Shared.Contracts.Ipc.GlVoucherGetResult;
using LobjectsGlVoucherQueryReq = ERP.Shared.Contracts.Ipc.GlVoucherQueryRequest;
using LobjectsGlVoucherQueryRes = ERP.Shared.Contracts.Ipc.GlVoucherQueryResult;
using LobjectsGlVoucherUpsertReq = ERP.Shared.Contracts.Ipc.GlVoucherUpsertRequest;
using LobjectsGlVoucherUpsertRes = ERP.Shared.Contracts.Ipc.GlVoucherUpsertResult;
using LobjectsGlVoucherDeleteReq = ERP.Shared.Contracts.Ipc.GlVoucherDeleteRequest;
using LobjectsGlVoucherDeleteRes = ERP.Shared.Contracts.Ipc.GlVoucherDeleteResult;
using LobjectsGlVoucherCancelReq = ERP.Shared.Contracts.Ipc.GlVoucherCancelRequest;
using LobjectsGlVoucherCancelRes = ERP.Shared.Contracts.Ipc.GlVoucherDeleteResult;

namespace ERP.Agent.LogoWorker;

/// <summary>
/// Logo Object Server iscisi: named pipe server olarak orchestrator'a baglanir,
/// metod cagrilari icin handler kaydeder ve LobjectsProvider uzerinden Logo'ya erisir.
/// </summary>
internal sealed class WorkerService
{
    /// <summary>
    /// Holds the server stream returned by the accept so it can sit in the acceptResult tuple next
    /// to the IpcSession. CleanupAsync disposes the stream through Pipe, after the session.
    /// </summary>
    private sealed class NamedPipeServerHandle
    {
        public NamedPipeServerStream Pipe { get; }
        public NamedPipeServerHandle(NamedPipeServerStream pipe)
        {
            Pipe = pipe;
        }
    }

    /// <summary>
    /// Only WorkerId (logging and metrics) and PipeName (the pipe to listen on) are read from the
    /// startup arguments in this class.
    /// </summary>
    private readonly WorkerStartupArgs _args;
    /// <summary>
    /// Creates the Logo session at login. CleanupAsync disposes it last, whether or not a login
    /// ever happened.
    /// </summary>
    private readonly LobjectsProvider _provider;
    private readonly ILogger<WorkerService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Null until lobjects.login succeeds, and only CleanupAsync sets it back to null. Within one
    /// run a second login is therefore refused with 'zaten login' instead of replacing the session.
    /// </summary>
    private LobjectsSession? _session;
    /// <summary>
    /// Changed only through Interlocked.Increment and read through Interlocked.Read, so a 64-bit
    /// value is never read half-written. A handler that returns a result with Success false still
    /// counts as completed; only a thrown exception counts as failed. The not-logged-in and null
    /// checks throw before the try block, so those calls count as neither.
    /// </summary>
    private long _jobsCompleted;
    private long _jobsFailed;
    /// <summary>
    /// Holds the enum default until the pipe is accepted, then Idle. Data handlers set Busy for the
    /// call and restore Idle or Draining. The drain and shutdown notifications and RunAsync also
    /// write it, and CurrentMetrics reports it.
    /// </summary>
    private WorkerState _state;
    /// <summary>
    /// Set by worker.drain or worker.shutdown and never cleared. Afterwards every handler's finally
    /// leaves the state at Draining instead of Idle, and the health loop exits at the first tick
    /// where the worker is not Busy.
    /// </summary>
    private bool _drainRequested;
    /// <summary>
    /// Starts when the service object is built, not when the pipe connects, so reported uptime
    /// includes the time spent waiting for the orchestrator.
    /// </summary>
    private readonly Stopwatch _uptimeSw = Stopwatch.StartNew();

    /// <summary>
    /// Only stores the dependencies and creates the logger; nothing listens or connects until
    /// RunAsync is called.
    /// </summary>
    public WorkerService(WorkerStartupArgs args, LobjectsProvider provider, ILoggerFactory loggerFactory)
    {
        _args = args;
        _provider = provider;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<WorkerService>();
    }

    /// <summary>
    /// Returns 0 on a normal end or cancellation and 1 on any other exception. The finally block
    /// runs in both cases, so cleanup always happens and the state always ends as Stopped. Stopped
    /// also overwrites the Crashed value set just before the return.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Worker {WorkerId} basliyor, pipe={Pipe}", _args.WorkerId, _args.PipeName);

        // Pipe ve session tek bir degiskende tutulur; fault/cancel durumunda
        // her ikisi de finally'de tek bir yerden Dispose edilir.
        (NamedPipeServerHandle Pipe, IpcSession Session)? acceptResult = null;
        // Stays null if AcceptClientAsync throws or is cancelled. CleanupAsync then skips the IPC
        // session and pipe and only disposes the provider.
        try
        {
            // The callback gives RegisterHandlers the new IpcSession together with stoppingToken.
            // The returned tuple carries the connected stream and that same session.
            var (pipeStream, session) = await NamedPipeTransport.AcceptClientAsync(
                _args.PipeName,
                stoppingToken,
                _logger,
                s => RegisterHandlers(s, stoppingToken)).ConfigureAwait(false);

            // Stored straight after the accept, before the timer loop can throw, so the finally
            // block can dispose both the stream and the session.
            acceptResult = (new NamedPipeServerHandle(pipeStream), session);
            // Idle here only means connected. lobjects.* calls other than login still fail with
            // WorkerNotReady until a login succeeds.
            _state = WorkerState.Idle;
            _logger.LogInformation("Worker {WorkerId} hazir, orchestrator bagli.", _args.WorkerId);

            // Periyodik health event (her 10 sn) - drain durumunda en az bir tick bekle.
            using var metricsTimer = new PeriodicTimer(TimeSpan.FromSeconds(10));
            // The first health event goes out 10 s after connecting, not at once. When
            // stoppingToken fires, WaitForNextTickAsync throws OperationCanceledException, which
            // the catch below treats as a normal shutdown, so RunAsync returns 0.
            while (await metricsTimer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                // Set by the worker.shutdown notification. The check comes before the send, so no
                // health event follows a shutdown seen here. If a request was Busy when shutdown
                // arrived, its finally turns Stopped into Draining because the drain flag is also
                // set, and the drain check below then ends the loop on that same tick, after one
                // more health event.
                if (_state == WorkerState.Stopped)
                {
                    break;
                }

                try
                {
                    // A failed send is taken as a lost orchestrator. It is logged only at Debug
                    // level and breaks the loop, so RunAsync cleans up and returns 0, not 1.
                    await session.NotifyAsync("event.health", CurrentMetrics(), stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Health notify hata; muhtemelen orchestrator kapandi.");
                    break;
                }

                // The check runs after the send, so the orchestrator gets one last health event
                // showing Draining. While a request stays Busy the loop keeps ticking. For
                // example, a drain at 3 s during a call that ends at 25 s skips the 10 s and 20 s
                // ticks and exits on the 30 s tick.
                if (_drainRequested && _state != WorkerState.Busy)
                {
                    _logger.LogInformation("Worker {WorkerId} drain bitirdi, cikis.", _args.WorkerId);
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // normal shutdown
        }
        catch (Exception ex)
        {
            // Exceptions from AcceptClientAsync also land here. A failed accept therefore returns
            // 1 with acceptResult still null.
            _logger.LogError(ex, "Worker {WorkerId} fatal hata.", _args.WorkerId);
            _state = WorkerState.Crashed;
            return 1;
        }
        finally
        {
            // Awaited inside finally, so RunAsync does not return until every dispose step has
            // been tried, including after the health-send and drain breaks.
            await CleanupAsync(acceptResult).ConfigureAwait(false);
            _state = WorkerState.Stopped;
        }

        return 0;
    }

    /// <summary>
    /// Pipe accept sirasinda IpcSession'a kaydedilir.
    /// </summary>
    private void RegisterHandlers(IpcSession session, CancellationToken stoppingToken)
    {
        // Both timestamps are read from the worker clock within one expression, so they are
        // effectively equal. The caller can measure a round trip only against its own send time.
        // The payload is ignored, and no login is needed.
        session.OnRequest<JsonElementContainer, WorkerPingResult>("worker.ping", (_, _) =>
            Task.FromResult(new WorkerPingResult
            {
                SentAtUtc = DateTimeOffset.UtcNow,
                ReceivedAtUtc = DateTimeOffset.UtcNow
            }));

        // Answers before login and in any state, with the same kind of snapshot the health loop
        // pushes every 10 s.
        session.OnRequest<JsonElementContainer, WorkerMetrics>("worker.metrics", (_, _) =>
            Task.FromResult(CurrentMetrics()));

        // Unlike the other lobjects handlers, login reports problems inside the result (Success
        // false plus ErrorMessage) instead of throwing IpcException. It does not switch to Busy,
        // and a failure leaves _session null so the caller can retry.
        session.OnRequest<LobjectsLoginRequest, LobjectsLoginResult>("lobjects.login", async (req, ct) =>
        {
            if (req is null)
            {
                return new LobjectsLoginResult { Success = false, ErrorMessage = "request null" };
            }
            // A second call while a session exists is answered at once. It does not touch the
            // existing session, the state or the counters.
            if (_session is not null)
            {
                return new LobjectsLoginResult { Success = false, ErrorMessage = "zaten login" };
            }

            try
            {
                // Option keys are matched case-insensitively. LobjectsExtension is always passed,
                // even when it is null. LogoSqlConnectionString is added only when it has
                // non-whitespace text, so a blank value leaves the key out entirely.
                var providerOptions = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["LobjectsExtension"] = req.LobjectsExtension,
                };
                if (!string.IsNullOrWhiteSpace(req.LogoSqlConnectionString))
                {
                    providerOptions["LogoSqlConnectionString"] = req.LogoSqlConnectionString;
                }
                var erpReq = new ERP.Core.Models.ErpLoginRequest
                {
                    UserName = req.UserName,
                    Password = req.Password,
                    FirmNumber = req.FirmNumber,
                    PeriodNumber = req.PeriodNumber,
                    ProviderOptions = providerOptions,
                };
                // The cast expects the provider to return a LobjectsSession. Any other type throws
                // InvalidCastException, and the catch below turns that into a failed login result.
                _session = (LobjectsSession)await _provider.LoginAsync(erpReq, ct).ConfigureAwait(false);
                _state = WorkerState.Idle;
                // A successful login counts as a completed job in the metrics, and the reply
                // carries the backend version reported by the new session.
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsLoginResult
                {
                    Success = true,
                    BackendVersion = _session.BackendVersion
                };
            }
            catch (Exception ex)
            {
                // A failure increments JobsFailed and then sends event.login_failed with the
                // exception message. Any error from that notify is swallowed, so the caller still
                // gets the failure result with the same message.
                Interlocked.Increment(ref _jobsFailed);
                _logger.LogWarning(ex, "Worker login basarisiz.");
                try
                {
                    await session.NotifyAsync("event.login_failed", new { Message = ex.Message }, ct).ConfigureAwait(false);
                }
                catch
                {
                }

                return new LobjectsLoginResult { Success = false, ErrorMessage = ex.Message };
            }
        });

        // Pattern shared by the data handlers. The login check comes before the Busy switch, so a
        // WorkerNotReady throw changes neither the state nor the counters. The firm sequence is
        // turned into an array before the counter moves.
        session.OnRequest<JsonElementContainer, ERP.Core.Models.ErpFirm[]>("lobjects.list_firms", async (_, ct) =>
        {
            if (_session is null)
            {
                throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            }
            _state = WorkerState.Busy;
            try
            {
                var firms = await _session.ListFirmsAsync(ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return firms.ToArray();
            }
            catch
            {
                Interlocked.Increment(ref _jobsFailed);
                throw;
            }
            finally
            {
                // Runs on success and on a throw. If a drain arrived during the call, the state
                // becomes Draining here, which lets the health loop finish on its next tick.
                _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle;
            }
        });

        // Needs only the firm number from the request. A null request throws InvalidParams before
        // any state change.
        session.OnRequest<ListPeriodsRequest, ERP.Core.Models.ErpPeriod[]>("lobjects.list_periods", async (req, ct) =>
        {
            if (_session is null)
            {
                throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            }
            if (req is null)
            {
                throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            }
            _state = WorkerState.Busy;
            try
            {
                var periods = await _session.ListPeriodsAsync(req.FirmNumber, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return periods.ToArray();
            }
            catch
            {
                Interlocked.Increment(ref _jobsFailed);
                throw;
            }
            finally
            {
                _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle;
            }
        });

        // Found is true whenever the session returns any non-null XML. A null result is reported
        // as not found rather than as an error, and it still counts as a completed job.
        session.OnRequest<GenericDataGetRequest, GenericDataGetResult>("lobjects.data.get", async (req, ct) =>
        {
            if (_session is null)
            {
                throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            }
            if (req is null)
            {
                throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            }
            _state = WorkerState.Busy;
            try
            {
                var xml = await _session.ReadDataObjectXmlAsync(req.DataObjectType, req.LogicalRef, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new GenericDataGetResult { Found = xml != null, Xml = xml };
            }
            catch
            {
                Interlocked.Increment(ref _jobsFailed);
                throw;
            }
            finally
            {
                _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle;
            }
        });

        // A missing LogicalRef is passed to the inspector as 0. The lines it produces are returned
        // unchanged.
        session.OnRequest<DiagInspectRequest, DiagInspectResult>(
            "lobjects.diag.inspect",
            async (req, ct) =>
            {
                if (_session is null)
                {
                    throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
                }
                if (req is null)
                {
                    throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
                }
                _state = WorkerState.Busy;
                try
                {
                    var lines = await _session
                        .InspectDataObjectToListAsync(req.DataObjectType, req.LogicalRef ?? 0, ct)
                        .ConfigureAwait(false);
                    Interlocked.Increment(ref _jobsCompleted);
                    return new DiagInspectResult { Lines = lines };
                }
                catch
                {
                    Interlocked.Increment(ref _jobsFailed);
                    throw;
                }
                finally
                {
                    _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle;
                }
            });

        // Get handlers map the session result directly. Found mirrors r.Success, so any
        // unsuccessful lookup is reported as not found with r.Message as ErrorMessage.
        // ErrorMessage is null on success.
        session.OnRequest<ItemGetByRefRequest, ItemGetResult>("lobjects.item.get_by_ref", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.GetItemByLogicalRefAsync(req.LogicalRef, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new ItemGetResult
                {
                    Found = r.Success,
                    Item = r.Value,
                    ErrorMessage = r.Success ? null : r.Message,
                };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // Looks up by code. Only a null request is rejected here, so an empty Code is passed on to
        // the session as it is.
        session.OnRequest<ItemGetRequest, ItemGetResult>("lobjects.item.get", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.GetItemByCodeAsync(req.Code, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new ItemGetResult
                {
                    Found = r.Success,
                    Item = r.Value,
                    ErrorMessage = r.Success ? null : r.Message,
                };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        session.OnRequest<ItemQueryRequest, ItemQueryResult>("lobjects.item.query", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                // A HardCap of 0 or less becomes 1000, and larger values are limited to 5000. For
                // example, 0 gives 1000, 250 stays 250, and 9000 becomes 5000.
                int hardCap = req.HardCap <= 0 ? 1000 : Math.Min(req.HardCap, 5000);
                // Filter.Take only sizes the initial list (100 when Take is 0 or less, never above
                // the cap). It does not limit how many items are kept in this loop.
                var list = new List<ErpItem>(Math.Min(hardCap, req.Filter.Take <= 0 ? 100 : req.Filter.Take));
                bool truncated = false;
                await foreach (var item in _session.QueryItemsAsync(req.Filter, ct).ConfigureAwait(false))
                {
                    // The cap is checked before adding, so one extra item is read to detect
                    // truncation. With a cap of 1000, 1001 source items give 1000 kept and
                    // TruncatedByHardCap true, while exactly 1000 give false. Breaking out of
                    // await foreach disposes the enumerator, and Total is the number returned, not
                    // the number available.
                    if (list.Count >= hardCap) { truncated = true; break; }
                    list.Add(item);
                }
                Interlocked.Increment(ref _jobsCompleted);
                return new ItemQueryResult
                {
                    Items = list,
                    Total = list.Count,
                    TruncatedByHardCap = truncated,
                };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // Both the request and its Item must be present. WasUpdate is true only when the session
        // reports the Updated kind; any other kind, including a failure, gives false.
        // ValidationErrors are passed through on success and on failure alike.
        session.OnRequest<ItemUpsertRequest, ItemUpsertResult>("lobjects.item.upsert", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null || req.Item is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.UpsertItemAsync(req.Item, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new ItemUpsertResult
                {
                    Success = r.Success,
                    WasUpdate = r.Kind == ERP.Core.Models.ErpResultKind.Updated,
                    Item = r.Value,
                    ErrorMessage = r.Success ? null : r.Message,
                    ValidationErrors = r.ValidationErrors,
                };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // Code must have non-whitespace text, checked before the state change. Cascade is handed
        // to the session unchanged.
        session.OnRequest<ItemDeleteRequest, ItemDeleteResult>("lobjects.item.delete", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null || string.IsNullOrWhiteSpace(req.Code)) throw new IpcException(IpcErrorCodes.InvalidParams, "request null veya Code bos");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.DeleteItemAsync(req.Code, req.Cascade, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new ItemDeleteResult
                {
                    Success = r.Success,
                    ErrorMessage = r.Success ? null : r.Message,
                };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // ------- ARP (Cari Hesap) -------
        session.OnRequest<LobjectsArpGetReq, LobjectsArpGetRes>("lobjects.arp.get", async (req, ct) =>
        {
            // Same result mapping as item.get, applied to ARP records by code. An unsuccessful
            // lookup returns Found false with the session's message rather than throwing.
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.GetArpByCodeAsync(req.Code, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsArpGetRes
                {
                    Found = r.Success,
                    Arp = r.Value,
                    ErrorMessage = r.Success ? null : r.Message,
                };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // Uses the same limits as item.query (default 1000, ceiling 5000). The invoice, order and
        // voucher queries below use 500 and 2000 instead.
        session.OnRequest<LobjectsArpQueryReq, LobjectsArpQueryRes>("lobjects.arp.query", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                int hardCap = req.HardCap <= 0 ? 1000 : Math.Min(req.HardCap, 5000);
                var list = new List<ErpArp>(Math.Min(hardCap, req.Filter.Take <= 0 ? 100 : req.Filter.Take));
                bool truncated = false;
                await foreach (var arp in _session.QueryArpsAsync(req.Filter, ct).ConfigureAwait(false))
                {
                    if (list.Count >= hardCap) { truncated = true; break; }
                    list.Add(arp);
                }
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsArpQueryRes
                {
                    Arps = list,
                    Total = list.Count,
                    TruncatedByHardCap = truncated,
                };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // The session decides between insert and update, since the request has no ForceCreate
        // flag. WasUpdate is how the caller learns which one happened.
        session.OnRequest<LobjectsArpUpsertReq, LobjectsArpUpsertRes>("lobjects.arp.upsert", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null || req.Arp is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.UpsertArpAsync(req.Arp, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsArpUpsertRes
                {
                    Success = r.Success,
                    WasUpdate = r.Kind == ERP.Core.Models.ErpResultKind.Updated,
                    Arp = r.Value,
                    ErrorMessage = r.Success ? null : r.Message,
                    ValidationErrors = r.ValidationErrors,
                };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // Unlike item.delete, no cascade option is passed. A blank Code is rejected with
        // InvalidParams.
        session.OnRequest<LobjectsArpDeleteReq, LobjectsArpDeleteRes>("lobjects.arp.delete", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null || string.IsNullOrWhiteSpace(req.Code)) throw new IpcException(IpcErrorCodes.InvalidParams, "request null veya Code bos");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.DeleteArpAsync(req.Code, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsArpDeleteRes
                {
                    Success = r.Success,
                    ErrorMessage = r.Success ? null : r.Message,
                };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // ------- Sales Invoice (Satis Faturasi) -------
        session.OnRequest<LobjectsSalesInvoiceGetReq, LobjectsSalesInvoiceGetRes>("lobjects.sales_invoice.get", async (req, ct) =>
        {
            // Looks up by Number. Only a null request is rejected, so a blank Number goes straight
            // to the session.
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.GetSalesInvoiceByNumberAsync(req.Number, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsSalesInvoiceGetRes { Found = r.Success, Invoice = r.Value, ErrorMessage = r.Success ? null : r.Message };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        session.OnRequest<LobjectsSalesInvoiceQueryReq, LobjectsSalesInvoiceQueryRes>("lobjects.sales_invoice.query", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                // Invoice queries use a smaller range: 0 or less gives 500, and values above 2000
                // are cut to 2000. For example, 1500 stays 1500 and 3000 becomes 2000.
                int hardCap = req.HardCap <= 0 ? 500 : Math.Min(req.HardCap, 2000);
                var list = new List<ErpSalesInvoice>(Math.Min(hardCap, req.Filter.Take <= 0 ? 100 : req.Filter.Take));
                bool truncated = false;
                await foreach (var inv in _session.QuerySalesInvoicesAsync(req.Filter, ct).ConfigureAwait(false))
                {
                    if (list.Count >= hardCap) { truncated = true; break; }
                    list.Add(inv);
                }
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsSalesInvoiceQueryRes { Invoices = list, Total = list.Count, TruncatedByHardCap = truncated };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // ------- ARAP Voucher (Cari Fis) -------
        session.OnRequest<LobjectsArapVoucherGetReq, LobjectsArapVoucherGetRes>("lobjects.arap_voucher.get", async (req, ct) =>
        {
            // Voucher lookup by Number with the usual Found and ErrorMessage mapping. Only a null
            // request is rejected.
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.GetArapVoucherByNumberAsync(req.Number, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsArapVoucherGetRes { Found = r.Success, Voucher = r.Value, ErrorMessage = r.Success ? null : r.Message };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        session.OnRequest<LobjectsArapVoucherQueryReq, LobjectsArapVoucherQueryRes>("lobjects.arap_voucher.query", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                // Same 500 and 2000 limits as the invoice query. Truncation is detected by reading
                // one item past the cap.
                int hardCap = req.HardCap <= 0 ? 500 : Math.Min(req.HardCap, 2000);
                var list = new List<ErpArapVoucher>(Math.Min(hardCap, req.Filter.Take <= 0 ? 100 : req.Filter.Take));
                bool truncated = false;
                await foreach (var v in _session.QueryArapVouchersAsync(req.Filter, ct).ConfigureAwait(false))
                {
                    if (list.Count >= hardCap) { truncated = true; break; }
                    list.Add(v);
                }
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsArapVoucherQueryRes { Vouchers = list, Total = list.Count, TruncatedByHardCap = truncated };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // ------- Sales Order (Satis Siparisi) -------
        session.OnRequest<LobjectsSalesOrderGetReq, LobjectsSalesOrderGetRes>("lobjects.sales_order.get", async (req, ct) =>
        {
            // Order lookup by Number. A failed lookup becomes Found false with the session
            // message, and it still counts as a completed job.
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.GetSalesOrderByNumberAsync(req.Number, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsSalesOrderGetRes { Found = r.Success, Order = r.Value, ErrorMessage = r.Success ? null : r.Message };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        session.OnRequest<LobjectsSalesOrderQueryReq, LobjectsSalesOrderQueryRes>("lobjects.sales_order.query", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                // Same limits as the other document queries. A cap of 2000 with 2000 matching
                // orders returns all of them with TruncatedByHardCap false.
                int hardCap = req.HardCap <= 0 ? 500 : Math.Min(req.HardCap, 2000);
                var list = new List<ErpSalesOrder>(Math.Min(hardCap, req.Filter.Take <= 0 ? 100 : req.Filter.Take));
                bool truncated = false;
                await foreach (var o in _session.QuerySalesOrdersAsync(req.Filter, ct).ConfigureAwait(false))
                {
                    if (list.Count >= hardCap) { truncated = true; break; }
                    list.Add(o);
                }
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsSalesOrderQueryRes { Orders = list, Total = list.Count, TruncatedByHardCap = truncated };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // ------- GL Account (Hesap Plani) -------
        session.OnRequest<LobjectsGlAccountGetReq, LobjectsGlAccountGetRes>("lobjects.gl_account.get", async (req, ct) =>
        {
            // Stricter than arp.get and item.get: a blank Code is rejected with InvalidParams
            // before the session is called, though the message still says 'request null'.
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null || string.IsNullOrWhiteSpace(req.Code)) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.GetGlAccountByCodeAsync(req.Code, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsGlAccountGetRes { Found = r.Success, Account = r.Value, ErrorMessage = r.Success ? null : r.Message };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        session.OnRequest<LobjectsGlAccountQueryReq, LobjectsGlAccountQueryRes>("lobjects.gl_account.query", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                // The default comes from ErpGlAccountFilter.DefaultHardCap rather than a literal,
                // while requested values above 2000 are still cut to 2000.
                int hardCap = req.HardCap <= 0 ? ErpGlAccountFilter.DefaultHardCap : Math.Min(req.HardCap, 2000);
                var list = new List<ErpGlAccount>(Math.Min(hardCap, req.Filter.Take <= 0 ? 100 : req.Filter.Take));
                bool truncated = false;
                await foreach (var c in _session.QueryGlAccountsAsync(req.Filter, ct).ConfigureAwait(false))
                {
                    if (list.Count >= hardCap) { truncated = true; break; }
                    list.Add(c);
                }
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsGlAccountQueryRes { Accounts = list, Total = list.Count, TruncatedByHardCap = truncated };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // Like arp.upsert, there is a single session call, and the kind of result it reports
        // decides WasUpdate.
        session.OnRequest<LobjectsGlAccountUpsertReq, LobjectsGlAccountUpsertRes>("lobjects.gl_account.upsert", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null || req.Account is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.UpsertGlAccountAsync(req.Account, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsGlAccountUpsertRes
                {
                    Success = r.Success,
                    WasUpdate = r.Kind == ERP.Core.Models.ErpResultKind.Updated,
                    Account = r.Value,
                    ErrorMessage = r.Success ? null : r.Message,
                    ValidationErrors = r.ValidationErrors,
                };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // A blank Code is rejected before the state changes. The session's Success and Message are
        // copied into the reply.
        session.OnRequest<LobjectsGlAccountDeleteReq, LobjectsGlAccountDeleteRes>("lobjects.gl_account.delete", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null || string.IsNullOrWhiteSpace(req.Code)) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.DeleteGlAccountAsync(req.Code, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsGlAccountDeleteRes { Success = r.Success, ErrorMessage = r.Success ? null : r.Message };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // ------- GL Voucher (Muhasebe Fisi) -------
        session.OnRequest<LobjectsGlVoucherGetReq, LobjectsGlVoucherGetRes>("lobjects.gl_voucher.get", async (req, ct) =>
        {
            // Number must have non-whitespace text. This is checked here, unlike sales_invoice.get
            // and sales_order.get.
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null || string.IsNullOrWhiteSpace(req.Number)) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.GetGlVoucherByNumberAsync(req.Number, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsGlVoucherGetRes { Found = r.Success, Voucher = r.Value, ErrorMessage = r.Success ? null : r.Message };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        session.OnRequest<LobjectsGlVoucherQueryReq, LobjectsGlVoucherQueryRes>("lobjects.gl_voucher.query", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                // Standard document-query limits: default 500, ceiling 2000, one extra item read
                // to set the truncation flag.
                int hardCap = req.HardCap <= 0 ? 500 : Math.Min(req.HardCap, 2000);
                var list = new List<ErpGlVoucher>(Math.Min(hardCap, req.Filter.Take <= 0 ? 100 : req.Filter.Take));
                bool truncated = false;
                await foreach (var v in _session.QueryGlVouchersAsync(req.Filter, ct).ConfigureAwait(false))
                {
                    if (list.Count >= hardCap) { truncated = true; break; }
                    list.Add(v);
                }
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsGlVoucherQueryRes { Vouchers = list, Total = list.Count, TruncatedByHardCap = truncated };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        session.OnRequest<LobjectsGlVoucherUpsertReq, LobjectsGlVoucherUpsertRes>("lobjects.gl_voucher.upsert", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null || req.Voucher is null) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                // ForceCreate picks the call: true runs CreateGlVoucherAsync and false runs
                // UpdateGlVoucherAsync, so this handler chooses create only when the flag is set.
                // WasUpdate still comes from the kind of result the session reports.
                var r = req.ForceCreate
                    ? await _session.CreateGlVoucherAsync(req.Voucher, ct).ConfigureAwait(false)
                    : await _session.UpdateGlVoucherAsync(req.Voucher, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsGlVoucherUpsertRes
                {
                    Success = r.Success,
                    WasUpdate = r.Kind == ERP.Core.Models.ErpResultKind.Updated,
                    Voucher = r.Value,
                    ErrorMessage = r.Success ? null : r.Message,
                    ValidationErrors = r.ValidationErrors,
                };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // Removes by voucher number. A blank Number is rejected with InvalidParams before any
        // state change.
        session.OnRequest<LobjectsGlVoucherDeleteReq, LobjectsGlVoucherDeleteRes>("lobjects.gl_voucher.delete", async (req, ct) =>
        {
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null || string.IsNullOrWhiteSpace(req.Number)) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.DeleteGlVoucherAsync(req.Number, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsGlVoucherDeleteRes { Success = r.Success, ErrorMessage = r.Success ? null : r.Message };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // ------- GL Voucher Cancel (Muhasebe Fisi Iptal) -------
        session.OnRequest<LobjectsGlVoucherCancelReq, LobjectsGlVoucherCancelRes>("lobjects.gl_voucher.cancel", async (req, ct) =>
        {
            // The cancel result alias names GlVoucherDeleteResult, so cancel and delete reply with
            // the same Success and ErrorMessage shape. They differ only in the session method
            // called.
            if (_session is null) throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null || string.IsNullOrWhiteSpace(req.Number)) throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                var r = await _session.CancelGlVoucherAsync(req.Number, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return new LobjectsGlVoucherCancelRes { Success = r.Success, ErrorMessage = r.Success ? null : r.Message };
            }
            catch { Interlocked.Increment(ref _jobsFailed); throw; }
            finally { _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle; }
        });

        // ------- Card diff / update -------
        Kayit<CardPatchRequest, CardPatchResult>(session, "lobjects.card.diff", (s, req, ct) => s.DiffCardAsync(req, ct));
        // Kayit registrations, from card.diff onward, apply the same login and null checks, Busy
        // switch and counters. They return the session method's result object as is, with no Found
        // or Success mapping. Diff and update share one request and result type.
        Kayit<CardPatchRequest, CardPatchResult>(session, "lobjects.card.update", (s, req, ct) => s.UpdateCardAsync(req, ct));

        // ------- Irsaliyeden fatura -------
        Kayit<DispatchInvoicePreviewRequest, DispatchInvoicePreviewResult>(
            session, "lobjects.dispatch_invoice.preview",
            (s, req, ct) => s.PreviewDispatchInvoiceAsync(req, ct));
        // Preview, create and undo each map to their own session method. The worker imposes no
        // order between them, so the caller decides whether a preview comes before a create.
        Kayit<DispatchInvoiceCreateRequest, DispatchInvoiceCreateResult>(
            session, "lobjects.dispatch_invoice.create",
            (s, req, ct) => s.CreateDispatchInvoiceAsync(req, ct));
        // Undo goes through the same wrapper, so a thrown error counts as a failed job and a
        // returned result counts as completed, whatever it reports.
        Kayit<DispatchInvoiceUndoRequest, DispatchInvoiceUndoResult>(
            session, "lobjects.dispatch_invoice.undo",
            (s, req, ct) => s.UndoDispatchInvoiceAsync(req, ct));

        // ------- FIFO borc kapatma -------
        Kayit<DebtCloseFifoRequest, DebtCloseResult>(
            session, "lobjects.debt.close_fifo",
            (s, req, ct) => s.CloseDebtFifoAsync(req, ct));
        // Uses DebtCloseResult, the same result type as close_fifo.
        Kayit<DebtRollbackRequest, DebtCloseResult>(
            session, "lobjects.debt.rollback",
            (s, req, ct) => s.RollbackDebtCloseAsync(req, ct));

        // ------- Irsaliye olusturma / silme -------
        Kayit<DispatchCreateRequest, DispatchCreateResult>(
            session, "lobjects.dispatch.create",
            (s, req, ct) => s.CreateDispatchAsync(req, ct));
        // Dispatch create and delete are separate session calls with their own request and result
        // types.
        Kayit<DispatchDeleteRequest, DispatchDeleteResult>(
            session, "lobjects.dispatch.delete",
            (s, req, ct) => s.DeleteDispatchAsync(req, ct));

        // ------- Bank voucher (Banka Fisi) -------
        Kayit<BankVoucherRequest, BankVoucherPreviewResult>(
            session, "lobjects.bank_voucher.preview",
            (s, req, ct) => s.PreviewBankVoucherAsync(req, ct));
        // Preview and create take the same BankVoucherRequest, so one request object can be
        // previewed and then created unchanged.
        Kayit<BankVoucherRequest, BankVoucherCreateResult>(
            session, "lobjects.bank_voucher.create",
            (s, req, ct) => s.CreateBankVoucherAsync(req, ct));
        // Get, delete and cancel all take BankVoucherKeyRequest. Delete and cancel also share
        // BankVoucherDeleteResult.
        Kayit<BankVoucherKeyRequest, BankVoucherInfoResult>(
            session, "lobjects.bank_voucher.get",
            (s, req, ct) => s.GetBankVoucherAsync(req, ct));
        Kayit<BankVoucherKeyRequest, BankVoucherDeleteResult>(
            session, "lobjects.bank_voucher.delete",
            (s, req, ct) => s.DeleteBankVoucherAsync(req, ct));
        Kayit<BankVoucherKeyRequest, BankVoucherDeleteResult>(
            session, "lobjects.bank_voucher.cancel",
            (s, req, ct) => s.CancelBankVoucherAsync(req, ct));

        // ------- Fatura satir diff / update -------
        Kayit<InvoiceLinePatchRequest, InvoiceLinePatchResult>(
            session, "lobjects.invoice_line.diff",
            (s, req, ct) => s.DiffInvoiceLinesAsync(req, ct));
        // Diff and update share InvoiceLinePatchRequest and InvoiceLinePatchResult, like the card
        // pair. The wrapper checks the patch only for null.
        Kayit<InvoiceLinePatchRequest, InvoiceLinePatchResult>(
            session, "lobjects.invoice_line.update",
            (s, req, ct) => s.UpdateInvoiceLinesAsync(req, ct));

        // If a request is running, the state stays Busy here, and that handler's finally switches
        // it to Draining when the call ends. Requests that arrive after a drain are still served:
        // each sets Busy and then returns to Draining. A null payload only shows up as an empty
        // reason in the log.
        session.OnNotification<DrainNotificationPayload>("worker.drain", payload =>
        {
            _logger.LogInformation("Worker {WorkerId} drain isteni alindi: {Reason}", _args.WorkerId, payload?.Reason);
            _drainRequested = true;
            if (_state != WorkerState.Busy)
            {
                _state = WorkerState.Draining;
            }
        });

        // Sales Invoice upsert (create/update)
        session.OnRequest<SalesInvoiceUpsertRequest, SalesInvoiceUpsertResult>(
            "lobjects.sales_invoice.upsert",
            async (req, ct) =>
            {
                // ForceCreate picks CreateSalesInvoiceAsync, otherwise UpdateSalesInvoiceAsync.
                // The explicit ErpResult type on r gives both branches of the conditional one
                // type.
                if (_session is null)
                    throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
                if (req is null || req.Invoice is null)
                    throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
                _state = WorkerState.Busy;
                try
                {
                    ERP.Core.Models.ErpResult<ERP.Core.Models.Entities.ErpSalesInvoice> r =
                        req.ForceCreate
                            ? await _session.CreateSalesInvoiceAsync(req.Invoice, ct).ConfigureAwait(false)
                            : await _session.UpdateSalesInvoiceAsync(req.Invoice, ct).ConfigureAwait(false);
                    Interlocked.Increment(ref _jobsCompleted);
                    return new SalesInvoiceUpsertResult
                    {
                        Success = r.Success,
                        WasUpdate = r.Kind == ERP.Core.Models.ErpResultKind.Updated,
                        Invoice = r.Value,
                        ErrorMessage = r.Success ? null : r.Message,
                        ValidationErrors = r.ValidationErrors,
                    };
                }
                catch
                {
                    Interlocked.Increment(ref _jobsFailed);
                    throw;
                }
                finally
                {
                    _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle;
                }
            });

        // Sales Invoice delete
        session.OnRequest<SalesInvoiceDeleteRequest, SalesInvoiceDeleteResult>(
            "lobjects.sales_invoice.delete",
            async (req, ct) =>
            {
                if (_session is null)
                    throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
                // Number must have non-whitespace text here, unlike sales_invoice.get, which
                // passes a blank Number through.
                if (req is null || string.IsNullOrWhiteSpace(req.Number))
                    throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
                _state = WorkerState.Busy;
                try
                {
                    var r = await _session.DeleteSalesInvoiceAsync(req.Number, ct).ConfigureAwait(false);
                    Interlocked.Increment(ref _jobsCompleted);
                    return new SalesInvoiceDeleteResult
                    {
                        Success = r.Success,
                        ErrorMessage = r.Success ? null : r.Message,
                    };
                }
                catch
                {
                    Interlocked.Increment(ref _jobsFailed);
                    throw;
                }
                finally
                {
                    _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle;
                }
            });

        // ARAP Voucher create
        session.OnRequest<ArapVoucherCreateRequest, ArapVoucherCreateResult>(
            "lobjects.arap_voucher.create",
            async (req, ct) =>
            {
                // Create and update are separate handlers for these vouchers, so their results
                // carry no WasUpdate flag. ValidationErrors are still passed through.
                if (_session is null)
                    throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
                if (req is null || req.Voucher is null)
                    throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
                _state = WorkerState.Busy;
                try
                {
                    ERP.Core.Models.ErpResult<ERP.Core.Models.Entities.ErpArapVoucher> r =
                        await _session.CreateArapVoucherAsync(req.Voucher, ct).ConfigureAwait(false);
                    Interlocked.Increment(ref _jobsCompleted);
                    return new ArapVoucherCreateResult
                    {
                        Success = r.Success,
                        Voucher = r.Value,
                        ErrorMessage = r.Success ? null : r.Message,
                        ValidationErrors = r.ValidationErrors,
                    };
                }
                catch
                {
                    Interlocked.Increment(ref _jobsFailed);
                    throw;
                }
                finally
                {
                    _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle;
                }
            });

        // ARAP Voucher update
        session.OnRequest<ArapVoucherUpdateRequest, ArapVoucherUpdateResult>(
            "lobjects.arap_voucher.update",
            async (req, ct) =>
            {
                // Always calls UpdateArapVoucherAsync; this request type has no create fallback or
                // flag.
                if (_session is null)
                    throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
                if (req is null || req.Voucher is null)
                    throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
                _state = WorkerState.Busy;
                try
                {
                    ERP.Core.Models.ErpResult<ERP.Core.Models.Entities.ErpArapVoucher> r =
                        await _session.UpdateArapVoucherAsync(req.Voucher, ct).ConfigureAwait(false);
                    Interlocked.Increment(ref _jobsCompleted);
                    return new ArapVoucherUpdateResult
                    {
                        Success = r.Success,
                        Voucher = r.Value,
                        ErrorMessage = r.Success ? null : r.Message,
                        ValidationErrors = r.ValidationErrors,
                    };
                }
                catch
                {
                    Interlocked.Increment(ref _jobsFailed);
                    throw;
                }
                finally
                {
                    _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle;
                }
            });

        // ARAP Voucher delete
        session.OnRequest<ArapVoucherDeleteRequest, ArapVoucherDeleteResult>(
            "lobjects.arap_voucher.delete",
            async (req, ct) =>
            {
                // A blank Number is rejected with InvalidParams before the session is called.
                if (_session is null)
                    throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
                if (req is null || string.IsNullOrWhiteSpace(req.Number))
                    throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
                _state = WorkerState.Busy;
                try
                {
                    var r = await _session.DeleteArapVoucherAsync(req.Number, ct).ConfigureAwait(false);
                    Interlocked.Increment(ref _jobsCompleted);
                    return new ArapVoucherDeleteResult
                    {
                        Success = r.Success,
                        ErrorMessage = r.Success ? null : r.Message,
                    };
                }
                catch
                {
                    Interlocked.Increment(ref _jobsFailed);
                    throw;
                }
                finally
                {
                    _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle;
                }
            });

        // Sales Order upsert
        session.OnRequest<SalesOrderUpsertRequest, SalesOrderUpsertResult>(
            "lobjects.sales_order.upsert",
            async (req, ct) =>
            {
                // Same ForceCreate choice as the sales invoice upsert: true creates, false
                // updates. WasUpdate comes from the result kind.
                if (_session is null)
                    throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
                if (req is null || req.Order is null)
                    throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
                _state = WorkerState.Busy;
                try
                {
                    ERP.Core.Models.ErpResult<ERP.Core.Models.Entities.ErpSalesOrder> r =
                        req.ForceCreate
                            ? await _session.CreateSalesOrderAsync(req.Order, ct).ConfigureAwait(false)
                            : await _session.UpdateSalesOrderAsync(req.Order, ct).ConfigureAwait(false);
                    Interlocked.Increment(ref _jobsCompleted);
                    return new SalesOrderUpsertResult
                    {
                        Success = r.Success,
                        WasUpdate = r.Kind == ERP.Core.Models.ErpResultKind.Updated,
                        Order = r.Value,
                        ErrorMessage = r.Success ? null : r.Message,
                        ValidationErrors = r.ValidationErrors,
                    };
                }
                catch
                {
                    Interlocked.Increment(ref _jobsFailed);
                    throw;
                }
                finally
                {
                    _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle;
                }
            });

        // Sales Order delete
        session.OnRequest<SalesOrderDeleteRequest, SalesOrderDeleteResult>(
            "lobjects.sales_order.delete",
            async (req, ct) =>
            {
                // A blank Number is rejected before the state changes. The session's Success and
                // Message become the reply.
                if (_session is null)
                    throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
                if (req is null || string.IsNullOrWhiteSpace(req.Number))
                    throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
                _state = WorkerState.Busy;
                try
                {
                    var r = await _session.DeleteSalesOrderAsync(req.Number, ct).ConfigureAwait(false);
                    Interlocked.Increment(ref _jobsCompleted);
                    return new SalesOrderDeleteResult
                    {
                        Success = r.Success,
                        ErrorMessage = r.Success ? null : r.Message,
                    };
                }
                catch
                {
                    Interlocked.Increment(ref _jobsFailed);
                    throw;
                }
                finally
                {
                    _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle;
                }
            });

        // Sets both the drain flag and Stopped; nothing is disposed here. The health loop sees
        // Stopped at its next tick and exits without another health event, and cleanup then runs
        // in RunAsync.
        session.OnNotification<JsonElementContainer>("worker.shutdown", _ =>
        {
            _logger.LogInformation("Worker {WorkerId} shutdown isteni.", _args.WorkerId);
            _drainRequested = true;
            _state = WorkerState.Stopped;
        });
    }

    /// <summary>
    /// Builds a fresh snapshot on each call. Refresh makes WorkingSet64 current. UptimeSeconds is
    /// cut to whole seconds, so 12.9 s reports 12. The counters are read atomically.
    /// </summary>
    private WorkerMetrics CurrentMetrics()
    {
        var proc = System.Diagnostics.Process.GetCurrentProcess();
        proc.Refresh();
        return new WorkerMetrics
        {
            WorkerId = _args.WorkerId,
            UptimeSeconds = (long)_uptimeSw.Elapsed.TotalSeconds,
            WorkingSetBytes = proc.WorkingSet64,
            JobsCompleted = Interlocked.Read(ref _jobsCompleted),
            JobsFailed = Interlocked.Read(ref _jobsFailed),
            State = _state
        };
    }

    /// <summary>
    /// Ortak login/request kontrolu, durum gecisleri ve is sayaclari ile
    /// bir session metodunu istek handler'i olarak kaydeder.
    /// </summary>
    private void Kayit<TReq, TRes>(
        IpcSession session,
        string method,
        Func<LobjectsSession, TReq, CancellationToken, Task<TRes>> handler)
        where TReq : class
    {
        // TReq is limited to reference types so the null check on the request compiles. TRes has
        // no constraint, and the delegate's result passes through untouched.
        session.OnRequest<TReq, TRes>(method, async (req, ct) =>
        {
            // Both checks throw before the Busy switch and the try block, so rejected calls leave
            // the state and the counters as they were.
            if (_session is null)
                throw new IpcException(IpcErrorCodes.WorkerNotReady, "Login degil");
            if (req is null)
                throw new IpcException(IpcErrorCodes.InvalidParams, "request null");
            _state = WorkerState.Busy;
            try
            {
                // _session is read after the null check and handed to the delegate, so registered
                // lambdas use the session given to them rather than reading the field themselves.
                var result = await handler(_session, req, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _jobsCompleted);
                return result;
            }
            catch
            {
                Interlocked.Increment(ref _jobsFailed);
                throw;
            }
            finally
            {
                // Same state restore as the hand-written handlers: Draining once a drain or
                // shutdown has been requested, otherwise Idle.
                _state = _drainRequested ? WorkerState.Draining : WorkerState.Idle;
            }
        });
    }

    /// <summary>
    /// Disposes in a fixed order: the Logo session, the IPC session, the pipe stream, then the
    /// provider. Each step has its own empty catch, so one failing dispose does not stop the rest,
    /// and the method does not throw.
    /// </summary>
    private async Task CleanupAsync((NamedPipeServerHandle Pipe, IpcSession Session)? handle)
    {
        if (_session is not null)
        {
            try { await _session.DisposeAsync().ConfigureAwait(false); } catch { }
            // Cleared so any handler that checks afterwards gets WorkerNotReady, and so a later
            // login is no longer refused as 'zaten login'.
            _session = null;
        }

        // Null when the accept never completed. In that case only the provider is disposed.
        if (handle is not null)
        {
            var h = handle.Value;
            // The IPC session is disposed before the stream it uses.
            try { await h.Session.DisposeAsync().ConfigureAwait(false); } catch { }
            try { h.Pipe.Pipe.Dispose(); } catch { }
        }

        // Runs even when no login ever happened, so the provider is always released at the end of
        // RunAsync.
        try { await _provider.DisposeAsync().ConfigureAwait(false); } catch { }
    }
}
