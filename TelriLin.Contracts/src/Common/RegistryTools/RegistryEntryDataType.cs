/*
 * Lists registry value kinds, with NotSet = 0 as the default. For NotSet,
 * RegistryEntry.ToFullString omits the type suffix.
 */
namespace TelriLin.Contracts.Common.RegistryTools
{
    public enum RegistryEntryDataType
    {
        NotSet = 0,
        None,           // RegistryValueKind.None
        String,         // RegistryValueKind.String
        Binary,         // RegistryValueKind.Binary
        DWord,          // RegistryValueKind.DWord
        QWord,          // RegistryValueKind.QWord
        MultiString,    // RegistryValueKind.MultiString
        ExpandableString, // RegistryValueKind.ExpandableString
    }
}
