// Stand-in for the Windows service control manager. A service is installed when the file
// $NI_PATHS_ROOT/Services/<name> exists; its one line is the command that runs the service.
// Beside it, <name>.pid holds the process id of the running service and <name>.log its output.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NationalInstruments.Skyline.SkylineUtilities;

namespace System.ServiceProcess
{
    /// <summary>
    /// The states of a service.
    /// </summary>
    public enum ServiceControllerStatus
    {
        /// <summary>The service is not running.</summary>
        Stopped = 1,

        /// <summary>The service is starting.</summary>
        StartPending = 2,

        /// <summary>The service is stopping.</summary>
        StopPending = 3,

        /// <summary>The service is running.</summary>
        Running = 4,
    }

    /// <summary>
    /// Thrown when a service does not reach a state in time.
    /// </summary>
    public class TimeoutException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TimeoutException" /> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public TimeoutException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Controls one installed service.
    /// </summary>
    public class ServiceController : IDisposable
    {
        private readonly string _name;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceController" /> class.
        /// </summary>
        /// <param name="name">The service name.</param>
        public ServiceController(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Gets the state of the service: Running while the process that Start began lives.
        /// </summary>
        /// <exception cref="InvalidOperationException">The service is not installed: its inner
        /// Win32Exception carries 1060, the service control manager's code for a missing service.</exception>
        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(CommandPath))
                {
                    throw new InvalidOperationException("The service " + _name + " is not installed.", new Win32Exception(1060));
                }

                return GetProcess() == null ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
            }
        }

        private static string ServicesDirectory => Path.Combine(SkylinePathConstants.RootDirectory, "Services");

        private string CommandPath => Path.Combine(ServicesDirectory, _name);

        private string ProcessIdPath => CommandPath + ".pid";

        /// <summary>
        /// Starts the service's command in the background, detached from the caller's input and
        /// output, so a caller that reads this program's output to its end is not held open.
        /// </summary>
        public void Start()
        {
            string command = File.ReadAllText(CommandPath).Trim();
            var startInfo = new ProcessStartInfo("/bin/sh");
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add("/bin/sh -c \"exec $0\" </dev/null >\"$1\" 2>&1 & echo $! >\"$2\"");
            startInfo.ArgumentList.Add(command);
            startInfo.ArgumentList.Add(CommandPath + ".log");
            startInfo.ArgumentList.Add(ProcessIdPath);
            using Process shell = Process.Start(startInfo);
            shell.WaitForExit();
        }

        /// <summary>
        /// Ends the service's process.
        /// </summary>
        public void Stop()
        {
            GetProcess()?.Kill();
        }

        /// <summary>
        /// Waits until the service reaches a state.
        /// </summary>
        /// <param name="desiredStatus">The state to wait for.</param>
        /// <param name="timeout">How long to wait.</param>
        /// <exception cref="TimeoutException">The state was not reached in time.</exception>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (stopwatch.Elapsed > timeout)
                {
                    throw new TimeoutException("The service " + _name + " did not reach the state " + desiredStatus + " in time.");
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Releases the controller; this stand-in holds no handle to the service control manager.
        /// </summary>
        public void Dispose()
        {
        }

        private Process GetProcess()
        {
            if (!File.Exists(ProcessIdPath) || !int.TryParse(File.ReadAllText(ProcessIdPath), out int processId))
            {
                return null;
            }

            try
            {
                Process process = Process.GetProcessById(processId);
                return process.HasExited ? null : process;
            }
            catch (ArgumentException)
            {
                // No process has that id any more.
                return null;
            }
        }
    }
}
