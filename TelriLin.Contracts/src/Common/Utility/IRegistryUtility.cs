using System;
using Microsoft.Win32;

namespace TelriLin.Contracts.Common.Utility
{
    /// <summary>
    /// Available hive IDs for method RegOpenKey
    /// </summary>
    public enum RegistryHiveId : uint
    {
        /// <summary>
        /// No hive
        /// </summary>                
        HKEY_NULL = 0x00000000,

        /// <summary>
        /// Classes root hive
        /// </summary>                
        HKEY_CLASSES_ROOT = 0x80000000,

        /// <summary>
        /// Current user hive
        /// </summary>                
        HKEY_CURRENT_USER = 0x80000001,

        /// <summary>
        /// Local machine hive (caller has administrative priveledges)
        /// </summary>                
        HKEY_LOCAL_MACHINE = 0x80000002,

        /// <summary>
        /// Users base hive.
        /// </summary>                
        HKEY_USERS = 0x80000003,

        /// <summary>
        /// Performance data hive
        /// </summary>                
        HKEY_PERFORMANCE_DATA = 0x80000004,

        /// <summary>
        /// Current machine hive
        /// </summary>                
        HKEY_CURRENT_CONFIG = 0x80000005,

        /// <summary>
        /// Dynamic data (Win9x ONLY)
        /// </summary>        
        HKEY_DYN_DATA = 0x80000006,

        ClassesRoot = HKEY_CLASSES_ROOT,
        CurrentUser = HKEY_CURRENT_USER,
        LocalMachine = HKEY_LOCAL_MACHINE,
        Users = HKEY_USERS,
        CurrentConfig = HKEY_CURRENT_CONFIG,
    }

    /// <summary>
    /// Registry access addressed by RegistryHiveId and a path.
    /// </summary>
    public interface IRegistryUtility
    {
        /// <summary>
        /// Function gets the names of the sub keys (children) of a given registry path.
        /// </summary>
        /// <param name="hive">Root hive of the given sub key</param>
        /// <param name="subKey">Path to the sub key</param>
        /// <returns>Array of strings of children key names.</returns>
        string[] GetSubKeyNames(RegistryHiveId hive, string subKey);

        /// <summary>
        /// Returns a numeric value of a registry key located in the hive id passed.  The code
        /// performs calls to open up a valid registry key path and read in the value, using the
        /// passed hive id as the hive into which to perform the hive.
        /// </summary>
        /// <param name="hive">The registry hive in which to look for the key.</param>
        /// <param name="keyPath">The path to the registry key.</param>
        /// <param name="valueName">The name of the key value to query.</param>
        /// <returns>The value is return as a numeric value</returns>
        string ReadRegKey64Numeric(RegistryHiveId hive, string keyPath, string valueName);

        /// <summary>
        /// Function reads a long registry value from registry.  This is useful for when a key's value is a long and
        /// using the string value is NOT a valid option.
        /// </summary>
        /// <param name="hive">The registry hive in which to look for the key.</param>
        /// <param name="keyPath">The path to the registry key.</param>
        /// <param name="valueName">The name of the key value to query.</param>
        /// <returns>Registry key's value as a long integer.</returns>
        long ReadRegKey64Long(RegistryHiveId hive, string keyPath, string valueName);

        /// <summary>
        /// Returns a string value of a registry key located in the hive id passed.  The code
        /// performs calls to open up a valid registry key path and read in the value.
        /// Supports 32 and 64-bit Windows OS systems.  If 64-bit OS, then we open up the sub key
        /// under the wow6432node path.
        /// </summary>
        /// <param name="hive">The registry hive in which to look for the key.</param>
        /// <param name="keyPath">The path to the registry key.</param>
        /// <param name="valueName">The name of the key value to query.</param>
        /// <returns>The value is return as a string</returns>
        string ReadRegKey64(RegistryHiveId hive, string keyPath, string valueName);

        /// <summary>
        /// Will open the provided sub key and return the registry key to the caller.
        /// 
        /// This is a wrapper function for opening a sub-key. This code checks for the 
        /// the existence of the hive id and then calls OpenSubKey(), returning 
        /// the resulting RegistryKey.
        /// </summary>
        /// <param name="name">The regkey hive and path to the sub key.</param>
        /// <returns></returns>
        RegistryKey OpenSubKeySafe(string name);

        /// <summary>
        /// Reads the name under the given key and hive as a string.
        /// </summary>
        string GetRegistryKey(RegistryKey registryKey, string hive, string name);

        /// <summary>
        /// Function opens and returns a registry value from the given hive id's path.
        /// </summary>
        /// <param name="hive">Registry hive to open.  See Microsoft.Win32.RegistryHive for options.</param>
        /// <param name="subKey">The path to open</param>
        /// <param name="name">The key to the value we want to retrieve.</param>
        /// <returns></returns>
        object GetRegistryValue(RegistryHiveId hive, string subKey, string name);

        /// <summary>
        /// Returns the value as a string.
        /// </summary>
        string GetStringRegistryValue(RegistryHiveId hive, string subKey, string name);

        /// <summary>
        /// Function will open the given registry key and write a value to the key.  If
        /// the key/subkey don't exist, then it will create it underneith the provided
        /// path.
        /// </summary>
        /// <param name="hive">The root hive to start searching under.</param>
        /// <param name="subKey">The path to the subkey.</param>
        /// <param name="name">The key name of the value to create/set.</param>
        /// <param name="val">The value to set.</param>
        /// <param name="valueKind">Registry kind of value.</param>
        void SetOrCreateRegistryValue(RegistryHiveId hive, string subKey, string name, object val,
            RegistryValueKind valueKind = RegistryValueKind.String);

        /// <summary>
        /// Writes an integer value named name under the hive path.
        /// </summary>
        void WriteIntRegKey(string hive, string name, int value);

        /// <summary>
        /// Determines if the registry value exists, else false.
        /// </summary>
        /// <param name="hive">Hive in which to look for the key value (needed for x64).</param>
        /// <param name="keyPath">Registry key path.</param>
        /// <param name="valueName">Value name we're reading.</param>
        /// <returns>true if value exists, false otherwise.</returns>
        bool RegistryValueExists(RegistryHiveId hive, string keyPath, string valueName);

        /// <summary>
        /// Deletes a registry value.
        /// </summary>
        /// <param name="hive">The registry hive to search in.</param>
        /// <param name="subKeyName">The registry path to the key.</param>
        /// <param name="valueName">The name of the registry value.</param>
        /// <returns>True if the delete was successful, false otherwise</returns>
        bool DeleteRegistryValue(RegistryHiveId hive, string subKeyName, string valueName);
    }
}
