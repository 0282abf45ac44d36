// Stand-in for the service manager. It tracks one instance per service and group of the installed
// service descriptors and takes them through their states as the bus asks, telling every
// connection of each change; it runs no real service. It serves the message bus socket itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.ServiceManager
{
    /// <summary>
    /// The stand-in service manager's process.
    /// </summary>
    public static class ServiceManagerProgram
    {
        /// <summary>
        /// Guards the instances and the connections' writers, so each change and its broadcast
        /// stay in order.
        /// </summary>
        private static readonly object _lock = new object();

        private static readonly List<ServiceInstanceBase> _instances = new List<ServiceInstanceBase>();

        private static readonly List<StreamWriter> _connections = new List<StreamWriter>();

        /// <summary>
        /// Reads the installed service descriptors, then serves the bus until ended.
        /// </summary>
        public static void Main()
        {
            string descriptorDirectory = SkylinePathConstants.ServiceDescriptorInstallationDirectory;
            IEnumerable<string> descriptorPaths = Directory.Exists(descriptorDirectory) ? Directory.GetFiles(descriptorDirectory, "*.json") : Array.Empty<string>();
            foreach (string descriptorPath in descriptorPaths)
            {
                JsonNode descriptor = JsonNode.Parse(File.ReadAllText(descriptorPath));
                IEnumerable<string> groups = descriptor["Groups"]?.AsArray().Select(group => (string)group) ?? new[] { SkylineEnvironmentConstants.DefaultServiceGroupName };
                foreach (string group in groups)
                {
                    _instances.Add(new ServiceInstanceBase
                    {
                        Name = (string)descriptor["Name"],
                        ServiceGroupName = group,
                        ServiceState = ServiceState.Stopped,
                        ServiceGuid = Guid.NewGuid().ToString(),
                        NodeName = ManagedServiceBase.NodeName,
                    });
                }
            }

            // A socket file left by a service manager that was killed would refuse the bind.
            Directory.CreateDirectory(Path.GetDirectoryName(MessageBusConnection.SocketPath));
            File.Delete(MessageBusConnection.SocketPath);
            using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(MessageBusConnection.SocketPath));
            listener.Listen();
            while (true)
            {
                Socket connection = listener.Accept();
                new Thread(() => Serve(connection)).Start();
            }
        }

        private static void Serve(Socket connection)
        {
            using var stream = new NetworkStream(connection, true);
            using var reader = new StreamReader(stream);
            var writer = new StreamWriter(stream) { AutoFlush = true };
            lock (_lock)
            {
                _connections.Add(writer);
            }

            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Handle(JsonSerializer.Deserialize<GenericMessage>(line), writer);
                }
            }
            catch (IOException)
            {
                // The other end went away.
            }
            finally
            {
                lock (_lock)
                {
                    _connections.Remove(writer);
                }
            }
        }

        private static void Handle(GenericMessage message, StreamWriter sender)
        {
            lock (_lock)
            {
                switch (message.Type)
                {
                    case nameof(SvcMgrGetServiceInfoSnapshotRequest):
                        Send(new[] { sender }, GenericMessage.Create(GenericMessage.ResponseKind, new SvcMgrGetServiceInfoSnapshotResponse { Services = _instances }, message.Id));
                        break;
                    case nameof(SvcMgrGetServiceGroupsRequest):
                        string serviceName = message.ToMessage<SvcMgrGetServiceGroupsRequest>().ServiceName;
                        List<ServiceGroup> groups = _instances.Where(instance => instance.Name == serviceName).Select(instance => new ServiceGroup { Name = instance.ServiceGroupName }).ToList();
                        GenericMessage response = GenericMessage.Create(GenericMessage.ResponseKind, new SvcMgrGetServiceGroupsResponse { Groups = groups }, message.Id);
                        if (groups.Count == 0)
                        {
                            response.Error = new SkylineError(ErrorCode.Unknown, "Unknown service: " + serviceName);
                        }

                        Send(new[] { sender }, response);
                        break;
                    case nameof(SvcMgrStartServicesBroadcast):
                        var start = message.ToMessage<SvcMgrStartServicesBroadcast>();
                        if (!start.NodeNames.Contains(ManagedServiceBase.NodeName))
                        {
                            break;
                        }

                        foreach (ServiceInstanceBase instance in _instances.Where(instance => instance.ServiceState != ServiceState.Disabled && instance.ServiceState != ServiceState.Started
                            && (start.StartAll || start.ServiceNamesAndGroups.Contains(instance.Name + "." + instance.ServiceGroupName))))
                        {
                            instance.ProcessId = Environment.ProcessId;
                            ChangeState(instance, ServiceState.Starting);
                            ChangeState(instance, ServiceState.Started);
                        }

                        break;
                    case nameof(SvcMgrStopOneServiceRoutedMessage):
                        string serviceGuid = message.ToMessage<SvcMgrStopOneServiceRoutedMessage>().ServiceGuid;
                        foreach (ServiceInstanceBase instance in _instances.Where(instance => instance.ServiceGuid == serviceGuid))
                        {
                            ChangeState(instance, ServiceState.Stopping);
                            ChangeState(instance, ServiceState.Stopped);
                        }

                        break;
                }
            }
        }

        private static void ChangeState(ServiceInstanceBase instance, ServiceState state)
        {
            instance.ServiceState = state;
            var broadcast = new ServiceStatusBroadcast
            {
                ServiceName = instance.Name,
                ServiceGroupName = instance.ServiceGroupName,
                ServiceGuid = instance.ServiceGuid,
                ServiceState = state,
            };
            Send(_connections, GenericMessage.Create(GenericMessage.BroadcastKind, broadcast));
        }

        private static void Send(IEnumerable<StreamWriter> connections, GenericMessage message)
        {
            string line = JsonSerializer.Serialize(message);
            foreach (StreamWriter connection in connections)
            {
                try
                {
                    connection.WriteLine(line);
                }
                catch (IOException)
                {
                    // A connection that closed meanwhile misses the message; its reader removes it.
                }
            }
        }
    }
}
