/*
 * Lists registry root hives. NotSet = 0 is the default, and RegistryEntry.GetHiveName throws for
 * it.
 */
namespace TelriLin.Contracts.Common.RegistryTools
{
    public enum RegistryEntryHive
    {
        NotSet=0,
        Null,           // "HKEY_NULL",
        LocalMachine,   // "HKEY_LOCAL_MACHINE"
        CurrentUser,    // "HKEY_CURRENT_USER"
        CurrentConfig,  // "HKEY_CURRENT_CONFIG"
        ClassesRoot,    // "HKEY_CLASSES_ROOT"
        Users,          // "HKEY_USERS",
    }
}
