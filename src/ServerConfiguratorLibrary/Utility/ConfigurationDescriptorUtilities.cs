using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NationalInstruments.Skyline.SkylineUtilities.WindowsObjects;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    /// <summary>
    /// Reads, merges and writes a configuration descriptor: a JSON object of a service's settings.
    /// </summary>
    public class ConfigurationDescriptorUtilities
    {
        private JsonObject _descriptor;

        /// <summary>
        /// Reads a configuration descriptor.
        /// </summary>
        /// <param name="path">The descriptor file.</param>
        /// <returns>A task that completes when the file is read.</returns>
        public async Task ReadConfigurationDescriptorFileAsync(string path)
        {
            _descriptor = await ServiceDescriptorFileManager.ReadJsonObjectAsync(path).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies in every entry of another descriptor that this one lacks, into nested objects
        /// too. The values already here win.
        /// </summary>
        /// <param name="other">The descriptor to take new entries from.</param>
        public void AddNonExistingEntries(ConfigurationDescriptorUtilities other)
        {
            AddNonExistingEntries(_descriptor, other._descriptor);
        }

        /// <summary>
        /// Writes the descriptor, making its folder when missing, then gives an account full access
        /// to the file.
        /// </summary>
        /// <param name="path">The descriptor file.</param>
        /// <param name="grantAccess">A user name, or '*' and a SID; null or empty to grant none.</param>
        /// <returns>A task that completes when the file is written.</returns>
        /// <exception cref="ArgumentException">No account has that name or SID.</exception>
        public async Task WriteConfigurationDescriptorFileAsync(string path, string grantAccess)
        {
            await ServiceDescriptorFileManager.WriteJsonObjectAsync(path, _descriptor).ConfigureAwait(false);
            if (string.IsNullOrEmpty(grantAccess))
            {
                return;
            }

            var windowsObjectFactory = new WindowsObjectFactory();
            WindowsObject account = grantAccess[0] == '*'
                ? windowsObjectFactory.GetObjectFromSid(grantAccess.Substring(1))
                : windowsObjectFactory.GetObjectFromName(grantAccess);
            if (account == null)
            {
                throw new ArgumentException("No account has the name " + grantAccess, nameof(grantAccess));
            }

            account.GrantFullAccess(path);
        }

        private static void AddNonExistingEntries(JsonObject target, JsonObject source)
        {
            foreach (var entry in source.ToList())
            {
                if (!target.ContainsKey(entry.Key))
                {
                    target[entry.Key] = entry.Value?.DeepClone();
                }
                else if (target[entry.Key] is JsonObject targetObject && entry.Value is JsonObject sourceObject)
                {
                    AddNonExistingEntries(targetObject, sourceObject);
                }
            }
        }
    }
}
