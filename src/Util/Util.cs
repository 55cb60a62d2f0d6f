using Microsoft.Win32;
using System.Security.Cryptography;

namespace LoginTC.Util {
    public static class Util {
        /// <summary>
        /// The registry value, or the default where the key or the value is missing.
        /// </summary>
        public static T GetRegistryValue<T>(string keyPath, string valueName, T defaultValue) {
            object value = Registry.GetValue(keyPath, valueName, defaultValue);
            return value == null ? defaultValue : (T) value;
        }

        /// <summary>
        /// A binary registry value protected with DPAPI in machine scope, unprotected.
        /// </summary>
        public static byte[] GetProtectedRegistryValue(string keyPath, string valueName) {
            byte[] protectedValue = (byte[]) Registry.GetValue(keyPath, valueName, null);
            return ProtectedData.Unprotect(protectedValue, null, DataProtectionScope.LocalMachine);
        }
    }
}
