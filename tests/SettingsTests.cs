/*
 * Checks that the parameterless Operations constructor takes its connection string, encryption
 * switch, key and validation flag from appSettings, and that missing keys throw fixed messages.
 * Configure rewrites this process's own config file and refreshes the section, so each constructor
 * call sees the keys most recently written.
 */
using System;
using System.Configuration;
using Xunit;

namespace CaltaRix.Framework.Data.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ParameterlessConstructorReadsTheAppConfig()
        {
            Configure("DbConnection", "Data Source=127.0.0.1,1", "AllowEncryption", "true", "EncryptionKey", "config key", "AutoValidation", "true");
            Operations operations = new Operations();
            // The property keeps the name ConnectionStirng as it stands, and it echoes the
            // DbConnection value.
            Assert.Equal("Data Source=127.0.0.1,1", operations.ConnectionStirng);
            Assert.True(operations.AllowEncryption);
            Assert.Equal("config key", operations.EncryptionKey);
            Assert.True(operations.AutoValidat);
        }

        [Fact]
        public void MissingSettingsThrowTheirMessages()
        {
            Configure("AllowEncryption", "true");
            // Only AllowEncryption is present here, and the DbConnection message is the one
            // expected.
            Assert.Equal("Your Configuration File do not have DbConnection setting in the App setting", Assert.Throws<Exception>(() => new Operations()).Message);
            Configure("DbConnection", "Data Source=127.0.0.1,1", "AllowEncryption", "true");
            // With a connection string present and encryption allowed, a missing EncryptionKey
            // throws its own message.
            Assert.Equal("Your Configuration File do not have EncryptionKey in the App setting", Assert.Throws<Exception>(() => new Operations()).Message);
        }

        /// <summary>Writes the app settings into this process's own config file, as a caller's app.config holds them.</summary>
        private static void Configure(params string[] keysAndValues)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Clearing first drops keys from an earlier call, so the DbConnection written by the
            // other test cannot hide the missing-key case.
            config.AppSettings.Settings.Clear();
            // The arguments are read as pairs, key at even index and value after it, so an odd
            // count would index past the end.
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                config.AppSettings.Settings.Add(keysAndValues[i], keysAndValues[i + 1]);
            }
            config.Save();
            // Without the refresh, ConfigurationManager would keep returning the cached
            // appSettings from before Save.
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
