using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfiguratorCmd.Tests
{
    /// <summary>
    /// A fresh NI_PATHS_ROOT folder in which the built MelbeZa runs as its users run it: Main ends
    /// in Environment.Exit, so only a process of its own shows its exit code and output.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProgramRun" /> class with an empty root.
        /// </summary>
        public ProgramRun()
        {
            Root = Directory.CreateTempSubdirectory("melbeza-").FullName;
        }

        /// <summary>Gets the root, which is also the program's working directory.</summary>
        public string Root { get; }

        /// <summary>Gets the folder of installed service descriptors.</summary>
        public string ServiceDescriptors => Path.Combine(Root, "Shared", "Skyline", "ServiceDescriptors");

        /// <summary>Gets the folder of configuration descriptors.</summary>
        public string Config => Path.Combine(Root, "ProgramData", "Skyline", "Config");

        /// <summary>
        /// Runs MelbeZa and waits for it to end.
        /// </summary>
        /// <param name="args">The verb and its arguments.</param>
        /// <returns>The exit code (Linux keeps its low byte), standard output and standard error.</returns>
        public (int ExitCode, string Output, string Error) Run(params string[] args)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "MelbeZa"), args)
            {
                WorkingDirectory = Root,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.Environment["NI_PATHS_ROOT"] = Root;
            using Process process = Process.Start(startInfo);
            Task<string> error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }

        /// <summary>
        /// Writes a file under the root, making its folder.
        /// </summary>
        /// <param name="path">The file, relative to the root or absolute.</param>
        /// <param name="text">What it holds.</param>
        /// <returns>The file's full path.</returns>
        public string Write(string path, string text)
        {
            string fullPath = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, text);
            return fullPath;
        }

        /// <summary>
        /// Removes the root.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
