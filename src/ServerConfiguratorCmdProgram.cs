/*
 * Implements a command-line tool whose first argument picks a verb; the CommandLineParser library
 * turns the arguments into one of the nested options objects, and Main routes that object to the
 * matching handler. The descriptor handlers turn a bare file name into a path inside a fixed
 * directory, then read, change and write the file through ServiceDescriptorFileManager or
 * ConfigurationDescriptorUtilities, or delete it. The service handlers pass their options straight
 * to ServiceUtilities. Every handler returns 0 when it completes; a failure reaches Main as an
 * exception, which picks the exit code and ends the process.
 */
#pragma warning disable SA1400 // Access modifier should be declared

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using CommandLine;
using CommandLine.Text;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfiguratorCmd.Utility;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.WindowsObjects;

namespace NationalInstruments.Skyline.ServerConfiguratorCmd
{
    /// <summary>
    /// MelbeZa.exe program.
    /// </summary>
    public static class ServerConfiguratorCmdProgram
    {
        /// <summary>
        /// The entry point for the MelbeZa.exe program.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        public static void Main(string[] args)
        {
            // Formatting and parsing then ignore the machine's locale, so the printed output does
            // not depend on regional settings.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            // The thread-level defaults also cover threads created after this point, not only the
            // current one.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

            // Help and parse errors go to stderr, which keeps stdout for command output such as
            // the key/value lines from service-descriptor-info.
            var parser = new Parser(settings => settings.HelpWriter = Console.Error);
            int exitCode = 1;

            try
            {
                // MapResult runs the lambda whose parameter type matches the verb that was parsed,
                // and its return value becomes the exit code. The library also reports a help or
                // version request as an error, so the errs branch returns 1 for those as well as
                // for bad arguments.
                exitCode = parser.ParseArguments<
                    ServiceDescriptorInfoOptions,
                    InstallServiceDescriptorOptions,
                    EditServiceDescriptorOptions,
                    UninstallServiceDescriptorOptions,
                    InstallConfigurationDescriptorOptions,
                    UninstallConfigurationDescriptorOptions,
                    StartServiceOptions,
                    StopServiceOptions,
                    StartAllServicesOptions,
                    StopAllServicesOptions>(args).MapResult(
                    (ServiceDescriptorInfoOptions opts) => ServiceDescriptorInfo(opts),
                    (InstallServiceDescriptorOptions opts) => InstallServiceDescriptor(opts),
                    (EditServiceDescriptorOptions opts) => EditServiceDescriptor(opts),
                    (UninstallServiceDescriptorOptions opts) => UninstallServiceDescriptor(opts),
                    (InstallConfigurationDescriptorOptions opts) => InstallConfigurationDescriptor(opts),
                    (UninstallConfigurationDescriptorOptions opts) => UninstallConfigurationDescriptor(opts),
                    (StartServiceOptions opts) => StartService(opts),
                    (StopServiceOptions opts) => StopService(opts),
                    (StartAllServicesOptions opts) => StartAllServices(opts),
                    (StopAllServicesOptions opts) => StopAllServices(opts),
                    errs => 1);
            }
            catch (SkylineException ex)
            {
                // The message alone is printed for this exception type, with no stack trace, and
                // the exit code is fixed at 1.
                Console.Error.WriteLine(ex.Message);
                exitCode = 1;
            }
            catch (ConsoleException ex)
            {
                // ConsoleException carries its own exit code, so a handler can choose a specific
                // process result by throwing it.
                Console.Error.WriteLine(ex.Message);
                exitCode = ex.ExitCode;
            }
            catch (Exception ex)
            {
                // This catch comes last, so it takes everything not handled above and prints the
                // full ToString, including the stack trace. A fault stored in a task and raised by
                // one of the .Wait() calls arrives wrapped in AggregateException, so it lands here
                // and not in the typed catches. HResult is usually a negative value, so the exit
                // code can be negative.
                Console.Error.WriteLine(ex.ToString());
                exitCode = ex.HResult;
            }

            // Main returns void, so Environment.Exit is what sets the process exit code seen by
            // the caller.
            Environment.Exit(exitCode);
        }

        /// <summary>
        /// Prints information about a service descriptor.
        /// </summary>
        /// <param name="options">Required.</param>
        /// <returns>The exit code of the action.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static int ServiceDescriptorInfo(ServiceDescriptorInfoOptions options)
        {
            // The descriptor path can either be full filename or just the name of the file so we have to check.
            string descriptorPath = options.DescriptorPath;
            // A value with neither kind of slash is treated as a bare file name. For example,
            // "Example.json" becomes that name inside the service descriptor installation
            // directory. "sub\Example.json" is left as it is, and the file APIs resolve it against
            // the current directory.
            if (!descriptorPath.Contains("/") && !descriptorPath.Contains("\\"))
            {
                descriptorPath = Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, descriptorPath);
            }

            var fileManager = new ServiceDescriptorFileManager();
            // Wait blocks until the read finishes, because GetServiceDescriptorInfo depends on the
            // contents that were just loaded.
            fileManager.ReadServiceDescriptorFileAsync(descriptorPath).Wait();
            foreach (KeyValuePair<string, string> pair in fileManager.GetServiceDescriptorInfo())
            {
                Console.WriteLine($"{pair.Key}: {pair.Value}");
            }

            // This always returns 0 once reached, because any failure above leaves the method as
            // an exception.
            return 0;
        }

        /// <summary>
        /// Installs a service descriptor.
        /// </summary>
        /// <param name="options">Required.</param>
        /// <returns>The exit code of the action.</returns>
        private static int InstallServiceDescriptor(InstallServiceDescriptorOptions options)
        {
            // The service descriptor file path can either be full filename or just the name of the file so we have to check.
            string sourcePath = options.SourcePath;
            // Bare names resolve against the installation directory, so installing "Example.json"
            // with no other options reads and rewrites the same file.
            if (!sourcePath.Contains("/") && !sourcePath.Contains("\\"))
            {
                sourcePath = Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, sourcePath);
            }

            string installFileName = options.InstallFileName;
            // If no install name is given, the source file name is used. For example,
            // "C:/Users/Default/Desktop/Example.json" installs as "Example.json" in the
            // installation directory.
            if (string.IsNullOrEmpty(installFileName))
            {
                installFileName = Path.GetFileName(sourcePath);
            }

            string installPath = Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, installFileName);

            string accountUser = null;
            string encryptedAccountPassword = null;
            // Credentials are read from the installed copy before it is overwritten at the end of
            // this method. This only happens when the flag is set and a file is already installed
            // under the target name.
            if (options.PreserveUserCredentials && File.Exists(installPath))
            {
                var existingFileManager = new ServiceDescriptorFileManager();
                existingFileManager.ReadServiceDescriptorFileAsync(installPath).Wait();
                existingFileManager.GetUserAccountCredentials(out accountUser, out encryptedAccountPassword);
            }

            var fileManager = new ServiceDescriptorFileManager();
            fileManager.ReadServiceDescriptorFileAsync(sourcePath).Wait();
            // When no user came from the installed file, either because nothing was read or
            // because it held no user, the source file's own credentials stay as they are.
            if (accountUser != null)
            {
                fileManager.SetUserAccountCredentials(accountUser, encryptedAccountPassword);
            }

            // Placeholder paths are always replaced on install, while the edit verb does this only
            // when asked.
            fileManager.ReplacePlaceholderPaths();
            // The source has already been read fully into the manager, so the write is safe even
            // when the install path is the same file as the source path.
            fileManager.WriteServiceDescriptorFileAsync(installPath).Wait();

            return 0;
        }

        /// <summary>
        /// Edits a service descriptor.
        /// </summary>
        /// <param name="options">Required.</param>
        /// <returns>The exit code of the action.</returns>
        private static int EditServiceDescriptor(EditServiceDescriptorOptions options)
        {
            // The descriptor path can either be full filename or just the name of the file so we have to check.
            string descriptorPath = options.DescriptorPath;
            if (!descriptorPath.Contains("/") && !descriptorPath.Contains("\\"))
            {
                descriptorPath = Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, descriptorPath);
            }

            // An empty or missing destination means an in-place edit of the resolved descriptor
            // path.
            string destinationPath = options.DestinationFilePath;
            if (string.IsNullOrEmpty(destinationPath))
            {
                destinationPath = descriptorPath;
            }
            else
            {
                // A bare destination name resolves against the installation directory, as the
                // source name does.
                if (!destinationPath.Contains("/") && !destinationPath.Contains("\\"))
                {
                    destinationPath = Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, destinationPath);
                }
            }

            var fileManager = new ServiceDescriptorFileManager();
            fileManager.ReadServiceDescriptorFileAsync(descriptorPath).Wait();
            if (options.ConvertPathConstants)
            {
                fileManager.ReplacePlaceholderPaths();
            }

            // Both options default to null, which marks "not given". The credentials block runs
            // only if at least one of them was passed, so a plain edit leaves the stored account
            // untouched.
            if (options.AccountUser != null || options.AccountPassword != null)
            {
                string accountUser = null;
                string accountPassword = null;
                // Only a password was given here, so the existing user is kept and its stored
                // password is dropped. The new password then replaces it, or it stays null if the
                // new password is empty.
                if (options.AccountUser == null)
                {
                    fileManager.GetUserAccountCredentials(out accountUser, out accountPassword);
                    accountPassword = null;
                }
                else if (!string.IsNullOrEmpty(options.AccountUser))
                {
                    accountUser = ConvertToSidIfPossible(options.AccountUser);
                }

                // A null or empty password leaves accountPassword null, which clears the stored
                // password.
                if (!string.IsNullOrEmpty(options.AccountPassword))
                {
                    // The password is encrypted with the public key that
                    // ServiceDescriptorFileManager supplies, so only the encrypted form is written
                    // to the descriptor.
                    RSACryptoServiceProvider publicKey = ServiceDescriptorFileManager.GetPublicKey();
#pragma warning disable CA1508 // Avoid dead conditional code
                    accountPassword = CryptoUtilities.EncryptString(options.AccountPassword, publicKey);
#pragma warning restore CA1508 // Avoid dead conditional code
                }

                // accountUser may be null at this point, meaning the default account.
                fileManager.SetUserAccountCredentials(accountUser, accountPassword);
            }

            fileManager.WriteServiceDescriptorFileAsync(destinationPath).Wait();

            return 0;
        }

        /// <summary>
        /// Uninstalls a service descriptor.
        /// </summary>
        /// <param name="options">Required.</param>
        /// <returns>The exit code of the action.</returns>
        private static int UninstallServiceDescriptor(UninstallServiceDescriptorOptions options)
        {
            // The descriptor path can either be full filename or just the name of the file so we have to check.
            string descriptorPath = options.DescriptorPath;
            if (!descriptorPath.Contains("/") && !descriptorPath.Contains("\\"))
            {
                descriptorPath = Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, descriptorPath);
            }

            // A missing file is not an error, so uninstalling twice still returns 0.
            if (File.Exists(descriptorPath))
            {
                File.Delete(descriptorPath);
            }

            return 0;
        }

        /// <summary>
        /// Installs a configuration descriptor.
        /// </summary>
        /// <param name="options">Required.</param>
        /// <returns>The exit code of the action.</returns>
        private static int InstallConfigurationDescriptor(InstallConfigurationDescriptorOptions options)
        {
            // The configuration descriptor file path can either be full filename or just the name of the file so we have to check.
            string sourcePath = options.SourcePath;
            // Configuration descriptors resolve bare names against ConfigurationDirectory, not the
            // service descriptor directory. In the usage example, "MyServiceName.json.defaults" is
            // read from that directory and installed there as "MyServiceName.json".
            if (!sourcePath.Contains("/") && !sourcePath.Contains("\\"))
            {
                sourcePath = Path.Combine(SkylinePathConstants.ConfigurationDirectory, sourcePath);
            }

            string installFileName = options.InstallFileName;
            if (string.IsNullOrEmpty(installFileName))
            {
                installFileName = Path.GetFileName(sourcePath);
            }

            string installPath = Path.Combine(SkylinePathConstants.ConfigurationDirectory, installFileName);

            // The merge applies only when the flag is set and a file already exists at the install
            // path. Otherwise the source overwrites or creates the file.
            if (options.PreserveExisting && File.Exists(installPath))
            {
                var existingDescriptorUtilities = new ConfigurationDescriptorUtilities();
                existingDescriptorUtilities.ReadConfigurationDescriptorFileAsync(installPath).Wait();
                var newDescriptorUtilities = new ConfigurationDescriptorUtilities();
                newDescriptorUtilities.ReadConfigurationDescriptorFileAsync(sourcePath).Wait();
                // The installed file's contents are the base, and the newly read source is handed
                // to AddNonExistingEntries on that base. The installed object is the one written
                // back, so whatever the merge keeps of the installed file survives the upgrade.
                existingDescriptorUtilities.AddNonExistingEntries(newDescriptorUtilities);
                // GrantAccess is passed through unchanged and may be null when the option was not
                // given.
                existingDescriptorUtilities.WriteConfigurationDescriptorFileAsync(installPath, options.GrantAccess).Wait();
            }
            else
            {
                var descriptorUtilities = new ConfigurationDescriptorUtilities();
                // The source is read and then re-written rather than copied byte for byte, so the
                // installed file is whatever the write step produces from the parsed contents.
                descriptorUtilities.ReadConfigurationDescriptorFileAsync(sourcePath).Wait();
                descriptorUtilities.WriteConfigurationDescriptorFileAsync(installPath, options.GrantAccess).Wait();
            }

            return 0;
        }

        /// <summary>
        /// Uninstalls a configuration descriptor.
        /// </summary>
        /// <param name="options">Required.</param>
        /// <returns>The exit code of the action.</returns>
        private static int UninstallConfigurationDescriptor(UninstallConfigurationDescriptorOptions options)
        {
            // The configuration descriptor path can either be full filename or just the name of the file so we have to check.
            string descriptorPath = options.DescriptorPath;
            if (!descriptorPath.Contains("/") && !descriptorPath.Contains("\\"))
            {
                // This uses the same bare-name rule as install, so the name is looked up in
                // ConfigurationDirectory.
                descriptorPath = Path.Combine(SkylinePathConstants.ConfigurationDirectory, descriptorPath);
            }

            if (File.Exists(descriptorPath))
            {
                File.Delete(descriptorPath);
            }

            return 0;
        }

        /// <summary>
        /// Starts a SystemLink Service Manager service.
        /// </summary>
        /// <param name="options">Required.</param>
        /// <returns>The exit code of the action.</returns>
        private static int StartService(StartServiceOptions options)
        {
            var serviceUtilities = new ServiceUtilities();
            // The service name is passed through unparsed. NoWait chooses whether the call returns
            // once the start has begun or after it completes.
            serviceUtilities.StartService(options.ServiceAndGroupName, options.NoWait);
            return 0;
        }

        /// <summary>
        /// Stops a SystemLink Service Manager service.
        /// </summary>
        /// <param name="options">Required.</param>
        /// <returns>The exit code of the action.</returns>
        private static int StopService(StopServiceOptions options)
        {
            var serviceUtilities = new ServiceUtilities();
            serviceUtilities.StopService(options.ServiceAndGroupName, options.NoWait);
            return 0;
        }

        /// <summary>
        /// Starts all SystemLink Service Manager services.
        /// </summary>
        /// <param name="options">Required.</param>
        /// <returns>The exit code of the action.</returns>
        private static int StartAllServices(StartAllServicesOptions options)
        {
            var serviceUtilities = new ServiceUtilities();
            // This verb has a "wait" flag, unlike the others, which have "nowait". It is inverted
            // into the same no-wait meaning, so by default start-all only begins the start.
            serviceUtilities.StartAllServices(!options.Wait);
            return 0;
        }

        /// <summary>
        /// Stops all SystemLink Service Manager services.
        /// </summary>
        /// <param name="options">Required.</param>
        /// <returns>The exit code of the action.</returns>
        private static int StopAllServices(StopAllServicesOptions options)
        {
            var serviceUtilities = new ServiceUtilities();
            // Here, as in the single-service verbs, waiting is the default unless nowait is set.
            serviceUtilities.StopAllServices(options.NoWait);
            return 0;
        }

        /// <summary>
        /// Converts the user name to SID if possible.
        /// </summary>
        /// <param name="userNameOrSid">Either a user name or SID prefixed with '*'.</param>
        /// <returns>String containing either a SID prefixed with '*' or the original string.</returns>
        /// <exception cref="ArgumentException">Thrown when an invalid SID is used.</exception>
        private static string ConvertToSidIfPossible(string userNameOrSid)
        {
            var windowsObjectFactory = new WindowsObjectFactory();

            // Callers pass only non-empty strings, because EditServiceDescriptor checks
            // IsNullOrEmpty first, so reading index 0 cannot go out of range there.
            if (userNameOrSid[0] == '*')
            {
                // Check that it is valid.
                try
                {
                    // The leading '*' is stripped so that only the SID text is checked.
                    string sid = userNameOrSid.Substring(1);
                    // The returned object is not used. The call serves only to validate the SID,
                    // and on success the input is returned unchanged, prefix included.
                    windowsObjectFactory.GetObjectFromSid(sid);
                    return userNameOrSid;
                }
                catch (ArgumentException)
                {
                    // This rethrow puts the whole input, prefix included, in the message.
                    // Exception types other than ArgumentException pass through unchanged.
                    throw new ArgumentException("Invalid user name or SID: " + userNameOrSid);
                }
            }
            else
            {
                // A name is looked up to find its SID, so the descriptor stores the SID form
                // instead of the name.
                WindowsObject windowsObject = windowsObjectFactory.GetObjectFromName(userNameOrSid);
                // A name that cannot be resolved is not an error. It is returned as given, so the
                // raw name is what gets stored.
                if (windowsObject == null || string.IsNullOrEmpty(windowsObject.Sid))
                {
                    // Not a valid user name or SID
                    return userNameOrSid;
                }

                // The result uses the same "*" plus SID form that the first branch accepts, so
                // later edits that pass this value validate the same way.
                return "*" + windowsObject.Sid;
            }
        }

        /// <summary>
        /// Every verb's options class derives from this base so that they all share the Examples
        /// list below.
        /// </summary>
        internal abstract class ServerConfiguratorOptions
        {
            /// <summary>
            /// The library's help output reads a static property marked with Usage and turns each
            /// Example's options object into a sample command line under this executable name.
            /// </summary>
            [Usage(ApplicationAlias = "MelbeZa.exe")]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    yield return new Example("Display information about an installed service descriptor", new ServiceDescriptorInfoOptions { DescriptorPath = "Example.json" });
                    yield return new Example("Install a service descriptor for use with Service Manager", new InstallServiceDescriptorOptions { SourcePath = "C:/Users/Default/Desktop/Example.json" });
                    yield return new Example("Modify an installed service descriptor so that the service will be launched in the Local Service account", new EditServiceDescriptorOptions { DescriptorPath = "Example.json", AccountUser = "*S-1-5-19" });
                    yield return new Example("Uninstall a service descriptor", new UninstallServiceDescriptorOptions { DescriptorPath = "Example.json" });
                    // This example pairs a ".defaults" source with a different install name and
                    // the preserve flag, matching the merge path in
                    // InstallConfigurationDescriptor.
                    yield return new Example("Install a configuration descriptor from a .defaults version of it that is in the configuration directory", new InstallConfigurationDescriptorOptions { InstallFileName = "MyServiceName.json", PreserveExisting = true, SourcePath = "MyServiceName.json.defaults" });
                    yield return new Example("Uninstall a configuration descriptor", new UninstallConfigurationDescriptorOptions { DescriptorPath = "MyServiceName.json" });
                    yield return new Example("Start the TestMonitor service", new StartServiceOptions { ServiceAndGroupName = "TestMonitor" });
                    yield return new Example("Stop the TestMonitor service", new StopServiceOptions { ServiceAndGroupName = "TestMonitor" });
                    yield return new Example("Start all services", new StartAllServicesOptions());
                    yield return new Example("Stop all services", new StopAllServicesOptions());
                }
            }
        }

        /// <summary>
        /// Verb gives the sub-command name typed as the first argument, and Value(0) marks the
        /// first positional argument after it.
        /// </summary>
        [Verb("service-descriptor-info", HelpText = "Display information about a service descriptor")]
        internal class ServiceDescriptorInfoOptions : ServerConfiguratorOptions
        {
            [Value(0, Required = true, MetaName = "descriptor-path", HelpText = "A path to the service descriptor file to view. If the path contains spaces, surround it with quotes. If only a file name is specified, will use the file inside the service descriptor installation path.")]
            public string DescriptorPath { get; set; }
        }

        [Verb("install-service-descriptor", HelpText = "Install a service descriptor")]
        internal class InstallServiceDescriptorOptions : ServerConfiguratorOptions
        {
            [Value(0, Required = true, MetaName = "source-path", HelpText = "A path to the source service descriptor file to install. If the path contains spaces, surround it with quotes. If only a file name is specified, will install the file inside the service descriptor installation path.")]
            public string SourcePath { get; set; }

            /// <summary>
            /// When this stays null, InstallServiceDescriptor falls back to the source file name.
            /// </summary>
            [Option("install-file-name", Default = null, HelpText = "The file name of the installed service descriptor. This only should be set if the installed file name is different from the source file name")]
            public string InstallFileName { get; set; }

            /// <summary>
            /// This only has an effect when a descriptor already exists under the install name.
            /// </summary>
            [Option("preserve-user-credentials", Default = false, HelpText = "If set, will preserve user credentials of service descriptor on upgrade")]
            public bool PreserveUserCredentials { get; set; }
        }

        [Verb("edit-service-descriptor", HelpText = "Modify a service descriptor")]
        internal class EditServiceDescriptorOptions : ServerConfiguratorOptions
        {
            [Value(0, Required = true, MetaName = "descriptor-path", HelpText = "A path to the service descriptor file to modify. If the path contains spaces, surround it with quotes. If only a file name is specified, will modify the file inside the service descriptor installation path.")]
            public string DescriptorPath { get; set; }

            [Option("dest-file-path", Default = null, HelpText = "The file path of the destination service descriptor file. This only should be set if an in-place edit is not desired. If only a file name is specified, will modify the file inside the service descriptor installation path.")]
            public string DestinationFilePath { get; set; }

            /// <summary>
            /// Null and empty string mean different things here. Null keeps the current user, while
            /// an empty string selects the default account.
            /// </summary>
            [Option("account-user", Default = null, HelpText = "The user name or SID of the account to run the service as. If you use a SID in numerical form, affix the wildcard character * to the beginning of the SID. If this is used but \"account-password\" is not used, it will clear any existing passwords. If this is an empty string, will use the default account (currently the System account).")]
            public string AccountUser { get; set; }

            /// <summary>
            /// When this is given without account-user, the existing user is kept and only the
            /// password changes.
            /// </summary>
            [Option("account-password", Default = null, HelpText = "The password of the account to run the service as. If this is used but \"account-user\" is not used, it will change the password of the current user account.")]
            public string AccountPassword { get; set; }

            /// <summary>
            /// When set, this runs ReplacePlaceholderPaths before writing, which install always
            /// does.
            /// </summary>
            [Option("convert-path-constants", Default = false, HelpText = "If set, will convert path constants such as \"%ni-paths-NISHAREDDIR64%\" and \"%ni-paths-NIPUBAPPDATADIR%\" to their corresponding values.")]
            public bool ConvertPathConstants { get; set; }
        }

        [Verb("uninstall-service-descriptor", HelpText = "Uninstall a service descriptor")]
        internal class UninstallServiceDescriptorOptions : ServerConfiguratorOptions
        {
            [Value(0, Required = true, MetaName = "desc-path", HelpText = "A path to the service descriptor file to uninstall. If the path contains spaces, surround it with quotes. If only a file name is specified, will uninstall the file from the service descriptor installation path.")]
            public string DescriptorPath { get; set; }
        }

        [Verb("install-config-descriptor", HelpText = "Install a configuration descriptor")]
        internal class InstallConfigurationDescriptorOptions : ServerConfiguratorOptions
        {
            [Value(0, Required = true, MetaName = "source-path", HelpText = "A path to the source configuration descriptor file to install. If the path contains spaces, surround it with quotes. If only a file name is specified, will install the file inside the standard path to SystemLink configuration descriptors.")]
            public string SourcePath { get; set; }

            [Option("install-file-name", Default = null, HelpText = "The file name of the installed configuration descriptor. This only should be set if the installed file name is different from the source file name")]
            public string InstallFileName { get; set; }

            /// <summary>
            /// This is ignored when no file exists yet at the install path.
            /// </summary>
            [Option("preserve-existing", Default = false, HelpText = "If set, will preserve the entries of an existing configuration descriptor on upgrade. Any new entries from the source configuration descriptor will be propagated.")]
            public bool PreserveExisting { get; set; }

            /// <summary>
            /// This is passed unchanged to the configuration descriptor write, including null when
            /// absent.
            /// </summary>
            [Option("grant-access", Default = null, HelpText = "A user to grant full access to the installed file. This can be a username or SID. If this is prefixed with '*', it represents a SID in numerical form.")]
            public string GrantAccess { get; set; }
        }

        [Verb("uninstall-config-descriptor", HelpText = "Uninstall a configuration descriptor")]
        internal class UninstallConfigurationDescriptorOptions : ServerConfiguratorOptions
        {
            [Value(0, Required = true, MetaName = "desc-path", HelpText = "A path to the configuration descriptor file to uninstall. If the path contains spaces, surround it with quotes. If only a file name is specified, will uninstall the file from the standard path to SystemLink configuration descriptors.")]
            public string DescriptorPath { get; set; }
        }

        [Verb("start-service", HelpText = "Starts a service managed by SystemLink Service Manager")]
        internal class StartServiceOptions : ServerConfiguratorOptions
        {
            [Value(0, Required = true, MetaName = "service-and-group-name", HelpText = "The service name of the SystemLink Service Manager service to start. This is in the format of \"<service-name>.<group-name>\". This may also be of the format \"<service-name>\", in which case the default group-name will be stopped. This will start the SystemLink Service Manager if it is not currently running.")]
            public string ServiceAndGroupName { get; set; }

            /// <summary>
            /// This is passed directly as the no-wait argument to ServiceUtilities.StartService.
            /// </summary>
            [Option("nowait", Default = false, HelpText = "If set, will only initiate the operation but not wait for the operation to complete.")]
            public bool NoWait { get; set; }
        }

        [Verb("stop-service", HelpText = "Stop a service managed by SystemLink Service Manager")]
        internal class StopServiceOptions : ServerConfiguratorOptions
        {
            [Value(0, Required = true, MetaName = "service-and-group-name", HelpText = "The service name of the SystemLink Service Manager service to stop. This is in the format of \"<service-name>.<group-name>\". This may also be of the format \"<service-name>\", in which case the default group-name will be stopped. This will exit with a successful exit code if the SystemLink Service Manager is not currently running.")]
            public string ServiceAndGroupName { get; set; }

            [Option("nowait", Default = false, HelpText = "If set, will only initiate the operation but not wait for the operation to complete.")]
            public bool NoWait { get; set; }
        }

        [Verb("start-all-services", HelpText = "Starts all not currently running services managed by SystemLink Service Manager")]
        internal class StartAllServicesOptions : ServerConfiguratorOptions
        {
            /// <summary>
            /// Because this defaults to false, start-all-services without flags does not wait, and
            /// StartAllServices receives the negation of this value.
            /// </summary>
            [Option("wait", Default = false, HelpText = "If set, will wait for all services to start. If not set, will only initiate starting all services.")]
            public bool Wait { get; set; }
        }

        [Verb("stop-all-services", HelpText = "Stop all currently running services managed by SystemLink Service Manager")]
        internal class StopAllServicesOptions : ServerConfiguratorOptions
        {
            /// <summary>
            /// This is passed directly to StopAllServices, so by default the command waits for the
            /// services to stop.
            /// </summary>
            [Option("nowait", Default = false, HelpText = "If set, will only initiate the operation but not wait for the operation to complete.")]
            public bool NoWait { get; set; }
        }
    }
}
