/*
 * Provides reversible Base64 encoding of text and a routine that turns an int array into an ASCII
 * string.
 */
using System;
using System.Linq;
using System.Text;

namespace TelriLin.Common.Utility
{
    public static class EncryptionUtility
    {
        // Obfuscate
        public static string Obfuscate(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return data;
            }
            byte[] bytes = System.Text.Encoding.Default.GetBytes(data);
            return Convert.ToBase64String(bytes);
        }

        public static string Deobfuscate(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return data;
            }
            // Invalid Base64 makes FromBase64String throw FormatException.
            byte[] bytes = Convert.FromBase64String(data);
            return System.Text.Encoding.Default.GetString(bytes);
        }

        // key
        public static string GetKey(int[] key)
        {
            if (key == null)
            {
                return null;
            }
            if (key.Length == 0)
            {
                return string.Empty;
            }
            // Each int becomes four bytes, most significant first on little-endian hardware, e.g.
            // 0x41424344 gives ABCD; trailing whitespace is trimmed.
            var bytes = new byte[key.Length * 4];
            for (int i = 0; i < key.Length; i++)
            {
                Array.Copy(BitConverter.GetBytes(key[i]).Reverse().ToArray(), 0, bytes, i * 4, 4);
            }
            return Encoding.ASCII.GetString(bytes).TrimEnd();
        }
    }
}
