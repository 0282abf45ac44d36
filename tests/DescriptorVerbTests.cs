using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfiguratorCmd.Tests
{
    /// <summary>
    /// The six descriptor verbs and the help, each through the built program.
    /// </summary>
    public sealed class DescriptorVerbTests : IDisposable
    {
        private readonly ProgramRun _run = new ProgramRun();

        /// <summary>
        /// A bare name is read from the installation folder; a path with a slash as given.
        /// </summary>
        [Fact]
        public void ServiceDescriptorInfoReadsBareNameFromInstallationFolderAndPathAsGiven()
        {
            _run.Write(Path.Combine(_run.ServiceDescriptors, "Example.json"), "{\"Name\": \"Installed\", \"Groups\": [\"Default\", \"Extra\"], \"Env\": {\"A\": 1}}");
            _run.Write("Example.json", "{\"Name\": \"Beside\"}");
            _run.Write("work/Example.json", "{\"Name\": \"Given\"}");

            var (exitCode, output, _) = _run.Run("service-descriptor-info", "Example.json");
            Assert.Equal(0, exitCode);
            Assert.Equal("Name: Installed\nGroups: Default, Extra\nEnv: {\"A\":1}\n", output);
            Assert.Equal("Name: Given\n", _run.Run("service-descriptor-info", "work/Example.json").Output);
        }

        /// <summary>
        /// The file lands under the given name with its placeholders replaced at any depth.
        /// </summary>
        [Fact]
        public void InstallServiceDescriptorReplacesPlaceholdersAtAnyDepth()
        {
            string source = _run.Write("work/Source.json", "{\"Name\": \"Example\", \"Path\": \"%ni-paths-NISHAREDDIR64%/Example.dll\", \"Env\": {\"Data\": [\"%ni-paths-NIPUBAPPDATADIR%/Data\", 3]}}");

            Assert.Equal(0, _run.Run("install-service-descriptor", source, "--install-file-name", "Example.json").ExitCode);

            JsonNode installed = ReadJson(Path.Combine(_run.ServiceDescriptors, "Example.json"));
            Assert.Equal(Path.Combine(_run.Root, "Shared") + "/Example.dll", (string)installed["Path"]);
            Assert.Equal(Path.Combine(_run.Root, "ProgramData") + "/Data", (string)installed["Env"]["Data"][0]);
            Assert.Equal(3, (int)installed["Env"]["Data"][1]);
        }

        /// <summary>
        /// The installed account is kept only with --preserve-user-credentials.
        /// </summary>
        [Fact]
        public void InstallServiceDescriptorKeepsInstalledCredentialsOnlyWhenAsked()
        {
            string installed = Path.Combine(_run.ServiceDescriptors, "Example.json");
            string source = _run.Write("work/Example.json", "{\"Name\": \"Example\", \"AccountUser\": \"fromSource\"}");

            _run.Write(installed, "{\"Name\": \"Example\", \"AccountUser\": \"*S-1-5-19\", \"AccountPassword\": \"secret\"}");
            Assert.Equal(0, _run.Run("install-service-descriptor", source, "--preserve-user-credentials").ExitCode);
            Assert.Equal("*S-1-5-19", (string)ReadJson(installed)["AccountUser"]);
            Assert.Equal("secret", (string)ReadJson(installed)["AccountPassword"]);

            Assert.Equal(0, _run.Run("install-service-descriptor", source).ExitCode);
            Assert.Equal("fromSource", (string)ReadJson(installed)["AccountUser"]);
            Assert.Null(ReadJson(installed)["AccountPassword"]);
        }

        /// <summary>
        /// A known name becomes its SID, and the password decrypts with the private half of the
        /// key pair to the text given.
        /// </summary>
        [Fact]
        public void EditServiceDescriptorStoresSidAndEncryptedPassword()
        {
            string source = _run.Write(Path.Combine(_run.ServiceDescriptors, "Example.json"), "{\"Name\": \"Example\", \"Path\": \"%ni-paths-NISHAREDDIR64%/Example.dll\"}");

            var (exitCode, _, error) = _run.Run("edit-service-descriptor", "Example.json", "--dest-file-path", "Edited.json", "--account-user", "root", "--account-password", "pa55+word", "--convert-path-constants");

            Assert.True(exitCode == 0, error);
            JsonNode edited = ReadJson(Path.Combine(_run.ServiceDescriptors, "Edited.json"));
            Assert.Equal("*S-1-22-1-0", (string)edited["AccountUser"]);
            Assert.Equal(Path.Combine(_run.Root, "Shared") + "/Example.dll", (string)edited["Path"]);
            using var keyPair = new RSACryptoServiceProvider();
            keyPair.FromXmlString(File.ReadAllText(Path.Combine(_run.Config, "ServiceDescriptorKey.xml")));
            byte[] password = keyPair.Decrypt(Convert.FromBase64String((string)edited["AccountPassword"]), true);
            Assert.Equal("pa55+word", Encoding.UTF8.GetString(password));
            Assert.Null(ReadJson(source)["AccountUser"]);
        }

        /// <summary>
        /// An unknown name stays, a password alone keeps the user, "" gives the default account,
        /// and a SID that no account has is refused.
        /// </summary>
        [Fact]
        public void EditServiceDescriptorAccountUserRules()
        {
            string descriptor = _run.Write(Path.Combine(_run.ServiceDescriptors, "Example.json"), "{\"Name\": \"Example\", \"Path\": \"%ni-paths-NISHAREDDIR64%\"}");

            Assert.Equal(0, _run.Run("edit-service-descriptor", "Example.json", "--account-user", "svcuser", "--account-password", "old").ExitCode);
            Assert.Equal("svcuser", (string)ReadJson(descriptor)["AccountUser"]);
            string oldPassword = (string)ReadJson(descriptor)["AccountPassword"];

            Assert.Equal(0, _run.Run("edit-service-descriptor", "Example.json", "--account-password", "new").ExitCode);
            Assert.Equal("svcuser", (string)ReadJson(descriptor)["AccountUser"]);
            Assert.NotEqual(oldPassword, (string)ReadJson(descriptor)["AccountPassword"]);
            Assert.Equal("%ni-paths-NISHAREDDIR64%", (string)ReadJson(descriptor)["Path"]);

            Assert.Equal(0, _run.Run("edit-service-descriptor", "Example.json", "--account-user", string.Empty).ExitCode);
            Assert.Null(ReadJson(descriptor)["AccountUser"]);
            Assert.Null(ReadJson(descriptor)["AccountPassword"]);

            // ArgumentException's HResult 0x80070057 reaches the shell as its low byte.
            var (exitCode, _, error) = _run.Run("edit-service-descriptor", "Example.json", "--account-user", "*S-1-5-99");
            Assert.Equal(0x57, exitCode);
            Assert.Contains("Invalid user name or SID: *S-1-5-99", error);
        }

        /// <summary>
        /// The file is gone from the folder of its kind, and a second uninstall still succeeds.
        /// </summary>
        [Theory]
        [InlineData("uninstall-service-descriptor", "Shared/Skyline/ServiceDescriptors")]
        [InlineData("uninstall-config-descriptor", "ProgramData/Skyline/Config")]
        public void UninstallRemovesFile(string verb, string folder)
        {
            string descriptor = _run.Write(Path.Combine(folder, "Example.json"), "{}");

            Assert.Equal(0, _run.Run(verb, "Example.json").ExitCode);
            Assert.False(File.Exists(descriptor));
            Assert.Equal(0, _run.Run(verb, "Example.json").ExitCode);
        }

        /// <summary>
        /// A bare name is installed from the configuration folder under the given name, and the
        /// given account owns the file.
        /// </summary>
        [Fact]
        public void InstallConfigDescriptorInstallsAndGrantsAccess()
        {
            _run.Write(Path.Combine(_run.Config, "My.json.defaults"), "{\"Port\": 1}");

            Assert.Equal(0, _run.Run("install-config-descriptor", "My.json.defaults", "--install-file-name", "My.json", "--grant-access", "nobody").ExitCode);

            string installed = Path.Combine(_run.Config, "My.json");
            Assert.Equal(1, (int)ReadJson(installed)["Port"]);
            Assert.Equal("nobody", Owner(installed));
        }

        /// <summary>
        /// With --preserve-existing the installed values win and the source's new entries are
        /// added, nested ones too; without it the source replaces the file. An account that
        /// cannot be found is named in the error.
        /// </summary>
        [Fact]
        public void InstallConfigDescriptorMergeRules()
        {
            string installed = _run.Write(Path.Combine(_run.Config, "My.json"), "{\"Port\": 2, \"Db\": {\"Host\": \"db1\", \"Pool\": {}}}");
            string source = _run.Write("work/My.json", "{\"Port\": 1, \"Db\": {\"Host\": \"localhost\", \"Pool\": {\"Size\": 5}}, \"New\": true}");

            Assert.Equal(0, _run.Run("install-config-descriptor", source, "--preserve-existing", "--grant-access", "*S-1-22-1-65534").ExitCode);
            Assert.Equal("{\"Port\":2,\"Db\":{\"Host\":\"db1\",\"Pool\":{\"Size\":5}},\"New\":true}", ReadJson(installed).ToJsonString());
            Assert.Equal("nobody", Owner(installed));

            Assert.Equal(0, _run.Run("install-config-descriptor", source).ExitCode);
            Assert.Equal(1, (int)ReadJson(installed)["Port"]);

            Assert.Contains("No account has the name nosuchuser", _run.Run("install-config-descriptor", source, "--grant-access", "nosuchuser").Error);
        }

        /// <summary>
        /// The help lists every verb, and a verb's help its options and the examples, on
        /// standard error.
        /// </summary>
        [Fact]
        public void HelpListsVerbsOptionsAndExamples()
        {
            var (exitCode, output, error) = _run.Run("--help");
            Assert.Equal(1, exitCode);
            Assert.Empty(output);
            foreach (string verb in new[] { "service-descriptor-info", "install-service-descriptor", "edit-service-descriptor", "uninstall-service-descriptor", "install-config-descriptor", "uninstall-config-descriptor", "start-service", "stop-service", "start-all-services", "stop-all-services" })
            {
                Assert.Contains(verb, error);
            }

            error = _run.Run("help", "edit-service-descriptor").Error;
            Assert.Contains("--account-user", error);
            Assert.Contains("MelbeZa.exe edit-service-descriptor --account-user *S-1-5-19 Example.json", error);
        }

        /// <summary>
        /// Removes the test's root.
        /// </summary>
        public void Dispose()
        {
            _run.Dispose();
        }

        private static JsonNode ReadJson(string path)
        {
            return JsonNode.Parse(File.ReadAllText(path));
        }

        private static string Owner(string path)
        {
            using Process stat = Process.Start(new ProcessStartInfo("stat", new[] { "-c", "%U", path }) { RedirectStandardOutput = true });
            return stat.StandardOutput.ReadToEnd().Trim();
        }
    }
}
