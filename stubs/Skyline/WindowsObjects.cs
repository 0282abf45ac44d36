// Stand-in for the Windows account database: this machine's accounts under Windows-like SIDs.
// The three service accounts of Windows map to root; each /etc/passwd user is S-1-22-1-<uid>,
// the form that Windows gives Unix users. Full access to a file is granted by making the
// account its owner.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace NationalInstruments.Skyline.SkylineUtilities.WindowsObjects
{
    /// <summary>
    /// Looks up accounts by SID or by name.
    /// </summary>
    public class WindowsObjectFactory
    {
        /// <summary>
        /// Finds the account of a SID.
        /// </summary>
        /// <param name="sid">The SID in numerical form, without a leading '*'.</param>
        /// <returns>The account.</returns>
        /// <exception cref="ArgumentException">The SID is malformed or no account has it.</exception>
        public WindowsObject GetObjectFromSid(string sid)
        {
            return GetAccounts().FirstOrDefault(account => string.Equals(account.Sid, sid, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("No account has the SID " + sid, nameof(sid));
        }

        /// <summary>
        /// Finds the account of a name, compared without case as Windows does.
        /// </summary>
        /// <param name="name">The account name.</param>
        /// <returns>The account, or null when no account has the name.</returns>
        public WindowsObject GetObjectFromName(string name)
        {
            return GetAccounts().FirstOrDefault(account => string.Equals(account.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<WindowsObject> GetAccounts()
        {
            yield return new WindowsObject("SYSTEM", "S-1-5-18", 0);
            yield return new WindowsObject("LOCAL SERVICE", "S-1-5-19", 0);
            yield return new WindowsObject("NETWORK SERVICE", "S-1-5-20", 0);
            foreach (string line in File.ReadLines("/etc/passwd"))
            {
                // name:password:uid:gid:...
                string[] fields = line.Split(':');
                if (fields.Length > 2 && uint.TryParse(fields[2], out uint userId))
                {
                    yield return new WindowsObject(fields[0], "S-1-22-1-" + userId, userId);
                }
            }
        }
    }

    /// <summary>
    /// An account of this machine.
    /// </summary>
    public class WindowsObject
    {
        private readonly uint _userId;

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsObject" /> class.
        /// </summary>
        /// <param name="name">The account name.</param>
        /// <param name="sid">The account's SID.</param>
        /// <param name="userId">The Unix user that the account runs as.</param>
        internal WindowsObject(string name, string sid, uint userId)
        {
            Name = name;
            Sid = sid;
            _userId = userId;
        }

        /// <summary>
        /// Gets the account name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the account's SID in numerical form.
        /// </summary>
        public string Sid { get; }

        /// <summary>
        /// Gives the account full access to a file: it becomes the owner, with read and write.
        /// </summary>
        /// <param name="path">The file.</param>
        public void GrantFullAccess(string path)
        {
            // uint.MaxValue is (gid_t)-1, which leaves the group as it is.
            if (Chown(path, _userId, uint.MaxValue) != 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot give " + Name + " the file " + path);
            }

            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        [DllImport("libc", EntryPoint = "chown", SetLastError = true)]
        private static extern int Chown(string path, uint owner, uint group);
    }
}
