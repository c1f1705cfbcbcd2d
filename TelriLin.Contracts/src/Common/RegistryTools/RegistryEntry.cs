/*
 * Describes one registry location and, optionally, one value under it: hive, subkey path, value
 * name, data, data kind and an Exists flag. The constructors chain so that each one adds one field
 * to the previous overload. ToString and ToFullString build backslash-joined paths, turning the
 * hive into its HKEY_ name through GetHiveName.
 */
using System;
using System.Linq;

namespace TelriLin.Contracts.Common.RegistryTools
{
    /// <summary>
    ///class to collect Registry properties and values
    ///
    /// used to share Registry Values between NetFx and .Net Core
    ///
    /// this class encapsulates properties of RegistryKey class from NetFx
    ///
    /// </summary>
    /// <remarks>
    ///
    /// this class is hand-created for general Registry values exchange
    /// this class does not encapsulate RegistrySecurity properties
    ///
    /// main usages:
    ///
    /// (1) store metadata for Registry Entry
    /// (2) write or delete Registry Entry into Registry
    ///
    /// </remarks>
    public class RegistryEntry
    {
        public RegistryEntry()
        {
        }

        public RegistryEntry(RegistryEntryHive hive, string subKey)
        {
            Hive = hive;
            SubKey = subKey;
        }

        /// <summary>
        /// Giving a value name sets DataType to String; the next overload then replaces it with the
        /// given type.
        /// </summary>
        public RegistryEntry(RegistryEntryHive hive, string subKey, string value)
            : this(hive, subKey)
        {
            Value = value;
            DataType = RegistryEntryDataType.String;
        }

        public RegistryEntry(RegistryEntryHive hive, string subKey, string value, RegistryEntryDataType dataType)
            : this(hive, subKey, value)
        {
            DataType = dataType;
        }

        public RegistryEntry(RegistryEntryHive hive, string subKey, string value, object data, RegistryEntryDataType dataType)
            : this(hive, subKey, value, dataType)
        {
            Data = data;
        }

        public RegistryEntryHive Hive        { get; set; }
        public string            SubKey      { get; set; }
        public string            Value       { get; set; }
        public object            Data        { get; set; }
        public RegistryEntryDataType  DataType    { get; set; }
        public bool              Exists      { get; set; }


        /// <summary>
        /// The parameterless constructor leaves Hive at NotSet, and for that value GetHiveName
        /// throws NotImplementedException, so this throws too.
        /// </summary>
        public override string ToString()
        {
            return GetHiveName()+"\\"+SubKey+"\\"+Value;
        }

        /// <summary>
        /// Appends Data as a fourth segment only when it is not null, then adds a |[type=...]
        /// suffix for any DataType other than NotSet. Example: LocalMachine, Software\X, Ver, data
        /// 3, DWord gives HKEY_LOCAL_MACHINE\Software\X\Ver\3|[type=DWord].
        /// </summary>
        public string ToFullString()
        {
            string s=(Data == null
                          ? GetHiveName() + "\\" + SubKey + "\\" + Value
                          : string.Format("{0}\\{1}\\{2}\\{3}", GetHiveName(), SubKey, Value, Data)
                     );
            switch (DataType)
            {
                case RegistryEntryDataType.NotSet:
                    break;

                default:
                    s+=string.Format("|[type={0}]", DataType);
                    break;
            }

            return s;
        }

        /// <summary>
        /// NotSet and any value outside the enum throw NotImplementedException.
        /// </summary>
        public string GetHiveName()
        {
            switch (Hive)
            {
                case RegistryEntryHive.Null:
                    return "HKEY_NULL";

                case RegistryEntryHive.ClassesRoot:
                    return "HKEY_CLASSES_ROOT";

                case RegistryEntryHive.CurrentConfig:
                    return "HKEY_CURRENT_CONFIG";

                case RegistryEntryHive.CurrentUser:
                    return "HKEY_CURRENT_USER";

                case RegistryEntryHive.LocalMachine:
                    return "HKEY_LOCAL_MACHINE";

                case RegistryEntryHive.Users:
                    return "HKEY_USERS";

                default:
                    throw new NotImplementedException(string.Format("ToName => Unexpected registry hive '{0}'", Hive));
            }
        }
    }
}
