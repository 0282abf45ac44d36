// Stand-in for the Skyline message bus. A connection is a Unix domain socket at
// $NI_PATHS_ROOT/ProgramData/Skyline/MessageBus.sock, which the stand-in service manager serves.
// Each message crosses it as one JSON envelope a line: its kind (request, response, broadcast or
// routed), its type name, an id that pairs a response with its request, its body and an error.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The kinds of error that the bus reports.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>An error with no more specific code, such as an unknown name.</summary>
        Unknown,

        /// <summary>The bus could not be reached.</summary>
        ConnectionFailed,
    }

    /// <summary>
    /// Base of the messages that expect a response.
    /// </summary>
    public abstract class RequestMessage
    {
    }

    /// <summary>
    /// An error that a message carries.
    /// </summary>
    public class SkylineError
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineError" /> class.
        /// </summary>
        /// <param name="code">The kind of error.</param>
        /// <param name="message">What went wrong.</param>
        public SkylineError(ErrorCode code, string message)
        {
            Code = code;
            Message = message;
        }

        /// <summary>
        /// Gets the kind of error.
        /// </summary>
        public ErrorCode Code { get; }

        /// <summary>
        /// Gets what went wrong.
        /// </summary>
        public string Message { get; }
    }

    /// <summary>
    /// Thrown for an error that the bus reports.
    /// </summary>
    public class SkylineException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineException" /> class.
        /// </summary>
        /// <param name="error">The error.</param>
        public SkylineException(SkylineError error)
            : base(error.Message)
        {
            Error = error;
        }

        /// <summary>
        /// Gets the error.
        /// </summary>
        public SkylineError Error { get; }
    }

    /// <summary>
    /// A message as it crosses the bus: the envelope with the message's body still in JSON.
    /// </summary>
    public class GenericMessage
    {
        /// <summary>The kind of a request.</summary>
        public const string RequestKind = "request";

        /// <summary>The kind of the response to a request.</summary>
        public const string ResponseKind = "response";

        /// <summary>The kind of a message to every connection.</summary>
        public const string BroadcastKind = "broadcast";

        /// <summary>The kind of a message to one named receiver.</summary>
        public const string RoutedKind = "routed";

        /// <summary>
        /// Gets or sets the kind of message.
        /// </summary>
        public string Kind { get; set; }

        /// <summary>
        /// Gets or sets the name of the body's type.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the id of the request, which its response repeats.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the message itself.
        /// </summary>
        public JsonNode Body { get; set; }

        /// <summary>
        /// Gets or sets the error, or null.
        /// </summary>
        public SkylineError Error { get; set; }

        /// <summary>
        /// Gets a value indicating whether the message carries an error.
        /// </summary>
        [JsonIgnore]
        public bool HasError => Error != null;

        /// <summary>
        /// Wraps a message in an envelope.
        /// </summary>
        /// <param name="kind">The kind of message.</param>
        /// <param name="body">The message.</param>
        /// <param name="id">The id of the request that this answers, or null for a new id.</param>
        /// <returns>The envelope.</returns>
        public static GenericMessage Create(string kind, object body, string id = null)
        {
            return new GenericMessage
            {
                Kind = kind,
                Type = body.GetType().Name,
                Id = id ?? Guid.NewGuid().ToString(),
                Body = JsonSerializer.SerializeToNode(body, body.GetType()),
            };
        }

        /// <summary>
        /// Reads the body as a message of a given type.
        /// </summary>
        /// <typeparam name="T">The message's type.</typeparam>
        /// <returns>The message.</returns>
        public T ToMessage<T>()
        {
            return Body.Deserialize<T>();
        }
    }
}

// The callers name the connection without the MessageBus namespace, so it stands one level up.
namespace NationalInstruments.Skyline
{
    using NationalInstruments.Skyline.MessageBus;

    /// <summary>
    /// A connection to the bus. A background reader pairs each response with its request and hands
    /// each broadcast to the callbacks registered for its type.
    /// </summary>
    public class MessageBusConnection : IDisposable
    {
        private readonly object _lock = new object();

        private readonly ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>> _pendingRequests = new ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>>();

        private readonly Dictionary<string, List<Action<GenericMessage>>> _callbacks = new Dictionary<string, List<Action<GenericMessage>>>();

        private Socket _socket;

        private StreamWriter _writer;

        /// <summary>
        /// Gets the path of the bus socket.
        /// </summary>
        public static string SocketPath => Path.Combine(SkylinePathConstants.PublicApplicationDataDirectory, "Skyline", "MessageBus.sock");

        /// <summary>
        /// Gets a value indicating whether the connection is open; it closes when the other end
        /// goes away.
        /// </summary>
        public bool IsConnected => _socket != null;

        /// <summary>
        /// Opens the connection, trying again until the bus answers.
        /// </summary>
        /// <param name="timeoutMilliseconds">How long to keep trying.</param>
        /// <exception cref="SkylineException">The bus did not answer in time.</exception>
        public void Connect(int timeoutMilliseconds)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            while (true)
            {
                try
                {
                    socket.Connect(new UnixDomainSocketEndPoint(SocketPath));
                    break;
                }
                catch (SocketException ex)
                {
                    if (stopwatch.ElapsedMilliseconds > timeoutMilliseconds)
                    {
                        socket.Dispose();
                        throw new SkylineException(new SkylineError(ErrorCode.ConnectionFailed, "The message bus at " + SocketPath + " did not answer: " + ex.Message));
                    }

                    Thread.Sleep(100);
                }
            }

            var stream = new NetworkStream(socket, true);
            lock (_lock)
            {
                _socket = socket;
                _writer = new StreamWriter(stream) { AutoFlush = true };
            }

            new Thread(() => Read(socket, new StreamReader(stream))) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends a request and waits for its response.
        /// </summary>
        /// <param name="message">The request.</param>
        /// <param name="timeoutMilliseconds">How long to wait.</param>
        /// <returns>The response, or null when none came in time.</returns>
        public GenericMessage PublishSynchronousMessage(RequestMessage message, int timeoutMilliseconds)
        {
            GenericMessage request = GenericMessage.Create(GenericMessage.RequestKind, message);
            var response = new TaskCompletionSource<GenericMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingRequests[request.Id] = response;
            Write(request);
            if (response.Task.Wait(timeoutMilliseconds))
            {
                return response.Task.Result;
            }

            _pendingRequests.TryRemove(request.Id, out _);
            return null;
        }

        /// <summary>
        /// Sends a message to every connection.
        /// </summary>
        /// <param name="message">The message.</param>
        public void PublishBroadcast(object message)
        {
            Write(GenericMessage.Create(GenericMessage.BroadcastKind, message));
        }

        /// <summary>
        /// Sends a message to the receiver that it names.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="waitForDelivery">Whether to return only once the message is out; the
        /// socket writes every message out before returning, so both are the same here.</param>
        public void PublishRoutedMessage(object message, bool waitForDelivery)
        {
            Write(GenericMessage.Create(GenericMessage.RoutedKind, message));
        }

        /// <summary>
        /// Calls back for each broadcast of a type.
        /// </summary>
        /// <param name="messageType">The broadcast's type.</param>
        /// <param name="callback">Called on the reader's thread with each such broadcast.</param>
        public void RegisterCallback(Type messageType, Action<GenericMessage> callback)
        {
            lock (_callbacks)
            {
                if (!_callbacks.TryGetValue(messageType.Name, out List<Action<GenericMessage>> callbacks))
                {
                    callbacks = new List<Action<GenericMessage>>();
                    _callbacks[messageType.Name] = callbacks;
                }

                callbacks.Add(callback);
            }
        }

        /// <summary>
        /// Stops calling back a callback that RegisterCallback took.
        /// </summary>
        /// <param name="messageType">The broadcast's type.</param>
        /// <param name="callback">The callback.</param>
        public void UnregisterCallback(Type messageType, Action<GenericMessage> callback)
        {
            lock (_callbacks)
            {
                if (_callbacks.TryGetValue(messageType.Name, out List<Action<GenericMessage>> callbacks))
                {
                    callbacks.Remove(callback);
                }
            }
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Disconnect()
        {
            Close(_socket);
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        private void Write(GenericMessage message)
        {
            lock (_lock)
            {
                if (_writer == null)
                {
                    throw new SkylineException(new SkylineError(ErrorCode.ConnectionFailed, "Not connected to the message bus."));
                }

                _writer.WriteLine(JsonSerializer.Serialize(message));
            }
        }

        private void Read(Socket socket, StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    GenericMessage message = JsonSerializer.Deserialize<GenericMessage>(line);
                    if (message.Kind == GenericMessage.ResponseKind)
                    {
                        if (_pendingRequests.TryRemove(message.Id, out TaskCompletionSource<GenericMessage> response))
                        {
                            response.SetResult(message);
                        }

                        continue;
                    }

                    Action<GenericMessage>[] callbacks;
                    lock (_callbacks)
                    {
                        callbacks = _callbacks.TryGetValue(message.Type, out List<Action<GenericMessage>> registered) ? registered.ToArray() : Array.Empty<Action<GenericMessage>>();
                    }

                    foreach (Action<GenericMessage> callback in callbacks)
                    {
                        callback(message);
                    }
                }
            }
            catch (IOException)
            {
                // The connection was closed, here or by the other end.
            }
            catch (ObjectDisposedException)
            {
                // Disconnect closed the connection while this was reading.
            }
            finally
            {
                Close(socket);
            }
        }

        private void Close(Socket socket)
        {
            lock (_lock)
            {
                // A reader that ends after a reconnect must not close the newer connection.
                if (socket == null || socket != _socket)
                {
                    return;
                }

                _socket = null;
                _writer = null;
            }

            socket.Dispose();
        }
    }
}
