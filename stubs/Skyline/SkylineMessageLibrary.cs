// Stand-in for the Skyline message library: the service manager's messages and the objects they
// carry, as they cross the stand-in message bus, with the To...() methods that read them back
// from a GenericMessage.
using System;
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects
{
    /// <summary>
    /// The states of a service instance.
    /// </summary>
    public enum ServiceState
    {
        /// <summary>Not running.</summary>
        Stopped,

        /// <summary>On its way to Started.</summary>
        Starting,

        /// <summary>Running.</summary>
        Started,

        /// <summary>On its way to Stopped.</summary>
        Stopping,

        /// <summary>Never to be started.</summary>
        Disabled,

        /// <summary>Ended without being asked to.</summary>
        Crashed,

        /// <summary>Did not stop in time when asked to.</summary>
        StopTimedOut,
    }

    /// <summary>
    /// One instance of a service: the service in one of its groups, on one node.
    /// </summary>
    public class ServiceInstanceBase
    {
        /// <summary>Gets or sets the service name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the group of this instance.</summary>
        public string ServiceGroupName { get; set; }

        /// <summary>Gets or sets the state.</summary>
        public ServiceState ServiceState { get; set; }

        /// <summary>Gets or sets the id of this instance.</summary>
        public string ServiceGuid { get; set; }

        /// <summary>Gets or sets the node that the instance runs on.</summary>
        public string NodeName { get; set; }

        /// <summary>Gets or sets the process id of the running instance.</summary>
        public int ProcessId { get; set; }
    }

    /// <summary>
    /// A group that a service runs in.
    /// </summary>
    public class ServiceGroup
    {
        /// <summary>Gets or sets the group name.</summary>
        public string Name { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceMessages
{
    /// <summary>
    /// What every managed service knows of where it runs.
    /// </summary>
    public static class ManagedServiceBase
    {
        /// <summary>
        /// Gets the name of this node.
        /// </summary>
        public static string NodeName => Environment.MachineName;

        /// <summary>
        /// Gives the bus name of a node's service manager.
        /// </summary>
        /// <param name="nodeName">The node.</param>
        /// <returns>The name that routed messages to that service manager carry.</returns>
        public static string GetServiceManager(string nodeName)
        {
            return nodeName + ".ServiceManager";
        }
    }

    /// <summary>
    /// Tells every connection that a service instance changed state.
    /// </summary>
    public class ServiceStatusBroadcast
    {
        /// <summary>Gets or sets the service name.</summary>
        public string ServiceName { get; set; }

        /// <summary>Gets or sets the instance's group.</summary>
        public string ServiceGroupName { get; set; }

        /// <summary>Gets or sets the instance's id.</summary>
        public string ServiceGuid { get; set; }

        /// <summary>Gets or sets the new state.</summary>
        public ServiceState ServiceState { get; set; }
    }

    /// <summary>
    /// Reads service messages from the bus.
    /// </summary>
    public static class ServiceMessageExtensions
    {
        /// <summary>
        /// Reads a status broadcast.
        /// </summary>
        /// <param name="message">The message from the bus.</param>
        /// <returns>The broadcast.</returns>
        public static ServiceStatusBroadcast ToServiceStatusBroadcast(this GenericMessage message)
        {
            return message.ToMessage<ServiceStatusBroadcast>();
        }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    /// <summary>
    /// Asks the service manager for every service instance it knows.
    /// </summary>
    public class SvcMgrGetServiceInfoSnapshotRequest : RequestMessage
    {
    }

    /// <summary>
    /// The service manager's answer to <see cref="SvcMgrGetServiceInfoSnapshotRequest" />.
    /// </summary>
    public class SvcMgrGetServiceInfoSnapshotResponse
    {
        /// <summary>Gets or sets every service instance.</summary>
        public List<ServiceInstanceBase> Services { get; set; }
    }

    /// <summary>
    /// Asks a service manager for the groups of one service.
    /// </summary>
    public class SvcMgrGetServiceGroupsRequest : RequestMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SvcMgrGetServiceGroupsRequest" /> class.
        /// </summary>
        /// <param name="destination">The bus name of the service manager.</param>
        /// <param name="serviceName">The service.</param>
        public SvcMgrGetServiceGroupsRequest(string destination, string serviceName)
        {
            Destination = destination;
            ServiceName = serviceName;
        }

        /// <summary>Gets the bus name of the service manager.</summary>
        public string Destination { get; }

        /// <summary>Gets the service.</summary>
        public string ServiceName { get; }
    }

    /// <summary>
    /// The service manager's answer to <see cref="SvcMgrGetServiceGroupsRequest" />.
    /// </summary>
    public class SvcMgrGetServiceGroupsResponse
    {
        /// <summary>Gets or sets the service's groups.</summary>
        public List<ServiceGroup> Groups { get; set; }
    }

    /// <summary>
    /// Tells the service managers of some nodes to start services.
    /// </summary>
    public class SvcMgrStartServicesBroadcast
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SvcMgrStartServicesBroadcast" /> class.
        /// </summary>
        /// <param name="isStartup">Whether the service manager sends this at its own start.</param>
        /// <param name="nodeNames">The nodes whose service managers are to start services.</param>
        /// <param name="startAll">Whether every service is to start.</param>
        /// <param name="serviceNamesAndGroups">Else the "name.group" of each instance to start.</param>
        public SvcMgrStartServicesBroadcast(bool isStartup, List<string> nodeNames, bool startAll, List<string> serviceNamesAndGroups)
        {
            IsStartup = isStartup;
            NodeNames = nodeNames;
            StartAll = startAll;
            ServiceNamesAndGroups = serviceNamesAndGroups;
        }

        /// <summary>Gets a value indicating whether the service manager sent this at its own start.</summary>
        public bool IsStartup { get; }

        /// <summary>Gets the nodes whose service managers are to start services.</summary>
        public List<string> NodeNames { get; }

        /// <summary>Gets a value indicating whether every service is to start.</summary>
        public bool StartAll { get; }

        /// <summary>Gets the "name.group" of each instance to start, when not all are.</summary>
        public List<string> ServiceNamesAndGroups { get; }
    }

    /// <summary>
    /// Tells one service manager to stop one service instance.
    /// </summary>
    public class SvcMgrStopOneServiceRoutedMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SvcMgrStopOneServiceRoutedMessage" /> class.
        /// </summary>
        /// <param name="destination">The bus name of the service manager.</param>
        /// <param name="processId">The process id of the instance.</param>
        /// <param name="serviceGuid">The id of the instance.</param>
        /// <param name="kill">Whether to end the instance's process rather than ask it to stop.</param>
        public SvcMgrStopOneServiceRoutedMessage(string destination, int processId, string serviceGuid, bool kill)
        {
            Destination = destination;
            ProcessId = processId;
            ServiceGuid = serviceGuid;
            Kill = kill;
        }

        /// <summary>Gets the bus name of the service manager.</summary>
        public string Destination { get; }

        /// <summary>Gets the process id of the instance.</summary>
        public int ProcessId { get; }

        /// <summary>Gets the id of the instance.</summary>
        public string ServiceGuid { get; }

        /// <summary>Gets a value indicating whether to end the process rather than ask it to stop.</summary>
        public bool Kill { get; }
    }

    /// <summary>
    /// Reads service manager messages from the bus.
    /// </summary>
    public static class ServiceManagerMessageExtensions
    {
        /// <summary>
        /// Reads a snapshot response.
        /// </summary>
        /// <param name="message">The message from the bus.</param>
        /// <returns>The response.</returns>
        public static SvcMgrGetServiceInfoSnapshotResponse ToSvcMgrGetServiceInfoSnapshotResponse(this GenericMessage message)
        {
            return message.ToMessage<SvcMgrGetServiceInfoSnapshotResponse>();
        }

        /// <summary>
        /// Reads a groups response.
        /// </summary>
        /// <param name="message">The message from the bus.</param>
        /// <returns>The response.</returns>
        public static SvcMgrGetServiceGroupsResponse ToSvcMgrGetServiceGroupsResponse(this GenericMessage message)
        {
            return message.ToMessage<SvcMgrGetServiceGroupsResponse>();
        }
    }
}
