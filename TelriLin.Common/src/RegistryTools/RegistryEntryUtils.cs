/*
 * Reads and writes Windows registry values and subkeys described by a RegistryEntry, which gives a
 * hive name, a subkey path, a value name and a data type. Each public operation opens a base key
 * for the entry's hive through GetBaseKey, opens the subkey, acts on it and closes the base key.
 * The shorter overloads pass false for the flags they omit. Hive names are looked up in a static
 * dictionary built once by the static constructor, and an unknown name falls back to HKLM. Most
 * failures are logged and turned into null, false, an empty list or no action. SubKeyExists and
 * DeleteSubKeyTree swallow them without logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelriLin.Contracts.Common.RegistryTools;
using TelriLin.Contracts.Logging;
using Microsoft.Win32;

namespace TelriLin.Common.RegistryTools
{
    public class RegistryEntryUtils : IRegistryEntryUtils
    {
        /// <summary>
        /// Static and filled once by the static constructor, then only read, so every instance
        /// shares it.
        /// </summary>
        private static Dictionary<string, RegistryHive> _hiveList;
        private readonly IMspLog _logger;

        static RegistryEntryUtils()
        {
            InitializeHiveList();
        }

        public RegistryEntryUtils(IMspLog logger)
        {
            _logger = logger;
        }

        public object GetData(RegistryEntry entry)
        {
            return GetData(entry, false);
        }

        /// <summary>
        /// Returns null in four cases: the subkey or value is missing, DataType is the enum's zero
        /// value, or an error occurs (this one is logged). With DWord, a stored 5 comes back as int
        /// 5; with String, a stored int 5 comes back as "5".
        /// </summary>
        public object GetData(RegistryEntry entry, bool force32BitView)
        {
            object returnValue = null;
            try
            {
                using (RegistryKey baseKey = GetBaseKey(entry, force32BitView))
                using (RegistryKey subKey = baseKey.OpenSubKey(entry.SubKey))
                {
                    // OpenSubKey returns null for a missing path, and ?. turns that into a null
                    // value instead of an exception.
                    var value = subKey?.GetValue(entry.Value);
                    if (value != null && entry.DataType != default(RegistryEntryDataType))
                    {
                        // Conversion to string[] or byte[] succeeds only when the stored value
                        // already has that exact type, because arrays aren't IConvertible. Any
                        // other stored type throws and ends in the catch.
                        returnValue = Convert.ChangeType(value, MapRegistryEntryDataType(entry));
                    }
                    baseKey.Close();
                }
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("RegistryEntryUtils.GetValue => error getting key value [{0}]. {1}", entry, e.ToString());
                return null;
            }
            return returnValue;
        }

        public void SetData(RegistryEntry entry, object data)
        {
            SetData(entry, data, false);
        }

        /// <summary>
        /// Without createSubKeyIfNotExists, a missing subkey makes the write a silent no-op: subKey
        /// stays null and ?. skips SetValue.
        /// </summary>
        public void SetData(RegistryEntry entry, object data, bool createSubKeyIfNotExists)
        {
            SetData(entry, data, createSubKeyIfNotExists, false);
        }

        public void SetData(RegistryEntry entry, object data, bool createSubKeyIfNotExists, bool force32BitView)
        {
            try
            {
                using (RegistryKey baseKey = GetBaseKey(entry, force32BitView))
                {
                    // Opened writable; a read-only handle would make SetValue throw.
                    RegistryKey subKey = baseKey.OpenSubKey(entry.SubKey, true);
                    if (subKey == null && createSubKeyIfNotExists)
                    {
                        // CreateSubKey creates every missing level of the path and returns a
                        // writable key.
                        subKey = baseKey.CreateSubKey(entry.SubKey);
                    }
                    // using accepts a null variable and skips Dispose in that case.
                    using (subKey)
                    {
                        // The value kind comes from entry.DataType. Data that can't be stored as
                        // that kind makes SetValue throw, and the error is only logged.
                        subKey?.SetValue(entry.Value, data, GetRegistryValueKind(entry));
                    }
                    baseKey.Close();
                }
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("RegistryEntryUtils.SetData => error setting key value [{0}] [{1}]. {2}", entry, data, e.ToString());
            }
        }

        public bool ValueExists(RegistryEntry entry)
        {
            return ValueExists(entry, false);
        }

        public bool ValueExists(RegistryEntry entry, bool force32BitView)
        {
            bool returnValue;
            try
            {
                using (RegistryKey baseKey = GetBaseKey(entry, force32BitView))
                {
                    // A missing subkey short-circuits to null, which reads as false.
                    returnValue = baseKey.OpenSubKey(entry.SubKey)?.GetValue(entry.Value) != null;
                    baseKey.Close();
                }
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("RegistryValueExists.ValueExists => error getting key value [{0}]. {1}", entry, e.ToString());
                return false;
            }
            return returnValue;
        }

        public void DeleteValue(RegistryEntry entry)
        {
            DeleteValue(entry, false);
        }

        public void DeleteValue(RegistryEntry entry, bool force32BitView)
        {
            try
            {
                // The check keeps a missing value from reaching DeleteValue, whose single-argument
                // form throws in that case.
                if (!ValueExists(entry, force32BitView))
                    return;
                using (RegistryKey baseKey = GetBaseKey(entry, force32BitView))
                {
                    RegistryKey subKey = baseKey.OpenSubKey(entry.SubKey, true);
                    subKey?.DeleteValue(entry.Value);
                    baseKey.Close();
                }
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("RegistryValueExists.DeleteValue => error deleting value [{0}]. {1}", entry, e.ToString());
            }
        }

        public void CreateSubKey(RegistryEntry entry)
        {
            CreateSubKey(entry, false);
        }

        public void CreateSubKey(RegistryEntry entry, bool force32BitView)
        {
            try
            {
                // The check is on the value, not the subkey. When the subkey exists but the value
                // does not, CreateSubKey still runs and just opens the existing key.
                if (!ValueExists(entry, force32BitView))
                {
                    using (RegistryKey baseKey = GetBaseKey(entry, force32BitView))
                    {
                        baseKey.CreateSubKey(entry.SubKey);
                        baseKey.Close();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("RegistryValueExists.CreateSubKey => error creating subKey [{0}]. {1}", entry, e.ToString());
            }
        }

        public bool DeleteSubKeyTree(RegistryEntry entry)
        {
            return DeleteSubKeyTree(entry, false);
        }

        /// <summary>
        /// Returns true both when the tree was deleted and when the subkey was already absent. It
        /// returns false only on an exception, which is not logged.
        /// </summary>
        public bool DeleteSubKeyTree(RegistryEntry entry, bool force32BitView)
        {
            bool returnValue = true;
            try
            {
                using (RegistryKey baseKey = GetBaseKey(entry, force32BitView))
                {
                    var key = baseKey.OpenSubKey(entry.SubKey);
                    if (key != null)
                    {
                        // The probe handle is closed before the tree is deleted, so no handle
                        // opened by this method stays on that key.
                        key.Close();
                        baseKey.DeleteSubKeyTree(entry.SubKey);
                    }
                    baseKey.Close();
                }
            }
            catch
            {
                returnValue = false;
            }
            return returnValue;
        }

        public bool SubKeyExists(RegistryEntry entry)
        {
            return SubKeyExists(entry, false);
        }

        /// <summary>
        /// Any exception, such as access denied, reports false, the same answer as "absent".
        /// </summary>
        public bool SubKeyExists(RegistryEntry entry, bool force32BitView)
        {
            bool returnValue;
            try
            {
                using (RegistryKey baseKey = GetBaseKey(entry, force32BitView))
                {
                    returnValue = baseKey.OpenSubKey(entry.SubKey) != null;
                    baseKey.Close();
                }
            }
            catch
            {
                returnValue = false;
            }
            return returnValue;
        }

        public List<string> GetSubKeyNames(RegistryEntry entry)
        {
            return GetSubKeyNames(entry, false);
        }

        /// <summary>
        /// Lists direct children only, not the whole tree. A missing subkey and an error both give
        /// an empty list.
        /// </summary>
        public List<string> GetSubKeyNames(RegistryEntry entry, bool force32BitView)
        {
            List<string> returnValue;
            try
            {
                using (RegistryKey baseKey = GetBaseKey(entry, force32BitView))
                {
                    var subKey = baseKey.OpenSubKey(entry.SubKey);
                    returnValue = subKey != null ? subKey.GetSubKeyNames().ToList() : new List<string>();
                    baseKey.Close();
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("RegistryEntryUtils.GetSubKeyNames => error getting subKey names [{0}] {1}", entry, e));
                returnValue = new List<string>();
            }
            return returnValue;
        }

        public List<string> GetValueNames(RegistryEntry entry)
        {
            return GetValueNames(entry, false);
        }

        /// <summary>
        /// A set unnamed default value appears as "" in the result.
        /// </summary>
        public List<string> GetValueNames(RegistryEntry entry, bool force32BitView)
        {
            List<string> returnValue;
            try
            {
                using (RegistryKey baseKey = GetBaseKey(entry, force32BitView))
                {
                    var subKey = baseKey.OpenSubKey(entry.SubKey);
                    returnValue = subKey != null ? subKey.GetValueNames().ToList() : new List<string>();
                    baseKey.Close();
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("RegistryEntryUtils.GetValues => error getting subKey values [{0}] {1}", entry, e));
                returnValue = new List<string>();
            }
            return returnValue;
        }

        private RegistryKey GetBaseKey(RegistryEntry entry, bool force32BitView)
        {
            // When force32BitView is set, the 32-bit view is used whatever the bitness of the
            // process.
            if (force32BitView)
            {
                return RegistryKey.OpenBaseKey(GetHive(entry), RegistryView.Registry32);
            }
            // On a 64-bit OS the 64-bit view is used even from a 32-bit process, so paths are not
            // redirected under Wow6432Node. A 32-bit OS has only the 32-bit view.
            var registryView = System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            return RegistryKey.OpenBaseKey(GetHive(entry), registryView); 
        }

        private Type MapRegistryEntryDataType(RegistryEntry entry)
        {

            // GetValue has already expanded %VAR% references in ExpandableString data, so it reads
            // back as a plain string.
            switch (entry.DataType)
            {
                case RegistryEntryDataType.None:
                case RegistryEntryDataType.String:
                case RegistryEntryDataType.ExpandableString:
                    return typeof(string);
                case RegistryEntryDataType.MultiString:
                    return typeof(string[]);
                case RegistryEntryDataType.DWord:
                    return typeof(int);
                case RegistryEntryDataType.QWord:
                    return typeof(long);
                case RegistryEntryDataType.Binary:
                    return typeof(byte[]);
                default:
                    // Any other enum value throws. Inside GetData the catch logs it and returns
                    // null.
                    throw new NotImplementedException(string.Format("MapRegistryEntryDataType => unexpected value [{0}]", entry.DataType));
            }
        }

        private static void InitializeHiveList()
        {
            // Keys are the root keys' Name values, for example "HKEY_LOCAL_MACHINE", so
            // entry.GetHiveName() must match that long form exactly. The default comparer is
            // case-sensitive.
            _hiveList = new Dictionary<string, RegistryHive>
            {
                {Microsoft.Win32.Registry.LocalMachine.Name, RegistryHive.LocalMachine},
                {Microsoft.Win32.Registry.CurrentUser.Name, RegistryHive.CurrentUser},
                {Microsoft.Win32.Registry.CurrentConfig.Name, RegistryHive.CurrentConfig},
                {Microsoft.Win32.Registry.ClassesRoot.Name, RegistryHive.ClassesRoot},
                {Microsoft.Win32.Registry.Users.Name, RegistryHive.Users}
            };
        }

        private RegistryHive GetHive(RegistryEntry entry)
        {
            RegistryHive returnValue;
            // An unmatched name is logged and replaced by LocalMachine, so the operation goes on
            // against HKLM instead of failing.
            if (!_hiveList.TryGetValue(entry.GetHiveName(), out returnValue))
            {
                _logger.ErrorFormat("RegistryEntryUtils.GetHive => unknown registry hive [{0}] for subKey [{1}]. Using HKLM instead.", entry.Hive, entry.SubKey);
                returnValue = RegistryHive.LocalMachine;
            }
            return returnValue;
        }

        private RegistryValueKind GetRegistryValueKind(RegistryEntry entry)
        {
            // Unlike MapRegistryEntryDataType, None maps to its own kind here. An unknown value
            // throws, and SetData logs it.
            switch (entry.DataType)
            {
                case RegistryEntryDataType.String:
                    return RegistryValueKind.String;
                case RegistryEntryDataType.DWord:
                    return RegistryValueKind.DWord;
                case RegistryEntryDataType.QWord:
                    return RegistryValueKind.QWord;
                case RegistryEntryDataType.Binary:
                    return RegistryValueKind.Binary;
                case RegistryEntryDataType.MultiString:
                    return RegistryValueKind.MultiString;
                case RegistryEntryDataType.ExpandableString:
                    return RegistryValueKind.ExpandString;
                case RegistryEntryDataType.None:
                    return RegistryValueKind.None;
                default:
                    throw new NotImplementedException(string.Format("GetRegistryValueKind => unexpected value [{0}]", entry.DataType));
            }
        }
    }
}
