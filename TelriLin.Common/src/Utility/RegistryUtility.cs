using Microsoft.Win32;
using TelriLin.Contracts.Common.Utility;
using TelriLin.Contracts.Logging;
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace TelriLin.Common.Utility
{
    /// <summary>
    /// Kept only for callers that still bind to IRegistryUtility; the native methods below always
    /// request the 64-bit view, while the managed ones pick the view from the OS bitness.
    /// </summary>
    [Obsolete("Please use the TelriLin.Common.RegistryTools.RegistryEntryUtils class instead.")]
    public class RegistryUtility : IRegistryUtility
    {
        private readonly IMspLog _logger;

        private const string FullClassName = "TelriLin.Common.Utility.RegistryUtility";

        #region System Error Codes
        //
        // MessageId: ERROR_NONE
        //
        // MessageText:
        //
        //  Operation completed successfully
        //
        private const int ERROR_NONE = 0;

        //
        // MessageId: ERROR_BADDB
        //
        // MessageText:
        //
        //  Registry database is corrupt
        //
        private const int ERROR_BADDB = 1;

        //
        // MessageId: ERROR_BADKEY
        //
        // MessageText:
        //
        //  Invalid registry key
        //
        private const int ERROR_BADKEY = 2;

        //
        // MessageId: ERROR_CANTOPEN
        //
        // MessageText:
        //
        //  Cannot open registry key
        //
        private const int ERROR_CANTOPEN = 3;

        //
        // MessageId: ERROR_CANTREAD
        //
        // MessageText:
        //
        //  Cannot read registry key
        //
        private const int ERROR_CANTREAD = 4; 

        //
        // MessageId: ERROR_CANTWRITE
        //
        // MessageText:
        //
        //  Cannot write registry key
        //
        private const int ERROR_CANTWRITE = 5;

        //
        // MessageId: ERROR_OUTOFMEMORY
        //
        // MessageText:
        //
        //  Out of memory
        //
        private const int ERROR_OUTOFMEMORY = 6;

        //
        // MessageId: ERROR_ARENA_TRASHED
        //
        // MessageText:
        //
        //  Registry out of memory
        //
        private const int ERROR_ARENA_TRASHED = 7;

        //
        // MessageId: ERROR_ACCESS_DENIED
        //
        // MessageText:
        //
        //  Access is denied.
        //
        private const int ERROR_ACCESS_DENIED = 8;

        //
        // MessageId: ERROR_INVALID_PARAMETERS
        //
        // MessageText:
        //
        //  Invalid Parameter passed in to function
        //
        private const int ERROR_INVALID_PARAMETERS = 87; 

        //
        // MessageId: ERROR_MORE_DATA
        //
        // MessageText:
        //
        //  Buffer passed in to small
        //
        private const int ERROR_MORE_DATA = 234; 

        // 
        // MessageId: ERROR_NO_MORE_ITEMS
        //
        // MessageText:
        //
        //  No more registry items left
        //
        private const int ERROR_NO_MORE_ITEMS = 259; 
        #endregion

        #region Flags used in SAM
        [Flags]
        private enum RegSAM
        {
            /// <summary>
            /// Access rights are OR-ed together into the samDesired argument of RegOpenKeyEx;
            /// callers combine a view flag with Read or AllAccess.
            /// </summary>
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            /// <summary>
            /// WOW64_32Key and WOW64_64Key select the registry view rather than granting access,
            /// and only one of them should be set at a time.
            /// </summary>
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            WOW64_Res = 0x0300,
            /// <summary>
            /// Read, Write and AllAccess are composite rights that already contain the single bits
            /// above, so OR-ing a single bit into them changes nothing.
            /// </summary>
            Read = 131097,
            Write = 131078,
            Execute = Read,
            AllAccess = 983103,
        }
        #endregion

        #region Operating System imported methods
        /// <summary>
        /// The hive is passed as the predefined handle value cast from RegistryHiveId, so the enum
        /// values must match the native HKEY constants.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, int ulOptions, RegSAM samDesired, out UIntPtr hkResult);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName, int lpReserved, out uint lpType, StringBuilder lpData, ref uint lpcbData);

        /// <summary>
        /// Same native entry as RegQueryValueEx, but the data is marshalled into a 64-bit integer;
        /// a REG_DWORD fills only the low four bytes.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueEx_Numeric(UIntPtr hKey, string lpValueName, uint lpReserved, out uint lpType, out Int64 lpData, ref uint lpcbData);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(UIntPtr hKey);

        /// <summary>
        /// Returns ERROR_NO_MORE_ITEMS once the index passes the last subkey; lpcbName is in
        /// characters and is overwritten with the name length on success.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern int RegEnumKeyEx(
                    UIntPtr hkey,
                    uint index,
                    StringBuilder lpName,
                    ref uint lpcbName,
                    IntPtr reserved,
                    IntPtr lpClass,
                    IntPtr lpcbClass,
                    out long lpftLastWriteTime);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegDeleteValue(UIntPtr hKey, string valueName);
        #endregion

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="logger"></param>
        public RegistryUtility(IMspLog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Gets the name of all the subkeys for the given registry hive/subKey path
        /// </summary>
        /// <param name="hive"><see cref="RegistryHiveId"/></param>
        /// <param name="subKey"></param>
        /// <returns></returns>
        public string[] GetSubKeyNames(RegistryHiveId hive, string subKey)
        {
            _logger.Debug($"Enter >>> {FullClassName}.GetSubKeyNames(hive = \"{hive}\", subKey = \"{subKey}\")");

            // Index handed to RegEnumKeyEx; it counts up from zero until the call stops returning
            // ERROR_NONE.
            uint counter = 0;
            var returnCollection = new ArrayList();
            // 1024 characters is the buffer for one subkey name, and the same buffer is reused for
            // every name.
            var buffer = new StringBuilder(1024);

            // The numeric value of RegistryHiveId is used directly as the predefined root key
            // handle.
            var rootRegHive = new UIntPtr((uint)hive);
            RegSAM queryValue64Sam = RegSAM.WOW64_64Key | RegSAM.Read;
            UIntPtr hKey;

            int rc = RegOpenKeyEx(rootRegHive, subKey, 0, queryValue64Sam, out hKey);
            if (rc == ERROR_NONE)
            {
                while (true)
                {
                    // The size has to be reset before each call because RegEnumKeyEx replaces it
                    // with the length of the name it just wrote.
                    uint bufferSize = (uint)buffer.Capacity;
                    long time;

                    // Any nonzero code ends the loop, so a name longer than the buffer
                    // (ERROR_MORE_DATA) truncates the list without any error being logged.
                    if (RegEnumKeyEx(hKey, counter, buffer, ref bufferSize, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out time) != ERROR_NONE)
                    {
                        break;
                    }

                    returnCollection.Add(buffer.ToString());
                    counter++;
                }

                // Only closed on the success path, because a failed open leaves no handle to
                // release.
                RegCloseKey(hKey);
            }
            else
            {
                _logger.Error($"Method RegOpenKeyEx cannot open sub key \"{hive}\\{subKey}\", return code is {rc}");
            }

            // On an open failure this returns an empty array, never null.
            var returnArray = (string[])returnCollection.ToArray(typeof(string));

            _logger.Debug($"Exit  <<< {FullClassName}.GetSubKeyNames(hive = \"{hive}\", subKey = \"{subKey}\"), return {returnArray.Length} items");

            return returnArray;
        }

        /// <summary>
        /// Given a registry path and value name, this method will retrieve the string value of the registry value.
        /// </summary>
        /// <param name="hive"></param>
        /// <param name="keyPath">Registry path in format of ...\\...\\...</param>
        /// <param name="valueName"></param>
        /// <returns></returns>
        public string ReadRegKey64(RegistryHiveId hive, string keyPath, string valueName)
        {
            var rootRegHive = new UIntPtr((uint)hive);

            RegSAM queryValue64Sam = RegSAM.WOW64_64Key | RegSAM.Read;
            UIntPtr hKey;

            int rc = RegOpenKeyEx(rootRegHive, keyPath, 0, queryValue64Sam, out hKey);
            if (rc == ERROR_NONE)
            {
                // The size is in bytes while the StringBuilder capacity is in characters, so at
                // most 512 UTF-16 characters come back.
                uint bufferSize = 1024;
                string result = null;
                var buffer = new StringBuilder((int)bufferSize);
                try
                {
                    uint type;
                    // A missing value, a value that is too large, or a failing call all leave
                    // result as null, and none of these cases is logged.
                    if (RegQueryValueEx(hKey, valueName, 0, out type, buffer, ref bufferSize) == ERROR_NONE)
                    {
                        result = buffer.ToString();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error when getting value from \"{hive}\\{keyPath}\", \"{valueName}\": {ex.Message}", ex);
                }

                // The key is closed whether or not the query succeeded, which is why the return
                // happens after the close.
                RegCloseKey(hKey);
                return result;
            }

            return null;
        }

        /// <summary>
        /// Given a registry path and value name, this method will retrieve the numeric value of the registry value.
        /// </summary>
        /// <param name="hive"></param>
        /// <param name="keyPath">Registry path in format of ...\\...\\...</param>
        /// <param name="valueName"></param>
        /// <returns></returns>
        public string ReadRegKey64Numeric(RegistryHiveId hive, string keyPath, string valueName)
        {
            var rootRegHive = new UIntPtr((uint)hive);

            RegSAM queryValue64Sam = RegSAM.WOW64_64Key | RegSAM.Read;
            UIntPtr hKey;

            int rc = RegOpenKeyEx(rootRegHive, keyPath, 0, queryValue64Sam, out hKey);
            if (rc == ERROR_NONE)
            {
                uint type;
                // The size is that of the long, so a larger value is refused with ERROR_MORE_DATA
                // instead of being written past it.
                uint bufferSize = sizeof(long);
                string result = null;
                try
                {
                    long buffer;
                    // For a REG_DWORD only the low four bytes are written, so the upper half of
                    // the long is whatever the uninitialised out slot held.
                    if (RegQueryValueEx_Numeric(hKey, valueName, 0, out type, out buffer, ref bufferSize) == ERROR_NONE)
                    {
                        result = buffer.ToString();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error when getting value from \"{hive}\\{keyPath}\", \"{valueName}\": {ex.Message}", ex);
                }

                RegCloseKey(hKey);
                return result;
            }

            return null;
        }

        /// <summary>
        /// Given a registry path and value name, this method will retrieve the numeric value of the registry value.
        /// </summary>
        /// <param name="hive"></param>
        /// <param name="keyPath">Registry path in format of ...\\...\\...</param>
        /// <param name="valueName"></param>
        /// <returns>0 if an error occurs or the key/value does not exists.</returns>
        public long ReadRegKey64Long(RegistryHiveId hive, string keyPath, string valueName)
        {
            var rootRegHive = new UIntPtr((uint)hive);

            RegSAM queryValue64Sam = RegSAM.WOW64_64Key | RegSAM.Read;
            UIntPtr hKey;
            // Zero is returned both when the value is 0 and when the key or value cannot be read,
            // so callers cannot tell the two cases apart.
            long result = 0;

            int rc = RegOpenKeyEx(rootRegHive, keyPath, 0, queryValue64Sam, out hKey);
            if (rc == ERROR_NONE)
            {
                uint bufferSize = sizeof(long);
                try
                {
                    long buffer;
                    uint type;
                    if (RegQueryValueEx_Numeric(hKey, valueName, 0, out type, out buffer, ref bufferSize) == ERROR_NONE)
                    {
                        result = buffer;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error when getting value from \"{hive}\\{keyPath}\", \"{valueName}\": {ex.Message}", ex);
                }

                RegCloseKey(hKey);
            }

            return result;
        }

        /// <summary>
        /// Opens a local machine registry subkey and doesn't raise exceptions
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public RegistryKey OpenSubKeySafe(string name)
        {
            RegistryKey key = null;

            try
            {
                // Always opens HKLM read-only in the process's default view, with no 64-bit
                // override. The caller owns and must dispose the returned key.
                key = Registry.LocalMachine.OpenSubKey(name);
            }
            catch (Exception ex)
            {
                _logger.Error("Error when opening sub key \"" + name + "\": " + ex.Message, ex);
            }

            return key;
        }

        /// <summary>
        /// Gets a string value from the requested hive
        /// </summary>
        /// <param name="registryKey"></param>
        /// <param name="hive"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetRegistryKey(RegistryKey registryKey, string hive, string name)
        {
            try
            {
                // Here hive is a subkey path under registryKey, not a root hive. The caller keeps
                // ownership of registryKey.
                RegistryKey keyHive = registryKey.OpenSubKey(hive);
                if (keyHive != null)
                {
                    // A non-string value comes back as null because of the as cast.
                    string value = keyHive.GetValue(name) as string;
                    keyHive.Dispose();

                    return value;
                }

                _logger.Debug("TelriLin.Common.Utility.RegistryUtility.GetRegistryKey => Key [" + hive + "] wasn't found");
            }
            catch (Exception ex)
            {
                _logger.Error("TelriLin.Common.Utility.RegistryUtility.GetRegistryKey => Couldn't read registry value [" + name + "].", ex);
            }

            return null;
        }

        public string GetStringRegistryValue(RegistryHiveId hive, string subKey, string name)
        {
           // Returns null both when the value is missing and when the value is not a string.
           return GetRegistryValue(hive, subKey, name) as string;
        }

        /// <summary>
        /// Safely gets a registry value.
        /// Similar to other TelriLin methods, returns null is read failed.
        /// </summary>
        /// <param name="hive">The <see cref="RegistryHiveId"/> where the registry is located.</param>
        /// <param name="subKey"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public object GetRegistryValue(RegistryHiveId hive, string subKey, string name)
        {
            RegistryKey registryRoot = null;
            RegistryKey subKeyInstance = null;
            try
            {
                // A 32-bit process on a 64-bit OS still reads the 64-bit view, which matches the
                // native readers above.
                if (Environment.Is64BitOperatingSystem)
                {
                    registryRoot = RegistryKey.OpenBaseKey(GetRegistryHive(hive), RegistryView.Registry64);
                }
                else
                {
                    registryRoot = RegistryKey.OpenBaseKey(GetRegistryHive(hive), RegistryView.Registry32);
                }

                // Opens the subkey read-only. Exceptions such as access denied are not caught here
                // and reach the caller, despite the summary.
                subKeyInstance = registryRoot.OpenSubKey(subKey);

                if (subKeyInstance == null)
                {
                    _logger.Warn("TelriLin.Common.Utility.RegistryUtility.GetStringRegistryValue => couldn't open registry key '" + Enum.GetName(typeof(RegistryHive), hive) + "\\" + subKey + "\\" + name + "' ");
                    return null;
                }

                return subKeyInstance.GetValue(name);
            }
            finally
            {
                // Both keys are released in the finally block, so the value is already returned
                // before the handles are closed.
                if (registryRoot != null)
                {
                    registryRoot.Close();
                    registryRoot.Dispose();
                }
                if (subKeyInstance != null)
                {
                    subKeyInstance.Close();
                    subKeyInstance.Dispose();
                }
            }
        }

        /// <summary>
        /// Sets or creates a registry value.
        /// </summary>
        /// <param name="hive">The <see cref="RegistryHiveId"/> where the registry is located.</param>
        /// <param name="subKey"></param>
        /// <param name="name"></param>
        /// <param name="val">The value to set.</param>
        /// <param name="valueKind"></param>
        public void SetOrCreateRegistryValue(RegistryHiveId hive, string subKey, string name, object val, RegistryValueKind valueKind = RegistryValueKind.String)
        {
            RegistryKey registryRoot = null;
            RegistryKey subKeyInstance = null;
            try
            {
                // The same view choice as GetRegistryValue, so a write followed by a read reaches
                // the same physical key.
                registryRoot = RegistryKey.OpenBaseKey(GetRegistryHive(hive), Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

                // The subkey is opened writable first; CreateSubKey is only the fallback when the
                // key does not exist, and it creates any missing parents.
                subKeyInstance = registryRoot.OpenSubKey(subKey, writable: true);

                if (subKeyInstance == null)
                {
                    subKeyInstance = registryRoot.CreateSubKey(subKey);
                }

                // valueKind defaults to String; val must be convertible to that kind, otherwise
                // SetValue throws to the caller.
                subKeyInstance.SetValue(name, val, valueKind);
            }
            finally
            {
                if (registryRoot != null)
                {
                    registryRoot.Close();
                    registryRoot.Dispose();
                }
                if (subKeyInstance != null)
                {
                    subKeyInstance.Close();
                    subKeyInstance.Dispose();
                }
            }
        }

        /// <summary>
        /// Maps to the legacy .NET framework 2.0 RegistyReader.WriteIntRegKey private method.
        /// </summary>
        /// <param name="hive"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void WriteIntRegKey(string hive, string name, int value)
        {
            // Uses HKLM in the process's default view, unlike SetOrCreateRegistryValue, so under
            // WOW64 a 32-bit process writes to the redirected location.
            var key = Registry.LocalMachine.OpenSubKey(hive, writable: true);
            if (key == null)
            {
                key = Registry.LocalMachine.CreateSubKey(hive);
            }

            // The key is not disposed here, so the handle stays open until finalisation.
            key.SetValue(name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Checks if a registry value and/or key exists.
        /// </summary>
        /// <param name="hive"></param>
        /// <param name="keyPath"></param>
        /// <param name="valueName"></param>
        /// <returns></returns>
        public bool RegistryValueExists(RegistryHiveId hive, string keyPath, string valueName)
        {
            var rootRegHive = new UIntPtr((uint)hive);
            RegSAM queryValue64Sam = RegSAM.WOW64_64Key | RegSAM.Read;
            UIntPtr hKey;
            bool result = false;

            int rc = RegOpenKeyEx(rootRegHive, keyPath, 0, queryValue64Sam, out hKey);
            if (rc == ERROR_NONE)
            {
                try
                {
                    uint type;
                    uint bufferSize = 1024;
                    var buffer = new StringBuilder((int)bufferSize);
                    // A value larger than 1024 bytes returns ERROR_MORE_DATA and so is reported as
                    // not existing.
                    if (RegQueryValueEx(hKey, valueName, 0, out type, buffer, ref bufferSize) == ERROR_NONE)
                    {
                        result = true;
                    }
                }
                catch (Exception)
                {
                    //do not log as would be pointless.
                    //Nothing else to do here as the key doesn't exist.
                }

                RegCloseKey(hKey);
            }

            return result;
        }

        public bool DeleteRegistryValue(RegistryHiveId hive, string subKeyName, string valueName)
        {
            return this.DeleteRegistryValue64(hive, subKeyName, valueName);
        }

        /// <summary>
        /// Maps the contract enum onto the managed RegistryHive; unknown values fall back to
        /// LocalMachine with a warning instead of throwing.
        /// </summary>
        private Microsoft.Win32.RegistryHive GetRegistryHive(RegistryHiveId hive)
        {
            switch (hive)
            {
                case RegistryHiveId.ClassesRoot:
                    return RegistryHive.ClassesRoot;
                case RegistryHiveId.CurrentUser:
                    return RegistryHive.CurrentUser;
                case RegistryHiveId.LocalMachine:
                    return RegistryHive.LocalMachine;
                case RegistryHiveId.Users:
                    return RegistryHive.Users;
                case RegistryHiveId.CurrentConfig:
                    return RegistryHive.CurrentConfig;
                default:
                    this._logger.Warn($"{FullClassName}.GetRegistryHive => unexpected RegistryHiveId [{hive}], " +
                        $"returning {RegistryHiveId.LocalMachine}");
                    return RegistryHive.LocalMachine;
            }
        }

        private bool DeleteRegistryValue64(RegistryHiveId hive, string subKeyName, string value)
        {
            UIntPtr rootRegHive = new UIntPtr((uint)hive);
            // The 64-bit view, the same one the reads use.
            RegSAM flags = RegSAM.WOW64_64Key | RegSAM.AllAccess;

            UIntPtr hKey;
            // The handle opened here is never passed to RegCloseKey.
            if (RegOpenKeyEx(rootRegHive, subKeyName, 0, flags, out hKey) == ERROR_NONE)
            {
                return RegDeleteValue(hKey, value) == ERROR_NONE;
            }

            return false;
        }
    }
}
