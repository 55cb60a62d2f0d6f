/*
 * Builds a Configuration from values under one fixed local-machine registry key. The token
 * lifetime is not read from the registry; it is the constant 60 minutes.
 */
using System;
using System.Text;
using LoginTC.Util;

namespace LoginTC.ADFS {
    public static class ConfigurationFactory {

        private const string RegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Lannomex\LoginTC AD FS Connector";
        private const string LogSource = "LoginTC AD FS Connector";
        private const int TokenTimeLimitMins = 60;

        public static Configuration Make() {

            string apiHost = Util.Util.GetRegistryValue<string>(RegistryPath, "API Host", null);
            string applicationId = Util.Util.GetRegistryValue<string>(RegistryPath, "Application ID", null);
            // The API key is fetched through the protected-value helper, and the bytes it returns
            // are read as ASCII text.
            string apiKey = Encoding.ASCII.GetString(Util.Util.GetProtectedRegistryValue(RegistryPath, "Application API Key"));
            // The flag is stored as an integer, and 1 is passed as the default argument.
            // Convert.ToBoolean maps 0 to false and any other integer to true.
            bool localeToggleEnabled = Convert.ToBoolean(Util.Util.GetRegistryValue<int>(RegistryPath, "Locale Toggle Enabled", 1));

            return new Configuration(apiHost, apiKey, applicationId, TokenTimeLimitMins, localeToggleEnabled);
        }
    }
}
