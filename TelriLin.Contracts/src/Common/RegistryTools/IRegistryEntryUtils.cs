using System.Collections.Generic;

namespace TelriLin.Contracts.Common.RegistryTools
{
    /// <summary>
    /// Registry operations on RegistryEntry descriptions.
    /// </summary>
    public interface IRegistryEntryUtils
    {
        object GetData(RegistryEntry entry);


        /// <summary>
        ///     Read registry key/value and set data in RegistryEntry object
        /// </summary>
        /// <param name="entry">RegistryEntry object</param>
        /// <param name="force32BitView">
        ///     true(default) for Monitor - Always reads Registry in 32-bit view in 32-bit OS.
        ///     False - Reads entry in 32 or 64 bit view depending in OS
        /// </param>
        /// <returns></returns>
        object GetData(RegistryEntry entry, bool force32BitView);

        /// <summary>
        /// The overloads without a flag are meant to differ from the full one only in the defaults
        /// they pass.
        /// </summary>
        void SetData(RegistryEntry entry, object data);
        void SetData(RegistryEntry entry, object data, bool createSubKeyIfNotExists);
        void SetData(RegistryEntry entry, object data, bool createSubKeyIfNotExists, bool force32BitView);

        /// <summary>
        ///     Checks wether registry key/value exists
        /// </summary>
        /// <param name="entry">registry key</param>
        /// <returns>true if value exists</returns>
        bool ValueExists(RegistryEntry entry);


        /// <summary>
        /// Same check, with a choice of registry view.
        /// </summary>
        bool ValueExists(RegistryEntry entry, bool force32BitView);


        /// <summary>
        ///     Delete specified value in specified registry key in specified hive
        /// </summary>
        /// <param name="entry">registry key to delete</param>
        void DeleteValue(RegistryEntry entry);

        void DeleteValue(RegistryEntry entry, bool force32BitView);
        void CreateSubKey(RegistryEntry entry);
        void CreateSubKey(RegistryEntry entry, bool force32BitView);
        /// <summary>
        /// Returns whether the tree was deleted.
        /// </summary>
        bool DeleteSubKeyTree(RegistryEntry entry);

        bool DeleteSubKeyTree(RegistryEntry entry, bool force32BitView);


        /// <summary>
        ///     Checks wether registry key exists
        /// </summary>
        /// <param name="entry">registry key</param>
        /// <returns>true if registry key exists</returns>
        bool SubKeyExists(RegistryEntry entry);


        bool SubKeyExists(RegistryEntry entry, bool force32BitView);


        /// <summary>
        ///     Get subkeys of key specified in RegistryEntry object
        /// </summary>
        /// <param name="entry">RegistryEntry object</param>
        /// <returns>List of subkeys</returns>
        List<string> GetSubKeyNames(RegistryEntry entry);


        /// <summary>
        ///     Get subkeys of key specified in RegistryEntry object
        /// </summary>
        /// <param name="entry">RegistryEntry object</param>
        /// <param name="force32BitView">
        ///     true(default) for Monitor - Always reads Registry in 32-bit view in 32-bit OS.
        ///     False - Reads entry in 32 or 64 bit view depending in OS
        /// </param>
        /// <returns>List of subkeys</returns>
        List<string> GetSubKeyNames(RegistryEntry entry, bool force32BitView);


        /// <summary>
        ///     Get value names of key specified in RegistryEntry object
        /// </summary>
        /// <param name="entry">RegistryEntry object</param>
        /// <returns>List of value names</returns>
        List<string> GetValueNames(RegistryEntry entry);


        /// <summary>
        ///     Get value names of key specified in RegistryEntry object
        /// </summary>
        /// <param name="entry">RegistryEntry object</param>
        /// <param name="force32BitView">
        ///     true(default) for Monitor - Always reads Registry in 32-bit view in 32-bit OS.
        ///     False - Reads entry in 32 or 64 bit view depending in OS
        /// </param>
        /// <returns>List of value names</returns>
        List<string> GetValueNames(RegistryEntry entry, bool force32BitView);
    }
}
