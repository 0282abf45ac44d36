/*
 * Controls the Windows service that hosts the service manager through ServiceController, and
 * starts or stops the managed services that manager runs by exchanging messages with it over a
 * message-bus connection. StartService and StopService turn a "name", "name.group" or "*" argument
 * into a set of pending services using synchronous snapshot and group queries, publish start or
 * stop messages, and, unless noWait is set, block on a completion event. Status broadcasts arrive
 * on registered callbacks, which queue thread-pool work items that remove each reported service
 * from the shared pending set under one lock and set the completion event when the set empties. A
 * counter of queued work items drives a second event, so Dispose can wait for them before it
 * releases the events and the connection. Failures reach the caller as ConsoleException values
 * carrying process exit codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using NationalInstruments.Skyline.ServerConfiguratorCmd.Properties;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.ServerConfiguratorCmd.Utility
{
    /// <summary>
    /// Owns the connection and two events that status handlers touch, so Dispose blocks until every
    /// queued handler has finished before it releases them.
    /// </summary>
    public class ServiceUtilities : IDisposable
    {
        /// <summary>
        /// States that count as stopped for a stop broadcast, so a service that crashes, is
        /// disabled or times out while stopping still leaves the pending set and does not hold up
        /// the wait.
        /// </summary>
        private static readonly HashSet<ServiceState> StoppedStates = new HashSet<ServiceState>
        {
            ServiceState.Stopped,
            ServiceState.Disabled,
            ServiceState.Crashed,
            ServiceState.StopTimedOut
        };

        /// <summary>
        /// Matches every service name or every group name; a bare "*" argument means both.
        /// </summary>
        private const string WildCard = "*";

        private const string ServiceManagerServiceName = "NI Skyline Service Manager";

        private const int DefaultTimeoutMilliseconds = 30000;

        /// <summary>
        /// Per-attempt limit for synchronous requests, capped by the configured timeout; with the
        /// defaults each of the two attempts waits 10000 ms, 20000 ms in total.
        /// </summary>
        private const int SynchronousMessageTimeoutMilliseconds = 10000; // Must be less than DefaultTimeoutMilliseconds

        /// <summary>
        /// General failures all share exit code 1; only the service-manager control failures use
        /// other codes.
        /// </summary>
        private const int ExitCodeInvalidServiceOrGroupName = 1;

        private const int ExitCodeServiceOrGroupNameNotFound = 1;

        private const int ExitCodeServiceManagerTimeout = 1;

        private const int ExitCodeServiceManagerInvalidResponse = 1;

        private const int ExitCodeFailedToStartServices = 1;

        private const int ExitCodeFailedToStopServices = 1;

        /// <summary>
        /// Also the native error code that IsServiceNotInstalled compares against.
        /// </summary>
        private const int ExitCodeServiceManagerDoesNotExist = 1060;

        private const int ExitCodeServiceManagerStartFailed = 1053;

        private const int ExitCodeServiceManagerStopFailed = 1053;

        /// <summary>
        /// Created unconnected; PublishSynchronousMessageWithRetry and the noWait start-all branch
        /// connect it, and StartService and StopService disconnect it in their finally blocks.
        /// </summary>
        private readonly MessageBusConnection _connection;

        private readonly int _timeoutMilliseconds;

        /// <summary>
        /// Set by a handler work item when the last pending service is removed; StartService and
        /// StopService wait on it, bounded by the timeout.
        /// </summary>
        private readonly ManualResetEventSlim _completionEvent;

        /// <summary>
        /// Starts signalled because no handler work items exist yet; it is reset when the queued
        /// count goes from 0 to 1 and set when it returns to 0.
        /// </summary>
        private readonly ManualResetEventSlim _noThreadsRunningEvent;

        /// <summary>
        /// GUIDs of services StopService still expects to see stopped; read and changed only under
        /// _lock.
        /// </summary>
        private HashSet<string> _servicesToStopByGuid;

        /// <summary>
        /// "name.group" keys still expected to report Started; built by StartService and emptied by
        /// HandleStartThread, both under _lock.
        /// </summary>
        private HashSet<string> _servicesToStartByNameAndGroup;

        /// <summary>
        /// Handler work items queued but not yet finished; changed only through Interlocked.
        /// </summary>
        private int _runningThreads;

        /// <summary>
        /// Set by Dispose so handlers drop broadcasts that arrive during teardown.
        /// </summary>
        private bool _shuttingDown;

        /// <summary>
        /// Guards both pending sets and keeps each register, snapshot and publish sequence atomic
        /// with respect to the handler work items.
        /// </summary>
        private object _lock;

        private bool _disposed;

        public ServiceUtilities() : this(DefaultTimeoutMilliseconds)
        {
        }

        public ServiceUtilities(int timeoutMilliseconds)
        {
            _timeoutMilliseconds = timeoutMilliseconds;
            _connection = new MessageBusConnection();
            _completionEvent = new ManualResetEventSlim(false);
            _noThreadsRunningEvent = new ManualResetEventSlim(true);
            _lock = new object();
        }

        /// <summary>
        /// Returns at once if the service is already Running; a StartPending service is not started
        /// again but is still waited on. With noWait the call returns right after requesting the
        /// start.
        /// </summary>
        public void StartServiceManager(bool noWait)
        {
            try
            {
                using ServiceController serviceController = new ServiceController(ServiceManagerServiceName);
                ServiceControllerStatus status = serviceController.Status;
                if (status == ServiceControllerStatus.Running)
                {
                    return;
                }
                if (status != ServiceControllerStatus.StartPending)
                {
                    serviceController.Start();
                }
                if (noWait)
                {
                    return;
                }
                TimeSpan timeout = TimeSpan.FromMilliseconds(_timeoutMilliseconds);
                // Throws System.ServiceProcess.TimeoutException if Running is not reached in time,
                // which the catch below maps to the failed-start exit code.
                serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (InvalidOperationException ex) when (IsServiceNotInstalled(ex))
            {
                // This filtered catch must come before the unfiltered one for the same type, or a
                // missing service would be reported as a failed start.
                throw new ConsoleException(LocalizedStrings.ServiceManagerDoesNotExist, ExitCodeServiceManagerDoesNotExist);
            }
            // Any other failure of the start call is a failed start.
            catch (InvalidOperationException)
            {
                throw new ConsoleException(LocalizedStrings.ServiceManagerStartFailed, ExitCodeServiceManagerStartFailed);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                throw new ConsoleException(LocalizedStrings.ServiceManagerStartFailed, ExitCodeServiceManagerStartFailed);
            }
        }

        /// <summary>
        /// Mirrors StartServiceManager: returns when already Stopped, does not re-request a stop
        /// that is already pending, and translates only the not-installed case and the wait timeout
        /// into ConsoleException.
        /// </summary>
        public void StopServiceManager(bool noWait)
        {
            try
            {
                using ServiceController serviceController = new ServiceController(ServiceManagerServiceName);
                ServiceControllerStatus status = serviceController.Status;
                if (status == ServiceControllerStatus.Stopped)
                {
                    return;
                }
                if (status != ServiceControllerStatus.StopPending)
                {
                    serviceController.Stop();
                }
                if (noWait)
                {
                    return;
                }
                TimeSpan timeout = TimeSpan.FromMilliseconds(_timeoutMilliseconds);
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch (InvalidOperationException ex) when (IsServiceNotInstalled(ex))
            {
                throw new ConsoleException(LocalizedStrings.ServiceManagerDoesNotExist, ExitCodeServiceManagerDoesNotExist);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                throw new ConsoleException(LocalizedStrings.ServiceManagerStopFailed, ExitCodeServiceManagerStopFailed);
            }
        }

        /// <summary>
        /// Starts the services matching serviceAndGroupName, first starting the service manager and
        /// waiting for it if needed. For example, "Foo" becomes Foo in the default group and is
        /// resolved through GetServiceGroups("Foo"), while "*.G" selects every snapshot entry in
        /// group G that is neither Disabled nor Starting.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public void StartService(string serviceAndGroupName, bool noWait)
        {
            // Start service manager if it isn't already running

            bool isServiceManagerStarted = false;
            if (!IsServiceManagerRunning())
            {
                StartServiceManager(false);
                // Lets the method stay silent, rather than report that everything is already
                // running, when this call itself had to start the manager.
                isServiceManagerStarted = true;
            }

            // If start all services

            bool isStartAllServices = false;
            SplitServiceAndGroupName(serviceAndGroupName, out string serviceName, out string serviceGroupName);
            // Both "*" and "*.*" reach this branch, because SplitServiceAndGroupName returns two
            // wildcards for each; "*.G" does not.
            if (serviceName.Equals(WildCard) && serviceGroupName.Equals(WildCard))
            {
                isStartAllServices = true;

                // If doing fire and forget

                if (noWait)
                {
                    // No synchronous request has run yet on this path, so the connection is opened
                    // here before publishing.
                    if (!_connection.IsConnected)
                    {
                        _connection.Connect(_timeoutMilliseconds);
                    }
                    List<string> nodeNames = new[] { ManagedServiceBase.NodeName }.ToList();

                    // Sends the all-services form (true with no name list) for the local node
                    // only, and skips both the snapshot and the already-running check.
                    SvcMgrStartServicesBroadcast startServicesBroadcast = new SvcMgrStartServicesBroadcast(false, nodeNames, true, null);
                    _connection.PublishBroadcast(startServicesBroadcast);
                    return;
                }
            }

            // Publish

            bool isCallbackRegistered = false;
            try
            {
                // Get a snapshot of services and determine which services match the given criteria

                _servicesToStartByNameAndGroup = new HashSet<string>();
                // A wildcard name is matched against a snapshot; a specific name is resolved
                // through the service manager's group list instead.
                if (isStartAllServices || serviceName.Equals(WildCard))
                {
                    List<ServiceInstanceBase> snapshot = GetSnapshot();
                    if (isStartAllServices)
                    {
                        foreach (ServiceInstanceBase serviceInstance in snapshot)
                        {
                            // Disabled and Starting services are left out, so the completion wait
                            // covers neither.
                            if (serviceInstance.ServiceState != ServiceState.Disabled && serviceInstance.ServiceState != ServiceState.Starting)
                            {
                                string serviceInstanceNameAndGroup = ToServiceAndGroupName(serviceInstance.Name, serviceInstance.ServiceGroupName);
                                _servicesToStartByNameAndGroup.Add(serviceInstanceNameAndGroup);
                            }
                        }
                    }
                    else
                    {
                        foreach (ServiceInstanceBase serviceInstance in snapshot)
                        {
                            if (serviceInstance.ServiceGroupName.Equals(serviceGroupName) && serviceInstance.ServiceState != ServiceState.Disabled && serviceInstance.ServiceState != ServiceState.Starting)
                            {
                                string serviceInstanceNameAndGroup = ToServiceAndGroupName(serviceInstance.Name, serviceInstance.ServiceGroupName);
                                _servicesToStartByNameAndGroup.Add(serviceInstanceNameAndGroup);
                            }
                        }
                    }
                }
                else
                {
                    // Check services on the service manager first

                    List<ServiceGroup> groupsFromServiceManager = GetServiceGroups(serviceName);
                    // With "*" as the group, every group known for the name is added; otherwise
                    // only an exact, case-sensitive match is added, so "Foo.G" for an unknown G
                    // leaves the set empty and fails below.
                    if (serviceGroupName.Equals(WildCard))
                    {
                        foreach (ServiceGroup group in groupsFromServiceManager)
                        {
                            _servicesToStartByNameAndGroup.Add(ToServiceAndGroupName(serviceName, group.Name));
                        }
                    }
                    else
                    {
                        foreach (ServiceGroup group in groupsFromServiceManager)
                        {
                            if (group.Name == serviceGroupName)
                            {
                                _servicesToStartByNameAndGroup.Add(ToServiceAndGroupName(serviceName, group.Name));
                                break;
                            }
                        }
                    }
                }

                // If none found

                if (!_servicesToStartByNameAndGroup.Any())
                {
                    // Thrown inside the try, so the finally block still disconnects.
                    throw new ConsoleException(LocalizedStrings.ServiceOrGroupNameNotFound, ExitCodeServiceOrGroupNameNotFound);
                }

                // Send the start broadcast

                lock (_lock)
                {
                    // Only register for broadcasts if there is any work to be done

                    if (!noWait)
                    {
                        // Handler work items also take _lock, so none can touch the pending set
                        // until the snapshot filtering and the publish in this block are finished.
                        _connection.RegisterCallback(typeof(ServiceStatusBroadcast), HandleServiceStatusBroadcastForStart);
                        isCallbackRegistered = true;
                    }

                    // Remove servers already running (this check needs to be after RegisterCallback to ensure none are missed)

                    foreach (ServiceInstanceBase serviceInstance in GetSnapshot())
                    {
                        // Services already Started would send no new Started broadcast, so they
                        // must leave the set or the wait would time out on them.
                        if (serviceInstance.ServiceState == ServiceState.Started)
                        {
                            string serviceInstanceNameAndGroup = ToServiceAndGroupName(serviceInstance.Name, serviceInstance.ServiceGroupName);
                            _servicesToStartByNameAndGroup.Remove(serviceInstanceNameAndGroup);
                        }
                    }

                    // If none found

                    if (!_servicesToStartByNameAndGroup.Any())
                    {
                        if (!isServiceManagerStarted)
                        {
                            Console.WriteLine(LocalizedStrings.MatchingServicesAlreadyRunning);
                        }
                        return;
                    }

                    // Compute message to send

                    List<string> nodeNames = new[] { ManagedServiceBase.NodeName }.ToList();
                    SvcMgrStartServicesBroadcast startServicesBroadcast;
                    if (isStartAllServices)
                    {
                        // Start-all is sent in the all-services form rather than as the computed
                        // list, but completion is still tracked against that list.
                        startServicesBroadcast = new SvcMgrStartServicesBroadcast(false, nodeNames, true, null);
                    }
                    else
                    {
                        List<string> serviceNamesAndGroups = new List<string>(_servicesToStartByNameAndGroup);
                        // Copied so the message does not share the set that handler work items
                        // shrink.
                        startServicesBroadcast = new SvcMgrStartServicesBroadcast(false, nodeNames, false, serviceNamesAndGroups);
                    }

                    // Publish it

                    _connection.PublishBroadcast(startServicesBroadcast);
                }

                // If doing fire and forget then don't wait for completion

                if (noWait)
                {
                    return;
                }

                // Wait for completion

                if (!_completionEvent.Wait(_timeoutMilliseconds))
                {
                    // Service possibly stuck starting
                    // Unfortunately, we don't get any indication of what services the service manager is waiting on due to decoupling

                    string servicesMissed;
                    // Read under the lock because handler work items may still be removing
                    // entries.
                    lock (_lock)
                    {
                        servicesMissed = string.Join(", ", _servicesToStartByNameAndGroup);
                    }
                    // Lists the keys that never reported Started, for example "Foo.Default,
                    // Bar.G".
                    throw new ConsoleException(string.Format(LocalizedStrings.FailedToStartServices, servicesMissed), ExitCodeFailedToStartServices);
                }
            }
            finally
            {
                // Unregister

                if (isCallbackRegistered)
                {
                    _connection.UnregisterCallback(typeof(ServiceStatusBroadcast), HandleServiceStatusBroadcastForStart);
                }

                // Cleanup

                if (_connection.IsConnected)
                {
                    // Each call ends disconnected, so a later request on this instance reconnects
                    // through PublishSynchronousMessageWithRetry.
                    _connection.Disconnect();
                }
            }
        }

        /// <summary>
        /// Stops started services that match serviceAndGroupName by sending each one a routed stop
        /// message for its node's service manager, then waits for stopped-state broadcasts. After a
        /// first timeout the message is sent again with its last flag set to true for services
        /// still pending, and after a second timeout the call throws, listing them.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public void StopService(string serviceAndGroupName, bool noWait)
        {
            // If service manager already not running, then nothing to do

            if (!IsServiceManagerRunning())
            {
                Console.WriteLine(LocalizedStrings.ServiceManagerNotRunning); // Still report this, even if /NOWAIT was issued
                return;
            }

            // Send the stop broadcast

            bool isCallbackRegistered = false;
            try
            {
                List<ServiceInstanceBase> snapshotStarted;
                // Held across registration, snapshot and publish so no handler work item sees a
                // half-built GUID set.
                lock (_lock)
                {
                    // Only register for broadcasts we need to stop

                    if (!noWait)
                    {
                        _connection.RegisterCallback(typeof(ServiceStatusBroadcast), HandleServiceStatusBroadcastForStop);
                        isCallbackRegistered = true;
                    }

                    // Get a snapshot of services

                    List<ServiceInstanceBase> snapshot = GetSnapshot();

                    // Get a snapshot (again) of services that are running (this check needs to be after RegisterCallback to ensure none are missed)

                    SplitServiceAndGroupName(serviceAndGroupName, out string serviceName, out string serviceGroupName);
                    // Unlike StartService, a specific name is matched against the snapshot
                    // directly; "Foo" means Foo in the default group only, while "Foo.*" matches
                    // Foo in every group.
                    if (serviceName.Equals(WildCard))
                    {
                        if (serviceGroupName.Equals(WildCard))
                        {
                            snapshotStarted = snapshot.Where(entry => entry.ServiceState == ServiceState.Started).ToList();
                        }
                        else
                        {
                            snapshotStarted = snapshot.Where(entry => entry.ServiceGroupName == serviceGroupName && entry.ServiceState == ServiceState.Started).ToList();
                        }
                    }
                    else
                    {
                        if (serviceGroupName.Equals(WildCard))
                        {
                            snapshotStarted = snapshot.Where(entry => entry.Name == serviceName && entry.ServiceState == ServiceState.Started).ToList();
                        }
                        else
                        {
                            snapshotStarted = snapshot.Where(entry => entry.Name == serviceName && entry.ServiceGroupName == serviceGroupName && entry.ServiceState == ServiceState.Started).ToList();
                        }
                    }

                    // If none found

                    if (!snapshotStarted.Any())
                    {
                        Console.WriteLine(LocalizedStrings.NoMatchingServicesRunning);
                        return;
                    }

                    // Send the individual messages

                    _servicesToStopByGuid = new HashSet<string>();
                    // The GUID set is complete before any stop message goes out, so every stopped
                    // broadcast finds its entry.
                    foreach (ServiceInstanceBase serviceInstance in snapshotStarted)
                    {
                        _servicesToStopByGuid.Add(serviceInstance.ServiceGuid);
                    }
                    foreach (ServiceInstanceBase serviceInstance in snapshotStarted)
                    {
                        // Each message goes to the service manager of the instance's own node and
                        // names both the process ID and the GUID.
                        _connection.PublishRoutedMessage(new SvcMgrStopOneServiceRoutedMessage(ManagedServiceBase.GetServiceManager(serviceInstance.NodeName), serviceInstance.ProcessId, serviceInstance.ServiceGuid, false), true);
                    }
                }

                // If doing fire and forget then don't wait for completion

                if (noWait)
                {
                    return;
                }

                // Wait for completion

                if (!_completionEvent.Wait(_timeoutMilliseconds))
                {
                    // Service possibly stuck stopping, force stop

                    lock (_lock)
                    {
                        // snapshotStarted keeps the name, group and process ID needed for the log
                        // line, and the GUID set decides which instances are still pending.
                        foreach (ServiceInstanceBase serviceInstance in snapshotStarted)
                        {
                            if (_servicesToStopByGuid.Contains(serviceInstance.ServiceGuid))
                            {
                                string serviceLog = string.Format("{0}.{1} ({2})", serviceInstance.Name, serviceInstance.ServiceGroupName, serviceInstance.ProcessId);
                                Console.WriteLine(string.Format(LocalizedStrings.KillingServiceDueToStopTimeout, serviceLog));
                                // The same routed message as the first attempt, with the final
                                // argument now true.
                                _connection.PublishRoutedMessage(new SvcMgrStopOneServiceRoutedMessage(ManagedServiceBase.GetServiceManager(serviceInstance.NodeName), serviceInstance.ProcessId, serviceInstance.ServiceGuid, true), true);
                            }
                        }
                    }

                    // Wait for completion

                    if (!_completionEvent.Wait(_timeoutMilliseconds))
                    {
                        // List services that failed to stop

                        List<string> serviceLogs = new List<string>();
                        // Read under the lock because handlers may still be removing GUIDs.
                        lock (_lock)
                        {
                            foreach (ServiceInstanceBase serviceInstance in snapshotStarted)
                            {
                                if (_servicesToStopByGuid.Contains(serviceInstance.ServiceGuid))
                                {
                                    serviceLogs.Add(string.Format("{0}.{1} ({2})", serviceInstance.Name, serviceInstance.ServiceGroupName, serviceInstance.ProcessId));
                                }
                            }
                        }

                        // Report error

                        string servicesMissed = string.Join(", ", serviceLogs);
                        // Each entry reads "name.group (processId)".
                        throw new ConsoleException(string.Format(LocalizedStrings.FailedToStopServices, servicesMissed), ExitCodeFailedToStopServices);
                    }
                }
            }
            finally
            {
                // Unregister

                if (isCallbackRegistered)
                {
                    _connection.UnregisterCallback(typeof(ServiceStatusBroadcast), HandleServiceStatusBroadcastForStop);
                }

                // Cleanup

                if (_connection.IsConnected)
                {
                    _connection.Disconnect();
                }
            }
        }

        /// <summary>
        /// Same as StartService("*"), which targets every service in every group.
        /// </summary>
        public void StartAllServices(bool noWait)
        {
            StartService(WildCard, noWait);
        }

        /// <summary>
        /// Same as StopService("*"), which stops every running service.
        /// </summary>
        public void StopAllServices(bool noWait)
        {
            StopService(WildCard, noWait);
        }

        /// <summary>
        /// Runs on the connection's callback path and only filters for Started; the set update
        /// happens on a thread-pool work item. The counter is raised before queueing so Dispose
        /// cannot see zero while a work item is still waiting to run.
        /// </summary>
        private void HandleServiceStatusBroadcastForStart(Skyline.MessageBus.GenericMessage message)
        {
            if (_shuttingDown)
            {
                return;
            }

            ServiceStatusBroadcast broadcast = message.ToServiceStatusBroadcast();
            if (broadcast.ServiceState == ServiceState.Started)
            {
                // Only the 0-to-1 transition resets the event, so concurrent callbacks do not
                // reset it more than once.
                if (Interlocked.Increment(ref _runningThreads) == 1)
                {
                    _noThreadsRunningEvent.Reset();
                }
                // The key is built with the same format as the pending entries, so the lookup is
                // an exact string match.
                ThreadPool.QueueUserWorkItem(HandleStartThread, ToServiceAndGroupName(broadcast.ServiceName, broadcast.ServiceGroupName));
            }
        }

        /// <summary>
        /// Same pattern as the start handler but keyed by GUID; the shutting-down check happens
        /// only in HandleStopThread.
        /// </summary>
        private void HandleServiceStatusBroadcastForStop(Skyline.MessageBus.GenericMessage message)
        {
            ServiceStatusBroadcast broadcast = message.ToServiceStatusBroadcast();
            if (StoppedStates.Contains(broadcast.ServiceState))
            {
                if (Interlocked.Increment(ref _runningThreads) == 1)
                {
                    _noThreadsRunningEvent.Reset();
                }
                ThreadPool.QueueUserWorkItem(HandleStopThread, broadcast.ServiceGuid);
            }
        }

        /// <summary>
        /// Removes one started service from the pending set; broadcasts for services that are not
        /// pending are ignored. The finally block decrements the counter on every return path and
        /// signals _noThreadsRunningEvent when it reaches zero.
        /// </summary>
        private void HandleStartThread(object serviceAndGroupNameAsObject)
        {
            try
            {
                string serviceAndGroupName = (string)serviceAndGroupNameAsObject;

                lock (_lock)
                {
                    // Ignore if already shutting down

                    if (_shuttingDown)
                    {
                        return;
                    }

                    // Ignore if work is already done

                    if (_servicesToStartByNameAndGroup == null || !_servicesToStartByNameAndGroup.Any())
                    {
                        return;
                    }

                    // Remove the service since it is started

                    if (_servicesToStartByNameAndGroup.Contains(serviceAndGroupName))
                    {
                        _servicesToStartByNameAndGroup.Remove(serviceAndGroupName);

                        // If none left, then done

                        if (!_servicesToStartByNameAndGroup.Any())
                        {
                            // Only the removal that empties the set signals completion, so a late
                            // duplicate broadcast cannot signal it again.
                            _completionEvent.Set();
                        }
                    }
                }
            }
            finally
            {
                if (Interlocked.Decrement(ref _runningThreads) == 0)
                {
                    _noThreadsRunningEvent.Set();
                }
            }
        }

        /// <summary>
        /// Mirrors HandleStartThread, but keyed by service GUID and working on the stop set.
        /// </summary>
        private void HandleStopThread(object serviceGuidAsObject)
        {
            try
            {
                string serviceGuid = (string)serviceGuidAsObject;

                lock (_lock)
                {
                    // Ignore if already shutting down

                    if (_shuttingDown)
                    {
                        return;
                    }

                    // Ignore if work is already done

                    if (_servicesToStopByGuid == null || !_servicesToStopByGuid.Any())
                    {
                        return;
                    }

                    // Remove the service since it is stopped

                    if (_servicesToStopByGuid.Contains(serviceGuid))
                    {
                        _servicesToStopByGuid.Remove(serviceGuid);

                        // If none left, then done

                        if (!_servicesToStopByGuid.Any())
                        {
                            _completionEvent.Set();
                        }
                    }
                }
            }
            finally
            {
                if (Interlocked.Decrement(ref _runningThreads) == 0)
                {
                    _noThreadsRunningEvent.Set();
                }
            }
        }

        /// <summary>
        /// Asks the service manager for every service instance; an error response becomes
        /// SkylineException and a missing list an invalid-response ConsoleException, so callers
        /// always receive a non-null list.
        /// </summary>
        private List<ServiceInstanceBase> GetSnapshot()
        {
            SvcMgrGetServiceInfoSnapshotRequest requestMessage = new SvcMgrGetServiceInfoSnapshotRequest();
            Skyline.MessageBus.GenericMessage genericResponse = PublishSynchronousMessageWithRetry(requestMessage);
            if (genericResponse.HasError)
            {
                throw new Skyline.MessageBus.SkylineException(genericResponse.Error);
            }

            SvcMgrGetServiceInfoSnapshotResponse response = genericResponse.ToSvcMgrGetServiceInfoSnapshotResponse();
            if (response.Services == null)
            {
                throw new ConsoleException(LocalizedStrings.ServiceManagerInvalidResponse, ExitCodeServiceManagerInvalidResponse);
            }

            return response.Services;
        }

        /// <summary>
        /// Queries the local node's service manager for the groups that contain serviceName; the
        /// message-bus error code Unknown is reported as name-not-found rather than as a bus error.
        /// </summary>
        private List<ServiceGroup> GetServiceGroups(string serviceName)
        {
            SvcMgrGetServiceGroupsRequest requestMessage = new SvcMgrGetServiceGroupsRequest(ManagedServiceBase.GetServiceManager(ManagedServiceBase.NodeName), serviceName);
            Skyline.MessageBus.GenericMessage genericResponse = PublishSynchronousMessageWithRetry(requestMessage);
            if (genericResponse.HasError)
            {
                if (genericResponse.Error.Code.Equals(Skyline.MessageBus.ErrorCode.Unknown))
                {
                    throw new ConsoleException(LocalizedStrings.ServiceOrGroupNameNotFound, ExitCodeServiceOrGroupNameNotFound);
                }
                throw new Skyline.MessageBus.SkylineException(genericResponse.Error);
            }

            SvcMgrGetServiceGroupsResponse response = genericResponse.ToSvcMgrGetServiceGroupsResponse();
            if (response.Groups == null)
            {
                throw new ConsoleException(LocalizedStrings.ServiceManagerInvalidResponse, ExitCodeServiceManagerInvalidResponse);
            }

            return response.Groups;
        }

        /// <summary>
        /// Makes at most two attempts and returns the first non-null response, treating a null
        /// response as a timeout. The connection is reopened before an attempt whenever it is down;
        /// with a 5000 ms timeout each attempt waits 5000 ms, and with the default each waits 10000
        /// ms.
        /// </summary>
        private Skyline.MessageBus.GenericMessage PublishSynchronousMessageWithRetry(Skyline.MessageBus.RequestMessage message)
        {
            int retryCount = 0;

            while (true)
            {
                // If the service manager crashed, the connection is stale so reconnect

                // The idea behind this set of retries is that we might be caught in a crash-recovery window, so we retry

                if (!_connection.IsConnected)
                {
                    _connection.Connect(_timeoutMilliseconds);
                }

                Skyline.MessageBus.GenericMessage response = _connection.PublishSynchronousMessage(message, Math.Min(_timeoutMilliseconds, SynchronousMessageTimeoutMilliseconds));
                if (response != null)
                {
                    return response;
                }

                // The check comes after the first increment, so the second null response throws
                // instead of starting a third attempt.
                if (retryCount == 1)
                {
                    // The Service Manager might be:
                    // - Stopped
                    // - Caught in a crash state
                    // - Caught in a crash state and stopped during crash recovery
                    throw new ConsoleException(LocalizedStrings.ServiceManagerTimeout, ExitCodeServiceManagerTimeout);
                }

                retryCount++;
            }
        }

        /// <summary>
        /// Only Running counts; StartPending returns false, so StartService calls
        /// StartServiceManager, which waits until the manager is Running.
        /// </summary>
        private static bool IsServiceManagerRunning()
        {
            try
            {
                using ServiceController serviceController = new ServiceController(ServiceManagerServiceName);
                if (serviceController.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }
                return false;
            }
            catch (InvalidOperationException ex) when (IsServiceNotInstalled(ex))
            {
                throw new ConsoleException(LocalizedStrings.ServiceManagerDoesNotExist, ExitCodeServiceManagerDoesNotExist);
            }
        }

        /// <summary>
        /// The service control manager reports a service that is not installed as an
        /// InvalidOperationException carrying 1060, the same code that this program exits with.
        /// </summary>
        private static bool IsServiceNotInstalled(InvalidOperationException ex)
        {
            // Any other inner exception type, or no inner exception at all, makes the
            // null-conditional result differ from the code and returns false.
            return (ex.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode == ExitCodeServiceManagerDoesNotExist;
        }

        /// <summary>
        /// Examples: "Foo" gives (Foo, default group), "Foo.G" gives (Foo, G), "Foo." gives (Foo,
        /// default group), "*.G" gives (*, G), and "a.b.c" throws.
        /// </summary>
        private static void SplitServiceAndGroupName(string serviceAndGroupName, out string serviceName, out string serviceGroupName)
        {
            // If wildcard, handle that case

            if (serviceAndGroupName.Equals(WildCard))
            {
                serviceName = WildCard;
                serviceGroupName = WildCard;
                return;
            }

            // If not wildcard, split up based on period

            if (!serviceAndGroupName.Contains("."))
            {
                // If no service group given, then it is the default service group
                serviceName = serviceAndGroupName;
                serviceGroupName = SkylineEnvironmentConstants.DefaultServiceGroupName;
                return;
            }

            // We should have two parts

            string[] parts = serviceAndGroupName.Split('.');
            // More than one period yields three or more parts, which is rejected.
            if (parts.Length != 2)
            {
                throw new ConsoleException(LocalizedStrings.InvalidServiceOrGroupName, ExitCodeInvalidServiceOrGroupName);
            }

            // Store the provided service and group names

            serviceName = parts[0];
            serviceGroupName = parts[1];

            // If group name is empty, then it is the default service group
            if (string.IsNullOrEmpty(serviceGroupName))
            {
                // Reached by a trailing period such as "Foo.", whose second part is empty.
                serviceGroupName = SkylineEnvironmentConstants.DefaultServiceGroupName;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static string ToServiceAndGroupName(string serviceName, string serviceGroupName)
        {
            // Produces the "name.group" keys stored in the pending start set and sent in start
            // broadcasts; it is the inverse of the split for names without periods.
            return string.Format("{0}.{1}", serviceName, serviceGroupName);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// _shuttingDown is set first so that handlers still in flight return early, and the wait
        /// comes before the events are disposed because handlers touch them; _disposed makes
        /// repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _shuttingDown = true;
                // Waits with no timeout, so Dispose blocks for as long as any queued handler runs.
                _noThreadsRunningEvent.Wait();
                _noThreadsRunningEvent.Dispose();
                _completionEvent.Dispose();
                _connection.Dispose();
                _disposed = true;
            }
        }
    }
}
