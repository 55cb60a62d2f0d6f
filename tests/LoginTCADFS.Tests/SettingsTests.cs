/*
 * Tests the adapter's default wiring against the real registry and event log. The registry test
 * deletes the connector key, writes values as the installer does, and reads them back through
 * ConfigurationFactory. The finally block removes the key again, so a failed assertion leaves
 * nothing behind. Values that were never written come back as their defaults: a 60-minute limit
 * and the locale toggle on. The event log test sends entries to a new temporary store, so the
 * Application log holds only the two entries it writes.
 */
using LoginTC.ADFS;
using LoginTC.Util.Logger;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace LoginTCADFS.Tests {
    /// <summary>
    /// The adapter's default wiring: settings from the registry and messages to the event log.
    /// </summary>
    public class SettingsTests {

        /// <summary>
        /// This is the same key as Program's RegistryPath, relative to HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string SubKey = @"SOFTWARE\Lannomex\LoginTC AD FS Connector";

        [Fact]
        public void SettingsAreReadFromTheRegistry() {
            string key = @"HKEY_LOCAL_MACHINE\" + SubKey;
            // Passing false means a key that is absent is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(SubKey, false);
            Registry.SetValue(key, "API Host", "api.example.test");
            Registry.SetValue(key, "Application ID", "application");
            byte[] apiKey = ProtectedData.Protect(Encoding.ASCII.GetBytes("secret"), null, DataProtectionScope.LocalMachine);
            // The value is written as Binary because the reader casts it straight to a byte array
            // before unprotecting it.
            Registry.SetValue(key, "Application API Key", apiKey, RegistryValueKind.Binary);
            try {
                Configuration configuration = ConfigurationFactory.Make();
                Assert.Equal("api.example.test", configuration.ApiHost);
                Assert.Equal("application", configuration.ApplicationId);
                Assert.Equal("secret", configuration.ApiKey);
                Assert.Equal(60, configuration.TokenTimeLimitMins);
                Assert.True(configuration.LocaleToggleEnabled);

                // An integer 0 turns the toggle off, where the default was on.
                Registry.SetValue(key, "Locale Toggle Enabled", 0);
                Assert.False(ConfigurationFactory.Make().LocaleToggleEnabled);
            } finally {
                Registry.LocalMachine.DeleteSubKeyTree(SubKey, false);
            }
        }

        [Fact]
        public void EventLogLoggerWritesUnderItsSourceWithTheEntryType() {
            // Under Mono this variable keeps the event log in files under a new directory, so the
            // log starts empty and the order checks below hold.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Logger logger = new EventLogLogger("LoginTC Test");
            logger.Log("first", SeverityLevel.Information);
            logger.Log("second", SeverityLevel.Warning);

            EventLogEntry[] entries = new EventLog("Application").Entries.Cast<EventLogEntry>().ToArray();
            Assert.Equal(new[] { "first", "second" }, entries.Select(entry => entry.Message));
            Assert.Equal(new[] { "LoginTC Test", "LoginTC Test" }, entries.Select(entry => entry.Source));
            Assert.Equal(new[] { EventLogEntryType.Information, EventLogEntryType.Warning }, entries.Select(entry => entry.EntryType).ToArray());
        }
    }
}
