/*
 * Runs update handling for a desktop application component, driven by events on the bus: policy
 * changes, postpone requests, client and application registrations, explicit update requests and
 * availability checks. Postpone state for each component is kept in ComponentIdPostponeDataPairs.
 * It is loaded from the object database at construction and written back after changes. Policies
 * that allow zero postpones lead to silent updates, which are held back by call and device-DFU
 * state. Other policies lead to availability checks that publish NewestSoftwareVersionRetrieved
 * with warning statuses. Every update this class runs itself goes through ExecuteUpdateIfNewer,
 * which applies a delay, a persisted 15-minute gap between attempts and a version comparison
 * before handing off to the software update handler.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using LensControlService.Events;
using ClientRegistered = LensControlService.Events.ClientRegistered;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace LensControlService.DfuExecution.SoftwareUpdate;

/// <summary>
/// Event-driven background service. Blocking handlers do their quick bookkeeping inline and start
/// longer work as tasks added to tasksTracker, so the event loop in the base class is not held up.
/// </summary>
public sealed class LensDesktopSoftwareUpdateBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Passed as the download timeout argument to ExecuteSoftwareUpdateAsync on every update
    /// attempt.
    /// </summary>
    private const int TimeoutInMinutesForDownload = 20;
    /// <summary>
    /// Label for the policy wait, paired with policyReceived inside awaitForEventData.
    /// </summary>
    private const string PolicyReceivedEventName = "Policy received";
    /// <summary>
    /// ExecuteUpdateIfNewer refuses a new attempt while less than this many minutes have passed
    /// since the stored last update time.
    /// </summary>
    private const int MinimumMinutesBetweenUpdateAttempts = 15;

    private readonly IOptions<ServiceOptions> serviceOptions;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly ISystemDatabase systemDatabase;
    private readonly IObjectDatabase objectDatabase;
    private readonly ISoftwareUpdateHandler softwareUpdateHandler;
    private readonly IEventAwaiter policyAwaiter;
    private readonly IDeviceBlockingState deviceBlockingState;
    private readonly ITaskHelper taskHelper;
    /// <summary>
    /// Database key under which the whole postpone dictionary is read at construction and saved by
    /// TrySavePostponeDFUData, inside databaseKeyDirectory.
    /// </summary>
    private readonly string postponeSoftwareUpdateKeyName = "PostponeLDUpdateData";
    private readonly string databaseKeyDirectory;
    /// <summary>
    /// Used twice per postpone: added to the current time for DateWhenPostponeFinishes, and used as
    /// the delay before the recheck in RecheckAfterPostponeFinishes.
    /// </summary>
    private readonly double postponeSoftwareUpdateInHours;
    /// <summary>
    /// Set when a policy is applied, or when waiting for one times out. It is handed to the event
    /// awaiter through awaitForEventData. Nothing in this class resets it, so once set it stays set
    /// for the life of the service.
    /// </summary>
    private readonly ManualResetEventSlim policyReceived = new ManualResetEventSlim(false);
    private readonly AwaitForEventData awaitForEventData;
    /// <summary>
    /// Used as a flag rather than waited on. IsSoftwareCheckCurrentlyRunning sets it to claim an
    /// availability check, and HandleGetAvailableSoftwareUpdateRequestAsync resets it in its
    /// finally block.
    /// </summary>
    private readonly ManualResetEventSlim softwareVersionCheckAlreadyRunning = new ManualResetEventSlim(false);
    /// <summary>
    /// Process id of the client context. The policy handler compares a component id against it
    /// before republishing the allowed postpone count.
    /// </summary>
    private readonly string lensControlServicePid;
    private readonly bool isRoom;
    /// <summary>
    /// Database key for the timestamp of the last update attempt, which is the basis of the
    /// minimum-gap check.
    /// </summary>
    private readonly string lastLensDesktopUpdateTimeKey = "LastLensDesktopUpdateTimeData";
    private readonly DfuOptions dfuOptions;
    private bool isDisposed;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Single permit shared by InitiateSilentUpdateAsync and CheckAndExecuteSilentUpdates. Both
    /// take it with WaitAsync(0), so a second caller gives up at once instead of queueing behind
    /// the first.
    /// </summary>
    private readonly SemaphoreSlim updateCheckInProgress = new (1, 1);

    public LensDesktopSoftwareUpdateBackgroundService(ILogger<LensDesktopSoftwareUpdateBackgroundService> logger, IOptions<ConstantsOptions> constantsOptions,
        IOptions<ServiceOptions> serviceOptions, IOptions<DfuOptions> dfuOptions, IFirmwareVersionGetter firmwareVersionGetter, IBus eventBus,
        ISystemDatabase systemDatabase, IObjectDatabase objectDatabase, ISoftwareUpdateHandler softwareUpdateHandler,
        IClientContextProvider clientContextProvider, IDeviceBlockingState deviceBlockingState, IServiceProvider serviceProvider,
        ITaskHelper taskHelper, TimeProvider? timeProvider = null)
        : base(logger, nameof(LensDesktopSoftwareUpdateBackgroundService), eventBus)
    {
        this.logger = logger;
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.systemDatabase = systemDatabase;
        this.serviceOptions = serviceOptions;
        this.objectDatabase = objectDatabase;
        this.softwareUpdateHandler = softwareUpdateHandler;
        policyAwaiter = serviceProvider.GetRequiredService<IEventAwaiter>();
        this.deviceBlockingState = deviceBlockingState;

        this.dfuOptions = dfuOptions.Value;
        this.taskHelper = taskHelper;
        // Falls back to the system clock when none is supplied. Every current-time read in this
        // class goes through timeProvider, so postpone windows and the minimum update gap all
        // follow the same clock.
        this.timeProvider = timeProvider ?? TimeProvider.System;
        databaseKeyDirectory = constantsOptions.Value.ServiceProgramDataPath;

        // The two async handlers are registered as non-blocking. The synchronous ones are
        // blocking, and they start their own background work through tasksTracker when needed.
        subscription.RegisterNonBlocking<SoftwareUpdateExecutionRequested>(HandleSoftwareUpdateExecutionAsync)
            .RegisterNonBlocking<AvailableSoftwareUpdateCheckRequested>(HandleGetAvailableSoftwareUpdateRequestAsync)
            .RegisterBlocking<PostponeSoftwareUpdateRequested>(HandlePostponeSoftwareUpdateRequested)
            .RegisterBlocking<ApplicationDeviceRegistered>(HandleApplicationDeviceRegistered)
            .RegisterBlocking<ClientRegistered>(HandleClientRegistered)
            .RegisterBlocking<PoliciesUpdatePostponeChanged>(HandlePoliciesUpdatePostponeChanged);

        postponeSoftwareUpdateInHours = this.dfuOptions.PostponeSoftwareUpdateInHours;
        lensControlServicePid = clientContextProvider.Pid;
        isRoom = clientContextProvider.IsRoom;
        // Carries the configured maximum wait and retry interval used when
        // HandleGetAvailableSoftwareUpdateRequestAsync waits for policies to arrive.
        awaitForEventData = new AwaitForEventData(policyReceived, PolicyReceivedEventName, dfuOptions.Value.AwaitForPoliciesMaxLengthInSeconds,
            dfuOptions.Value.AwaitForPoliciesRetryIntervalInSeconds);
        // A null read, for example when nothing has been saved yet, leaves the service with an
        // empty dictionary instead of null. Later code can therefore enumerate and index it
        // without null checks.
        ComponentIdPostponeDataPairs =
            objectDatabase.Read<ConcurrentDictionary<string, PostponeUpdateData>>(postponeSoftwareUpdateKeyName, databaseKeyDirectory) ??
            new ConcurrentDictionary<string, PostponeUpdateData>();
    }

    /// <summary>
    /// Per-component postpone state keyed by component id. Handlers mutate the value objects in
    /// place and then persist the whole dictionary with TrySavePostponeDFUData.
    /// </summary>
    private ConcurrentDictionary<string, PostponeUpdateData> ComponentIdPostponeDataPairs { get; set; }

    /// <summary>
    /// Maps an application id to its component id, compared case-insensitively. It is filled by
    /// HandleApplicationDeviceRegistered and read by HandlePoliciesUpdatePostponeChanged to
    /// translate the id carried by a policy event.
    /// </summary>
    private ConcurrentDictionary<string, string> ApplicationRegisteredLensCloudIds { get; set; } = new (StringComparer.OrdinalIgnoreCase);

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Subscribe to blocking state changes for silent updates
        deviceBlockingState.OnBlockingStateUnblocked += OnBlockingStateUnblocked;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // Unsubscribe from blocking state changes
        deviceBlockingState.OnBlockingStateUnblocked -= OnBlockingStateUnblocked;
    }

    /// <summary>
    /// The isDisposed flag makes the cleanup run only once, while base.Dispose is still called on
    /// every call. Removing an event handler that is not attached does nothing in C#, so
    /// unsubscribing again here after Shutdown is harmless.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            isDisposed = true;
            if (disposing)
            {
                // Unsubscribe from events
                deviceBlockingState.OnBlockingStateUnblocked -= OnBlockingStateUnblocked;
                
                policyReceived?.Dispose();
                softwareVersionCheckAlreadyRunning?.Dispose();
                updateCheckInProgress.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Starts a silent check only when at least one component allows zero postpones and is not yet
    /// marked as processed. Any other blocking-state change is ignored.
    /// </summary>
    private void OnBlockingStateUnblocked()
    {
        // Check for pending silent updates when blocking state is cleared
        if (ComponentIdPostponeDataPairs.Any(p => p.Value.AllowedNumberOfPostpones == 0 && p.Value.SilentUpdateProcessed != true))
        {
            logger.LogInformation("Blocking state cleared - checking for pending silent updates");
            // Runs as a tracked task so the code raising the event is not blocked. If another
            // check already holds updateCheckInProgress, CheckAndExecuteSilentUpdates simply
            // returns.
            tasksTracker.Run(CheckAndExecuteSilentUpdates);
        }
    }
    

    /// <summary>
    /// When the desktop UI client registers, this forces an update for a component whose postpones
    /// are used up and whose postpone window has ended.
    /// </summary>
    private void HandleClientRegistered(ClientRegistered clientRegistered)
    {
        if (ShouldIgnoreClientRegistered(clientRegistered))
        {
            return;
        }

        // Takes whichever entry the dictionary enumerates first; only that one entry is
        // considered. ShouldIgnoreClientRegistered has already returned early when the dictionary
        // is empty.
        var (componentId, postponeData) = ComponentIdPostponeDataPairs.FirstOrDefault();
        // Example: with AllowedNumberOfPostpones 3, NumberOfPostpones 3 and a finish time in the
        // past, the update goes ahead. With NumberOfPostpones 2, or a finish time still in the
        // future, the handler returns.
        if (ShouldNotExecuteUpdateRequest(postponeData))
        {
            return;
        }

        // Just run fire and forget async method here so blocking handler can finish faster
        tasksTracker.Add(HandleSoftwareUpdateExecutionAsync(new SoftwareUpdateExecutionRequested() { Component = componentId, TargetVersion = postponeData.Version }));

        // The counter and finish time are reset and persisted right after the update task is
        // queued, without waiting for it to finish.
        ComponentIdPostponeDataPairs[componentId].NumberOfPostpones = 0;
        ComponentIdPostponeDataPairs[componentId].DateWhenPostponeFinishes = timeProvider.GetUtcNow().UtcDateTime;
        TrySavePostponeDFUData();
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the middle clause is true when the client name
    /// matches neither UI name. The whole expression is true for a non-desktop configuration
    /// flavor, for any other client, or when no postpone data exists.
    /// </summary>
    private bool ShouldIgnoreClientRegistered(ClientRegistered clientRegistered)
    {
        return serviceOptions.Value.ConfigurationFlavor != "Lens Desktop" ||
               clientRegistered.Name != "Lens Desktop UI" && clientRegistered.Name != "Valnenex Studio Desktop UI" ||
               !ComponentIdPostponeDataPairs.Any();
    }

    /// <summary>
    /// A value of -1 for AllowedNumberOfPostpones means unlimited postpones, so such an entry is
    /// never forced. A null entry, which FirstOrDefault gives for an empty dictionary, is also
    /// rejected.
    /// </summary>
    private bool ShouldNotExecuteUpdateRequest(PostponeUpdateData postponeUpdateData)
    {
        return postponeUpdateData == null || postponeUpdateData.AllowedNumberOfPostpones == -1 ||
               postponeUpdateData.NumberOfPostpones < postponeUpdateData.AllowedNumberOfPostpones ||
               postponeUpdateData.DateWhenPostponeFinishes > timeProvider.GetUtcNow().UtcDateTime;
    }

    /// <summary>
    /// Only the first registration of each application id is recorded. For non-room clients it also
    /// publishes a postpone count of -1, the same value treated as unlimited elsewhere in this
    /// class.
    /// </summary>
    private void HandleApplicationDeviceRegistered(ApplicationDeviceRegistered registered)
    {
        if (!ApplicationRegisteredLensCloudIds.ContainsKey(registered.ApplicationId))
        {
            ApplicationRegisteredLensCloudIds.TryAdd(registered.ApplicationId, registered.Component);
            if (!isRoom)
            {
                logger.LogInformation("Sending Default Values For Postpone Times for Application");
                subscription.Publish(new ApplicationSettingsUpdated { PostponeUpdateTimes = -1 });
            }
        }
    }

    /// <summary>
    /// Translates the event id to a component id, then updates or creates that component's postpone
    /// entry. It then releases waiting availability checks and starts either a silent update or an
    /// availability check. Finally it republishes the count when the component is this service's
    /// own pid, and schedules a DFU when the policy allows no postpones.
    /// </summary>
    private void HandlePoliciesUpdatePostponeChanged(PoliciesUpdatePostponeChanged changed)
    {
        // changed.LensDeviceId contains LensCloudId, we have cached it in ApplicationRegisteredLensCloudIds after application started
        if (!ApplicationRegisteredLensCloudIds.TryGetValue(changed.LensDeviceId, out var componentId))
        {
            return;
        }

        // The allowed postpone count from the policy. It is stored on new entries and republished
        // further down.
        var updateTime = changed.AllowUpdatePostponeTimes;
        
        // Check if AllowUpdatePostponeTimes is 0 (immediate update scenario)
        var hasPostponeableOption = changed.AllowUpdatePostponeTimes == 0;

        if (ComponentIdPostponeDataPairs.TryGetValue(componentId, out var postponeUpdateDataValue))
        {
            UpdatePostponeData(postponeUpdateDataValue, changed);
            // Set after the entry has been updated and saved, so availability checks released by
            // it read the new policy.
            policyReceived.Set();

            // If immediate update policy (postpone count = 0), initiate silent update without checking UI
            if (hasPostponeableOption)
            {
                // For an immediate policy, this direct silent update and the ScheduleDfuRequested
                // published further down by TryExecuteSilentUpdate are both started.
                tasksTracker.Add(InitiateSilentUpdateAsync(componentId, changed.Version));
            }
            else
            {
                tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested() { Component = componentId }));
            }
        }
        else
        {
            // Its a new version of desktop, so we need to save the version from policy
            ComponentIdPostponeDataPairs.TryAdd(componentId, new PostponeUpdateData {
                NumberOfPostpones = 0, 
                DateWhenPostponeFinishes = null,
                AllowedNumberOfPostpones = updateTime, 
                UseLatest = changed.UseLatest, 
                Version = changed.Version, 
                ArchiveUrl = changed.ArchiveUrl, 
                SilentUpdateProcessed = false,
                ReleaseNotesUrl = changed.ReleaseNotesUrl
            });
            TrySavePostponeDFUData();
            policyReceived.Set();
            
            // If immediate update policy (postpone count = 0), initiate silent update without checking UI
            if (hasPostponeableOption)
            {
                tasksTracker.Add(InitiateSilentUpdateAsync(componentId, changed.Version));
            }
            else
            {
                tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested() { Component = componentId }));
            }
        }

        // Only when the component is this service's own pid is the policy's postpone count pushed
        // out as an application setting.
        if (componentId == lensControlServicePid)
        {
            subscription.Publish(new ApplicationSettingsUpdated { PostponeUpdateTimes = updateTime });
        }

        if (hasPostponeableOption)
        {
            // Schedule new software update since policy has changed
            TryExecuteSilentUpdate(changed, componentId);
        }
        else
        {
            logger.LogDebug("Not scheduling immediate LD update for device {Componentid} - policy allows postponing", componentId);
        }
    }

    /// <summary>
    /// Waits the postpone period plus one second, then runs a fresh availability check for the
    /// component. Example: with 4 hours configured, the delay is 4:00:01. This puts the recheck
    /// after DateWhenPostponeFinishes, which IsPostponed still counts as postponed at the exact
    /// finish instant.
    /// </summary>
    private void RecheckAfterPostponeFinishes(PostponeSoftwareUpdateRequested requested)
    {
        tasksTracker.Add(Task.Run(async () =>
        {
            // Calculation of time used for postponing
            var secondsToAddAfterPostpone = 1;
            var timeForDelay = TimeSpan.FromHours(postponeSoftwareUpdateInHours);
            timeForDelay = timeForDelay.Add(TimeSpan.FromSeconds(secondsToAddAfterPostpone));
            
            // Cancellation by the graceful shutdown token ends the wait, and the follow-up check
            // is then not queued.
            await taskHelper.Delay(timeForDelay, gracefulShutdownToken);
            
            tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested() { Component = requested.Component }));
        }, gracefulShutdownToken));
    }

    /// <summary>
    /// When UseLatest is true, it asks for a DFU from memory with a daily recheck and no fixed
    /// version. When UseLatest is false or null, it asks for the policy's version and archive URL
    /// from file. Both requests are flagged as silent and policy-requested, and are not marked for
    /// immediate execution.
    /// </summary>
    private void TryExecuteSilentUpdate(PoliciesUpdatePostponeChanged changed, string componentId)
    {
        if (changed.UseLatest == true)
        {
            logger.LogDebug("Scheduling silent LD update to newest available firmware for device {Componentid}", componentId);
            subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.VersionFromMemory,
                DeviceId = componentId,
                PolicyRequested = true,
                RecheckEveryDay = true,
                IsTimeToExecuteDfu = false,
                SilentUpdate = true
            });
            return;
        }

        var firmwareVersion = changed.Version;
        logger.LogDebug("Scheduling silent LD update to firmware {Firmwareversion} for device {Componentid}", firmwareVersion, componentId);
        
        subscription.Publish(new ScheduleDfuRequested
        {
            Id = Guid.NewGuid(),
            DfuType = DfuExecutionType.VersionFromFileFolder,
            DeviceId = componentId,
            FirmwareVersion = firmwareVersion,
            FirmwareUrl = changed.ArchiveUrl,
            PolicyRequested = true,
            IsTimeToExecuteDfu = false,
            SilentUpdate = true
        });
    }

    /// <summary>
    /// Copies the policy into the existing entry. The counter, processed flag and finish date are
    /// reset only when the allowed count, UseLatest or Version changes. Example: a re-delivered
    /// identical policy keeps NumberOfPostpones 2 and the processed flag. A new Version resets the
    /// count to 0 and clears the flag, so silent checks try again. A change of ArchiveUrl alone
    /// resets nothing.
    /// </summary>
    private void UpdatePostponeData(PostponeUpdateData postponeData, PoliciesUpdatePostponeChanged incoming)
    {
        var newAllowedPostpones = incoming.AllowUpdatePostponeTimes;
        var policyChanged =
            postponeData.AllowedNumberOfPostpones != newAllowedPostpones || postponeData.UseLatest != incoming.UseLatest ||
            postponeData.Version != incoming.Version;

        postponeData.AllowedNumberOfPostpones = newAllowedPostpones;
        postponeData.UseLatest = incoming.UseLatest;
        postponeData.Version = incoming.Version;
        postponeData.ArchiveUrl = incoming.ArchiveUrl;

        if (policyChanged)
        {
            postponeData.NumberOfPostpones = 0;
            postponeData.SilentUpdateProcessed = false;
            postponeData.DateWhenPostponeFinishes = null;
        }

        // Saves whether or not the policy changed, so the new ArchiveUrl is always persisted.
        TrySavePostponeDFUData();
    }

    /// <summary>
    /// Runs one silent update under updateCheckInProgress. It is skipped while on battery, in a
    /// call or during a device DFU. Otherwise it publishes an in-progress status, resolves a
    /// missing version, runs ExecuteUpdateIfNewer and, on success, marks the entry processed.
    /// </summary>
    internal async Task InitiateSilentUpdateAsync(string componentId, string targetVersion)
    {
        // A busy semaphore drops this request rather than queueing it. The entry stays
        // unprocessed, so a later CheckAndExecuteSilentUpdates pass can pick it up.
        if (!await updateCheckInProgress.WaitAsync(0))
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Another update check is currently in progress, Postponing silent update for component {ComponentId} to version {TargetVersion}", componentId, targetVersion);
            }
            return;
        }

        try
        {
            // Check if system is on battery - don't do updates on battery power
            if (deviceBlockingState.OnBattery)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("System is on battery power. Postponing silent update for component {ComponentId} to version {TargetVersion}", componentId, targetVersion);
                }
                return;
            }
            
            // Don't do updates if user is in a call or device DFU is in progress
            if (await deviceBlockingState.IsInCallAsync() || deviceBlockingState.IsDeviceDfuInProgress)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    var reason = deviceBlockingState.IsDeviceDfuInProgress ? "has another DFU in progress" : "is in an active call";
                    logger.LogInformation("System {reason}. Postponing silent update for component {ComponentId} to version {TargetVersion}", reason, componentId, targetVersion);
                }
                return;
            }
            
            logger.LogInformation("Initiating silent update for component {ComponentId} to version {TargetVersion}", componentId, targetVersion);
            subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = true, Version = targetVersion, Success = false });
            
            // Fetch target version if not provided
            if (string.IsNullOrEmpty(targetVersion))
            {
                // A null UseLatest counts as true. If there is no entry, or UseLatest is false,
                // targetVersion stays empty, and ExecuteUpdateIfNewer then returns false without
                // updating.
                if (ComponentIdPostponeDataPairs.TryGetValue(componentId, out var postponeData) && postponeData.UseLatest.GetValueOrDefault(true))
                {
                    try
                    {
                        // Asks for a stepped newer version relative to the version stored from the
                        // policy, not the installed version.
                        var result = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(componentId, postponeData.Version);
                        targetVersion = result?.Version ?? throw new Exception("Newest version data is null");
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "Error fetching newest version for silent update");
                        subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = false });
                        return;
                    }
                }
            }
            
            // Status events are turned off inside ExecuteUpdateIfNewer because this method
            // publishes its own start and end events.
            var updateExecuted = await ExecuteUpdateIfNewer(componentId, targetVersion, isSilentUpdate: true, publishStatusEvents: false);
            // ExecuteUpdateIfNewer also returns true when the installed version is already the
            // same or newer, so that case is marked processed as well.
            if (updateExecuted && ComponentIdPostponeDataPairs.TryGetValue(componentId, out var data))
            {
                data.SilentUpdateProcessed = true;
                data.NumberOfPostpones = 0; // Reset for next update cycle
                data.DateWhenPostponeFinishes = timeProvider.GetUtcNow().UtcDateTime;
                TrySavePostponeDFUData();
            }
            subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = updateExecuted });
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error during silent update execution");
            subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = false });
        }
        finally
        {
            // The early returns for battery, call and DFU are inside the try block, so the permit
            // is released on those paths too.
            updateCheckInProgress.Release();
        }
    }

    /// <summary>
    /// Writes the whole dictionary under its key each time. An exception from Save reaches the
    /// caller.
    /// </summary>
    private void TrySavePostponeDFUData()
    {
        objectDatabase.Save(ComponentIdPostponeDataPairs, postponeSoftwareUpdateKeyName, databaseKeyDirectory);
    }

    /// <summary>
    /// For a known component whose postpones are used up (and not unlimited), this resolves a
    /// version and runs the update in the background, then returns early. Otherwise it uses one
    /// more postpone, extends the window and schedules a recheck. An unknown component gets a new
    /// entry with one postpone used. Example: with 2 allowed and 2 used, the update runs; with 1
    /// used, the count becomes 2 and the window ends postponeSoftwareUpdateInHours from now.
    /// </summary>
    private void HandlePostponeSoftwareUpdateRequested(PostponeSoftwareUpdateRequested requested)
    {
        if (ComponentIdPostponeDataPairs.TryGetValue(requested.Component, out var value))
        {
            if (value.AllowedNumberOfPostpones != -1 && value.NumberOfPostpones >= value.AllowedNumberOfPostpones)
            {
                // update needed
                tasksTracker.Add(Task.Run(async () =>
                {
                    // The empty default marks a failed lookup. It makes the check below throw,
                    // which leads to a fresh availability check instead of an update.
                    string? targetVersion = "";
                    // A null UseLatest is treated as "use latest", the same as in the silent
                    // update paths.
                    if (value.UseLatest is null || value.UseLatest.Value)
                    {
                        try
                        {
                            var result =
                                await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(requested.Component, value.Version);
                            if (result == null)
                            {
                                throw new Exception("Newest version data is null");
                            }
                            
                            targetVersion = result.Version;
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "Error fetching newest version for LD");
                        }
                    }
                    else
                    {
                        targetVersion = value.Version;
                    }
                    
                    try
                    {
                        if (string.IsNullOrWhiteSpace(targetVersion))
                        {
                            throw new Exception("Target version for updating LD is empty");
                        }
                        
                        tasksTracker.Add(HandleSoftwareUpdateExecutionAsync(new SoftwareUpdateExecutionRequested { Component = requested.Component, TargetVersion = targetVersion }));
                        // The counter is reset once the update task is queued, not once it
                        // completes.
                        ComponentIdPostponeDataPairs[requested.Component].NumberOfPostpones = 0;
                        ComponentIdPostponeDataPairs[requested.Component].DateWhenPostponeFinishes = timeProvider.GetUtcNow().UtcDateTime;
                        TrySavePostponeDFUData();
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "Error updating LD, no version available");
                        // On failure a fresh availability check is run, so listeners still receive
                        // a current status.
                        tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested { Component = requested.Component }));
                    }
                }, gracefulShutdownToken));
                return;
            }
            else
            {
                // This indexer returns the same object as value, so these edits change the entry
                // already held in the dictionary.
                ComponentIdPostponeDataPairs[requested.Component].NumberOfPostpones++;
                ComponentIdPostponeDataPairs[requested.Component].DateWhenPostponeFinishes = timeProvider.GetUtcNow().UtcDateTime.AddHours(postponeSoftwareUpdateInHours);

                RecheckAfterPostponeFinishes(requested);
            }
        }
        else
        {
            // only first time creation
            ComponentIdPostponeDataPairs.TryAdd(requested.Component, new PostponeUpdateData
            {
                NumberOfPostpones = 1, DateWhenPostponeFinishes = timeProvider.GetUtcNow().UtcDateTime.AddHours(postponeSoftwareUpdateInHours), UseLatest = null, SilentUpdateProcessed = false
            });
            
            RecheckAfterPostponeFinishes(requested);
        }

        // Only the postpone branches reach this point. The save and status refresh let listeners
        // see the new postpone window right away.
        TrySavePostponeDFUData();
        tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested { Component = requested.Component }));
    }

    /// <summary>
    /// Claims the single check slot, waits for policies, then builds a list of warning statuses for
    /// the component. It ends by publishing NewestSoftwareVersionRetrieved through
    /// TryGetFirmwareVersionAsync.
    /// </summary>
    private async Task HandleGetAvailableSoftwareUpdateRequestAsync(AvailableSoftwareUpdateCheckRequested request)
    {
        try
        {
            if (IsSoftwareCheckCurrentlyRunning())
            {
                return;
            }

            try
            {
                // A false result from the awaiter ends the check without publishing anything.
                if (!await policyAwaiter.AwaitForEventAsync(awaitForEventData, gracefulShutdownToken))
                {
                    return;
                }
            }
            catch (TimeoutException)
            {
                // In case we don't receive policy, we just continue to check software version
                policyReceived.Set();
                logger.LogInformation("Waiting for LD policies timeouted, will continue, policies received: {PolicyReceived}", policyReceived.IsSet);
            }
            catch (TaskCanceledException)
            {
                logger.LogInformation("Waiting for policies canceled, exiting");
                return;
            }

            // Get the latest information about the firmware version.
            // Retrieve the current firmware version of the device
            var currentVersion = systemDatabase.GetProductVersion();
            // Statuses are added in this order: a postpone status first, then AllowUpdatePostpone
            // when a policy exists, and NewerVersionAvailable last.
            var warningStatuses = new List<DFUWarning>();
            if (ComponentIdPostponeDataPairs.TryGetValue(request.Component, out var value))
            {
                // Being inside a postpone window takes precedence. UpdatePostponeUnlimited is
                // reported when postpones are left, whatever the limit. Example: with 3 allowed, 1
                // used and the window over, the status is UpdatePostponeUnlimited. With 3 used and
                // the window over, no postpone status is added.
                if (IsPostponed(value))
                {
                    warningStatuses.Add(DFUWarning.UpdatePostponeTime);
                }
                else if (CanBePostponed(value))
                {
                    warningStatuses.Add(DFUWarning.UpdatePostponeUnlimited);
                }
                
                await TryGetFirmwareVersionAsync(request, currentVersion, warningStatuses, value);
            }
            else
            {
                // A component with no stored entry has no postpone limit.
                warningStatuses.Add(DFUWarning.UpdatePostponeUnlimited);
                await TryGetFirmwareVersionAsync(request, currentVersion, warningStatuses);
            }
        }
        finally
        {
            // The reset runs on every exit from the try block, including the early returns above.
            softwareVersionCheckAlreadyRunning.Reset();
        }
    }

    /// <summary>
    /// A missing record or a failed read gives null. ExecuteUpdateIfNewer treats null as "no
    /// previous attempt" and applies no rate limit.
    /// </summary>
    private DateTime? GetLastUpdateTime()
    {
        try
        {
            var data = objectDatabase.Read<LastLensDesktopUpdateTimeData>(lastLensDesktopUpdateTimeKey, databaseKeyDirectory);
            return data?.UpdateDateTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A failed save is only logged, and the update attempt that called it carries on.
    /// </summary>
    private void StoreLastUpdateTime(DateTime time)
    {
        try
        {
            var data = new LastLensDesktopUpdateTimeData { UpdateDateTime = time };
            objectDatabase.Save(data, lastLensDesktopUpdateTimeKey, databaseKeyDirectory);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to store last update time");
        }
    }

    /// <summary>
    /// Returns true when a check already holds the flag. Otherwise it sets the flag and returns
    /// false, so the caller now owns the check.
    /// </summary>
    private bool IsSoftwareCheckCurrentlyRunning()
    {
        if (softwareVersionCheckAlreadyRunning.IsSet)
        {
            logger.LogDebug("Software check currently running, ignoring another one");
            return true;
        }

        softwareVersionCheckAlreadyRunning.Set();
        return false;
    }

    /// <summary>
    /// True for unlimited postpones (-1) or while fewer postpones have been used than allowed.
    /// </summary>
    private static bool CanBePostponed(PostponeUpdateData value)
    {
        return value.AllowedNumberOfPostpones == -1 || value.NumberOfPostpones < value.AllowedNumberOfPostpones;
    }

    /// <summary>
    /// The comparison includes the exact finish instant, and a null finish date never counts as
    /// postponed.
    /// </summary>
    private bool IsPostponed(PostponeUpdateData value)
    {
        return value.DateWhenPostponeFinishes != null && value.DateWhenPostponeFinishes >= timeProvider.GetUtcNow().UtcDateTime;
    }

    /// <summary>
    /// Wrapper so the timestamp is stored as an object under lastLensDesktopUpdateTimeKey.
    /// </summary>
    private class LastLensDesktopUpdateTimeData
    {
        public DateTime UpdateDateTime { get; set; }
    }

    /// <summary>
    /// With no entry, or UseLatest null, this looks up the newest version. Otherwise it adds
    /// AllowUpdatePostpone and then either looks up the newest version or reports the fixed policy
    /// version.
    /// </summary>
    private async Task TryGetFirmwareVersionAsync(AvailableSoftwareUpdateCheckRequested request, string? currentVersion, List<DFUWarning> statuses,
        PostponeUpdateData? postponeUpdateDataValue = null)
    {
        if (postponeUpdateDataValue == null || postponeUpdateDataValue.UseLatest is null)
        {
            await TryGetNewestFirmwareVersionAsync(request, currentVersion, statuses);
        }
        else
        {
            statuses.Add(DFUWarning.AllowUpdatePostpone);
            if (postponeUpdateDataValue.UseLatest.Value)
            {
                await TryGetNewestFirmwareVersionAsync(request, currentVersion, statuses);
            }
            else
            {
                try
                {
                    // If the comparison or publish throws, the catch publishes the statuses
                    // without an available version.
                    TrySendNotificationForVersion(postponeUpdateDataValue.Version, currentVersion ?? "", request.Component, statuses);
                }
                catch
                {
                    subscription.Publish(new NewestSoftwareVersionRetrieved
                    {
                        CurrentVersion = currentVersion, Component = request.Component, Statuses = statuses.ToImmutableList()
                    });
                }
            }
        }
    }

    /// <summary>
    /// Any failure, including a null result whose Version is then read, lands in the catch. The
    /// catch publishes the statuses without AvailableVersion.
    /// </summary>
    private async Task TryGetNewestFirmwareVersionAsync(AvailableSoftwareUpdateCheckRequested request, string? currentVersion, List<DFUWarning> statuses)
    {
        try
        {
            // A null current version is passed as an empty string, both for the lookup and for the
            // comparison.
            var firmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(request.Component, currentVersion ?? "");
            TrySendNotificationForVersion(firmwareInfo.Version, currentVersion ?? "", request.Component, statuses);
        }
        catch
        {
            subscription.Publish(new NewestSoftwareVersionRetrieved { CurrentVersion = currentVersion, Component = request.Component, Statuses = statuses.ToImmutableList() });
        }
    }

    /// <summary>
    /// NewerVersionAvailable is added only when Compare returns exactly 1 and the available version
    /// is non-empty. The message is published in every case, with the statuses frozen into an
    /// immutable list.
    /// </summary>
    private void TrySendNotificationForVersion(string availableVersion, string currentVersion, string component, List<DFUWarning> statuses)
    {
        if (VersionsHelper.Compare(availableVersion, currentVersion) == 1 && !string.IsNullOrEmpty(availableVersion))
        {
            statuses.Add(DFUWarning.NewerVersionAvailable);
        }

        subscription.Publish(new NewestSoftwareVersionRetrieved
        {
            AvailableVersion = availableVersion, CurrentVersion = currentVersion, Component = component, Statuses = statuses.ToImmutableList()
        });
    }

    /// <summary>
    /// Runs an explicit, non-silent update, so ExecuteUpdateIfNewer skips the call and DFU recheck
    /// and sets no processed flags. Only the final status is published here. It reports success
    /// when the update ran and also when the installed version was already current.
    /// </summary>
    private async Task HandleSoftwareUpdateExecutionAsync(SoftwareUpdateExecutionRequested request)
    {
        try
        {
            var updateExecuted = await ExecuteUpdateIfNewer(request.Component, request.TargetVersion, publishStatusEvents: false);
            subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = request.TargetVersion, Success = updateExecuted });
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error during software update execution for component {Component}", request.Component);
            subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = request.TargetVersion, Success = false });
        }
    }

    /// <summary>
    /// A generic error status for the component, published in addition to the
    /// LensDesktopUpdateStatusEvent.
    /// </summary>
    private void PublishErrorStatus(string component)
    {
        subscription.Publish(new SoftwareUpdateExecutionStatusChanged { Component = component, Status = SoftwareUpdateStatus.Error });
    }

    /// <summary>
    /// Starts one tracked silent check after the configured initial delay, then hands over to the
    /// base class, which processes events until shutdown.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Perform one-time check at startup instead of periodic polling
        tasksTracker.Add(Task.Run(async () =>
        {
            // This delay is outside the try block, so cancellation during it ends the task before
            // any check runs.
            await Task.Delay(TimeSpan.FromSeconds(dfuOptions.SilentUpdateInitialDelayInSeconds), stoppingToken);
            try
            {
                logger.LogInformation("Initial delay completed, performing one-time startup check for software updates");
                await CheckAndExecuteSilentUpdates();
                logger.LogInformation("Initial software update check completed. Subsequent checks will be triggered by events (call ended, DFU completed)");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                logger.LogInformation("Initial software update check cancelled");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error during initial software update check");
            }
        }, stoppingToken));
        
        await base.ExecuteAsync(stoppingToken);
    }

    /// <summary>
    /// Holds updateCheckInProgress while it checks call and DFU state and scans every stored
    /// component. Each component that allows zero postpones and is not yet processed is handed to
    /// InitiateSilentUpdateWithoutWaiting.
    /// </summary>
    internal async Task CheckAndExecuteSilentUpdates()
    {
        if (!await updateCheckInProgress.WaitAsync(0))
        {
            logger.LogDebug("Another update check is currently in progress, skipping this check");
            return;
        }
        
        try
        {
            // Log if system is on battery - updates can proceed
            if (deviceBlockingState.OnBattery)
            {
                logger.LogDebug("System is on battery power. Postponing all silent updates");
            }
            
            // Don't do updates if user is in a call
            if (await deviceBlockingState.IsInCallAsync())
            {
                logger.LogInformation("System is in an active call. Postponing all silent software updates");
                return;
            }
            
            // Don't do updates if device DFU is in progress
            if (deviceBlockingState.IsDeviceDfuInProgress)
            {
                logger.LogInformation("System has a device DFU in progress. Postponing all silent software updates");
                return;
            }
            
            // Check all components that have policies
            foreach (var kvp in ComponentIdPostponeDataPairs)
            {
                var componentId = kvp.Key;
                var postponeData = kvp.Value;
                
                // Reset SilentUpdateProcessed if postpone period has expired
                if (postponeData.AllowedNumberOfPostpones > 0 && postponeData.DateWhenPostponeFinishes.HasValue && 
                    postponeData.DateWhenPostponeFinishes.Value <= timeProvider.GetUtcNow().UtcDateTime)
                {
                    postponeData.SilentUpdateProcessed = false;
                    logger.LogDebug("Resetting SilentUpdateProcessed flag for {ComponentId} because postpone period expired", componentId);
                }
                
                // Check if component needs immediate silent update
                if (postponeData.AllowedNumberOfPostpones == 0)
                {
                    logger.LogInformation("Silent update check found component {ComponentId} with postpone count set to 0", componentId);
                    logger.LogDebug("Silent update processed flag: {SilentUpdateProcessed}", postponeData.SilentUpdateProcessed);
                    
                    if (postponeData.SilentUpdateProcessed == false)
                    {
                        logger.LogDebug("Initiating silent update for {ComponentId} as SilentUpdateProcessed is false", componentId);
                        // Fire and forget - don't wait for update to complete
                        InitiateSilentUpdateWithoutWaiting(componentId, postponeData.Version);
                    }
                    else
                    {
                        logger.LogDebug("Skipping silent update for {ComponentId} as SilentUpdateProcessed is {SilentUpdateProcessed}", 
                            componentId, postponeData.SilentUpdateProcessed);
                    }
                }
            }
        }
        finally
        {
            updateCheckInProgress.Release();
        }
    }


    /// <summary>
    /// Publishes the in-progress status synchronously, then resolves the version and runs the
    /// update on a tracked task. It marks the entry processed on success and publishes the final
    /// status. It does not take updateCheckInProgress itself.
    /// </summary>
    internal void InitiateSilentUpdateWithoutWaiting(string componentId, string targetVersion)
    {
        // Publish in-progress status immediately
        subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = true, Version = targetVersion, Success = false });
        
        logger.LogInformation("Initiating non-blocking silent update for component {ComponentId} to version {TargetVersion}", componentId, targetVersion);
        
        // Only the copy is replaced when a version is fetched. The failure events publish the
        // original parameter, which may be empty.
        var targetVersionCopy = targetVersion; // Capture for closure
        
        tasksTracker.Add(Task.Run(async () =>
        {
            try
            {
                // Fetch target version if not provided
                if (string.IsNullOrEmpty(targetVersionCopy))
                {
                    if (ComponentIdPostponeDataPairs.TryGetValue(componentId, out var postponeData) &&
                        postponeData.UseLatest.GetValueOrDefault(true))
                    {
                        try
                        {
                            var result = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(componentId, postponeData.Version);
                            targetVersionCopy = result?.Version ?? throw new Exception("Newest version data is null");
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "Error fetching newest version for silent update for component {ComponentId}", componentId);
                            subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = false });
                            return;
                        }
                    }
                }
                
                var updateExecuted = await ExecuteUpdateIfNewer(componentId, targetVersionCopy, isSilentUpdate: true, publishStatusEvents: false);
                if (updateExecuted && ComponentIdPostponeDataPairs.TryGetValue(componentId, out var data))
                {
                    logger.LogInformation("Silent update of {ComponentId} to version {TargetVersion} completed successfully - marking as processed", 
                        componentId, targetVersionCopy);
                    data.SilentUpdateProcessed = true;
                    data.NumberOfPostpones = 0; // Reset for next update cycle
                    data.DateWhenPostponeFinishes = timeProvider.GetUtcNow().UtcDateTime;
                    TrySavePostponeDFUData();
                }
                subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersionCopy, Success = updateExecuted });
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error during non-blocking silent update execution for component {ComponentId}", componentId);
                subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = false });
            }
        }, gracefulShutdownToken));
    }

    /// <summary>
    /// Applies the configured delay and then rejects an empty target or an attempt within the
    /// minimum gap. An installed version that is the same or newer returns true. For silent updates
    /// it rechecks call and DFU state, then records the attempt time, marks silent updates
    /// processed and runs the handler. It returns true when the update ran or was not needed, and
    /// false on any skip or error.
    /// </summary>
    private async Task<bool> ExecuteUpdateIfNewer(string componentId, string targetVersion, bool isSilentUpdate = false, bool publishStatusEvents = true)
    {
        try
        {
            // Wait for the specified delay, but respect cancellation
            await Task.Delay(TimeSpan.FromSeconds(dfuOptions.SilentUpdateInitialDelayInSeconds), gracefulShutdownToken);
            
            // Check if target version is empty
            if (string.IsNullOrWhiteSpace(targetVersion))
            {
                logger.LogWarning("Cannot update {ComponentId} - target version is empty", componentId);
                return false;
            }
            
            // Check if we're within the rate limit period
            var lastUpdateTime = GetLastUpdateTime();
            // Example: a last attempt at 10:00 and a check at 10:06 give an elapsed time of 6
            // minutes and a remaining time of 9 minutes, so the attempt is skipped.
            var minimumTimeBetweenUpdates = TimeSpan.FromMinutes(MinimumMinutesBetweenUpdateAttempts);
            
            if (lastUpdateTime.HasValue)
            {
                // The stored time is compared with the injected clock. A stored time later than
                // now gives a negative span, which also counts as inside the gap.
                var timeSinceLastUpdate = timeProvider.GetUtcNow().UtcDateTime - lastUpdateTime.Value;
                if (timeSinceLastUpdate < minimumTimeBetweenUpdates)
                {
                    var remainingTime = minimumTimeBetweenUpdates - timeSinceLastUpdate;
                    logger.LogInformation(
                        "Update skipped for {ComponentId} - previous update was {ElapsedTime:mm\\:ss} minutes:seconds ago. Will allow updates after {TimeRemaining:mm\\:ss} more minutes:seconds",
                        componentId, timeSinceLastUpdate, remainingTime);
                    return false;
                }
            }
            
            // Get current version
            var currentVersion = systemDatabase.GetProductVersion();
            logger.LogInformation("Checking if update is needed for {ComponentId}: current={CurrentVersion}, target={TargetVersion}", 
                componentId, currentVersion, targetVersion);
            
            // Check if update is needed
            if (!string.IsNullOrEmpty(currentVersion))
            {
                var comparison = VersionsHelper.Compare(targetVersion, currentVersion);
                if (comparison <= 0)
                {
                    logger.LogInformation("Update for {ComponentId} skipped - current version {CurrentVersion} is already same or newer than target {TargetVersion}", 
                        componentId, currentVersion, targetVersion);
                    
                    // Mark silent update as processed so we don't keep trying for the same update
                    if (isSilentUpdate && ComponentIdPostponeDataPairs.TryGetValue(componentId, out var postponeData))
                    {
                        postponeData.SilentUpdateProcessed = true;
                        TrySavePostponeDFUData();
                        logger.LogInformation("Marked silent update as processed for {ComponentId} - version {CurrentVersion} is already installed", componentId, currentVersion);
                    }
                    
                    return true; // Return true to indicate the silent update check was completed
                }
            }
            
            // Check for call right before performing the update to avoid race condition
            if (isSilentUpdate && (await deviceBlockingState.IsInCallAsync() || deviceBlockingState.IsDeviceDfuInProgress))
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    var reason = await deviceBlockingState.IsInCallAsync() ? "an active call" : "a device DFU in progress";
                    logger.LogInformation("[Device Update][Silent] System has {Reason}. Postponing silent update for component {ComponentId}", 
                        reason, componentId);
                }
                return false;
            }
            
            // Execute the update (unless blocked)
            var now = timeProvider.GetUtcNow();
            // The timestamp is stored before the handler runs, so a failed update still starts the
            // 15-minute gap.
            StoreLastUpdateTime(now.UtcDateTime);
            
            if (publishStatusEvents)
            {
                subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = true, Version = targetVersion, Success = false });
            }
            
            // Pre-mark silent update as processed before starting to prevent repeated attempts
            if (isSilentUpdate && ComponentIdPostponeDataPairs.TryGetValue(componentId, out var postpone))
            {
                postpone.SilentUpdateProcessed = true;
                TrySavePostponeDFUData();
                logger.LogInformation("[Device Update][Silent] Pre-marked silent update as processed for {ComponentId} before starting update", componentId);
            }
            
            // Uses the fixed download timeout and stops on graceful shutdown. Any exception it
            // throws is handled by the catch below.
            await softwareUpdateHandler.ExecuteSoftwareUpdateAsync(componentId, targetVersion, TimeoutInMinutesForDownload, gracefulShutdownToken);
            
            if (publishStatusEvents)
            {
                subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = true });
            }
            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error executing update for component {ComponentId} to version {TargetVersion}", componentId, targetVersion);
            // The error status is published whether or not publishStatusEvents is set. Callers
            // that turn status events off publish their own final LensDesktopUpdateStatusEvent
            // from the false return.
            PublishErrorStatus(componentId);
            if (publishStatusEvents)
            {
                subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = false });
            }
            return false;
        }
    }
}
