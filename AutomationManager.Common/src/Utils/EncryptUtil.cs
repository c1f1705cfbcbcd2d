using System;
using System.Security.Cryptography;
using System.Text;

namespace AutomationManager.Common.Utils
{
    /// <summary>
    /// The password that the agent passes to AMX is protected with the data protection API for the
    /// current user and sent as base64.
    /// </summary>
    public static class EncryptUtil
    {
        public static string DecryptAMXStart(string cipher, Encoding encoding)
        {
            return encoding.GetString(ProtectedData.Unprotect(Convert.FromBase64String(cipher), null, DataProtectionScope.CurrentUser));
        }
    }
}
