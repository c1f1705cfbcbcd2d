/*
 * Exposes the root key names that Microsoft.Win32.Registry reports, and maps a hive name string to
 * its RegistryHiveId.
 */
using System;
using Microsoft.Win32;
using TelriLin.Contracts.Common.Utility;

namespace TelriLin.Contracts.Common.RegistryTools
{
    public static class RegistryHives
    {
        /// <summary>
        /// These are read once, when the class is first used, from the Registry root keys.
        /// </summary>
        public static readonly string LocalMachineHive = Registry.LocalMachine.Name;
        public static readonly string CurrentUserHive = Registry.CurrentUser.Name;
        public static readonly string ClassesRootHive = Registry.ClassesRoot.Name;
        public static readonly string CurrentConfigHive = Registry.CurrentConfig.Name;
        public static readonly string UsersHive = Registry.Users.Name;

        /// <summary>
        /// Matching is exact and case-sensitive, and only the local machine and current user hives
        /// accept the short forms HKLM and HKCU. Any other string, null included, reaches the
        /// default branch and throws NotImplementedException.
        /// </summary>
        public static RegistryHiveId GetHiveId(string hiveStr)
        {
            switch (hiveStr)
            {
                case "HKEY_NULL":
                    return RegistryHiveId.HKEY_NULL;
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    return RegistryHiveId.HKEY_LOCAL_MACHINE;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    return RegistryHiveId.HKEY_CURRENT_USER;
                case "HKEY_CLASSES_ROOT":
                    return RegistryHiveId.HKEY_CLASSES_ROOT;
                case "HKEY_USERS":
                    return RegistryHiveId.HKEY_USERS;
                case "HKEY_CURRENT_CONFIG":
                    return RegistryHiveId.HKEY_CURRENT_CONFIG;
                default:
                    throw new NotImplementedException("GetHiveId => Unknown hive ["+ hiveStr+"]");
            }
        }
    }
}
