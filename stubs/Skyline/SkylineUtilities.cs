// Stand-in for the Skyline utilities library: the installation's folders, its default service
// group and its password encryption. Every folder derives from the NI_PATHS_ROOT setting, so a
// run or a test can keep all of its files under one folder of its own.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>
    /// The folders of the installation.
    /// </summary>
    public static class SkylinePathConstants
    {
        /// <summary>
        /// Gets the folder that stands in for %ni-paths-NISHAREDDIR64%.
        /// </summary>
        public static string SharedDirectory => Path.Combine(RootDirectory, "Shared");

        /// <summary>
        /// Gets the folder that stands in for %ni-paths-NIPUBAPPDATADIR%.
        /// </summary>
        public static string PublicApplicationDataDirectory => Path.Combine(RootDirectory, "ProgramData");

        /// <summary>
        /// Gets the folder that the service manager reads service descriptors from.
        /// </summary>
        public static string ServiceDescriptorInstallationDirectory => Path.Combine(SharedDirectory, "Skyline", "ServiceDescriptors");

        /// <summary>
        /// Gets the folder of the services' configuration descriptors.
        /// </summary>
        public static string ConfigurationDirectory => Path.Combine(PublicApplicationDataDirectory, "Skyline", "Config");

        /// <summary>
        /// Gets the folder that every other folder lies in: NI_PATHS_ROOT, else a folder in the
        /// user's local application data.
        /// </summary>
        internal static string RootDirectory
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("NI_PATHS_ROOT");
                return string.IsNullOrEmpty(root)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ni-paths")
                    : root;
            }
        }
    }

    /// <summary>
    /// Names that the whole installation shares.
    /// </summary>
    public static class SkylineEnvironmentConstants
    {
        /// <summary>
        /// The group of a service whose descriptor names none.
        /// </summary>
        public const string DefaultServiceGroupName = "Default";
    }

    /// <summary>
    /// Encryption of secrets that only the holder of the private key reads.
    /// </summary>
    public static class CryptoUtilities
    {
        /// <summary>
        /// Encrypts text with RSA-OAEP.
        /// </summary>
        /// <param name="text">The text to encrypt.</param>
        /// <param name="publicKey">The key to encrypt with.</param>
        /// <returns>The Base64 of the encrypted UTF-8 text.</returns>
        public static string EncryptString(string text, RSA publicKey)
        {
            return Convert.ToBase64String(publicKey.Encrypt(Encoding.UTF8.GetBytes(text), RSAEncryptionPadding.OaepSHA1));
        }
    }
}
