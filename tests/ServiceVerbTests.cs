using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfiguratorCmd.Tests
{
    /// <summary>
    /// The four service verbs through the built program, against the stand-in service manager that
    /// the verbs start through the service control stand-in.
    /// </summary>
    public sealed class ServiceVerbTests : IDisposable
    {
        private const string AlreadyRunning = "The matching services are already running.";

        private const string NoneRunning = "No matching services are running.";

        private const string NotFound = "No service or group of that name was found.\n";

        private readonly ProgramRun _run = new ProgramRun();

        private readonly string _serviceManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceVerbTests" /> class: a service
        /// Example in the groups Default and Extra, and the service manager registered.
        /// </summary>
        public ServiceVerbTests()
        {
            _run.Write(Path.Combine(_run.ServiceDescriptors, "Example.json"), "{\"Name\": \"Example\", \"Groups\": [\"Default\", \"Extra\"]}");
            _serviceManager = _run.Write("Services/NI Skyline Service Manager", "dotnet \"" + Path.Combine(AppContext.BaseDirectory, "ServiceManager.dll") + "\"");
        }

        /// <summary>
        /// A bare name starts the default group, with the service manager started on the way; a
        /// second start finds it running.
        /// </summary>
        [Fact]
        public void StartServiceStartsDefaultGroupOfService()
        {
            Assert.Equal((0, string.Empty), Run("start-service", "Example"));
            Assert.Equal((0, AlreadyRunning), Run("start-service", "Example.Default"));
            Assert.Equal((0, string.Empty), Run("start-service", "*.Extra"));
            Assert.Equal((0, AlreadyRunning), Run("start-service", "Example.*"));
        }

        /// <summary>
        /// Only the matching started instances stop.
        /// </summary>
        [Fact]
        public void StopServiceStopsMatchingStartedInstances()
        {
            Assert.Equal((0, "The service manager is not running."), Run("stop-service", "Example"));
            Assert.Equal((0, string.Empty), Run("start-service", "Example.*"));

            Assert.Equal((0, string.Empty), Run("stop-service", "Example"));
            Assert.Equal((0, NoneRunning), Run("stop-service", "*.Default"));
            Assert.Equal((0, AlreadyRunning), Run("start-service", "Example.Extra"));
        }

        /// <summary>
        /// Start-all without --wait and stop-all with --nowait only send; the service manager still
        /// does the work.
        /// </summary>
        [Fact]
        public void AllServicesVerbsStartAndStopEveryService()
        {
            Assert.Equal((0, string.Empty), Run("start-all-services"));
            Assert.Equal((0, string.Empty), RunUntil(output => output != NoneRunning, "stop-all-services"));
            Assert.Equal((0, string.Empty), Run("start-all-services", "--wait"));
            Assert.Equal((0, AlreadyRunning), Run("start-service", "*"));

            Assert.Equal((0, string.Empty), Run("stop-all-services", "--nowait"));
            Assert.Equal((0, string.Empty), RunUntil(output => output != AlreadyRunning, "start-all-services", "--wait"));
        }

        /// <summary>
        /// An unknown service or group and a malformed name fail with exit code 1.
        /// </summary>
        [Fact]
        public void StartServiceRefusesUnknownAndMalformedNames()
        {
            var (exitCode, output, error) = _run.Run("start-service", "Nope");
            Assert.Equal((1, string.Empty, NotFound), (exitCode, output, error));
            Assert.Equal(NotFound, _run.Run("start-service", "Example.Nope").Error);
            Assert.Equal(NotFound, _run.Run("start-service", "*.Nope").Error);
            Assert.StartsWith("Invalid service or group name.", _run.Run("start-service", "a.b.c").Error);
        }

        /// <summary>
        /// With no service manager registered the verbs fail with 1060, whose low byte is 36.
        /// </summary>
        [Fact]
        public void ServiceVerbsFailWhenServiceManagerIsNotInstalled()
        {
            File.Delete(_serviceManager);
            Assert.Equal((36, string.Empty, "The service manager is not installed.\n"), _run.Run("start-service", "Example"));
            Assert.Equal((36, string.Empty, "The service manager is not installed.\n"), _run.Run("stop-all-services"));
        }

        /// <summary>
        /// Ends the service manager that the test started, then removes the root.
        /// </summary>
        public void Dispose()
        {
            string processIdPath = _serviceManager + ".pid";
            if (File.Exists(processIdPath))
            {
                try
                {
                    using Process serviceManager = Process.GetProcessById(int.Parse(File.ReadAllText(processIdPath)));
                    serviceManager.Kill();
                    serviceManager.WaitForExit();
                }
                catch (ArgumentException)
                {
                    // It has ended already.
                }
            }

            _run.Dispose();
        }

        private (int ExitCode, string Output) Run(params string[] args)
        {
            var (exitCode, output, error) = _run.Run(args);
            Assert.True(error.Length == 0, error);
            return (exitCode, output.Trim());
        }

        /// <summary>
        /// Runs a verb again, for five seconds at most, until its output shows that a message
        /// sent without waiting has been handled.
        /// </summary>
        private (int ExitCode, string Output) RunUntil(Func<string, bool> handled, params string[] args)
        {
            for (int attempt = 0; ; attempt++)
            {
                var result = Run(args);
                if (handled(result.Output) || attempt == 50)
                {
                    return result;
                }

                Thread.Sleep(100);
            }
        }
    }
}
