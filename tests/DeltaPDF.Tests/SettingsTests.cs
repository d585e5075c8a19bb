/*
 * Runs GlobalSettings against a temporary configuration folder and a network descriptor placed
 * beside the test assembly. Typed values round-trip through the INI, missing keys give their
 * defaults, and a network INI named by the descriptor takes the shared reads and writes while the
 * local INI keeps the rest. Each test writes its files before constructing GlobalSettings. Dispose
 * deletes the descriptor so that it cannot steer later tests, and restores the variable.
 */
using System;
using System.IO;
using PridaLor.DeltaPDF.Settings;
using Xunit;

namespace PridaLor.DeltaPDF.Tests
{
    /// <summary>
    /// GlobalSettings over IniReader, with ApplicationData (XDG_CONFIG_HOME under Mono) pointed at
    /// a temporary folder.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// The descriptor sits beside the test assembly, not in the temporary folder, so every test
        /// sees it; File.Delete does not throw when it is absent.
        /// </summary>
        readonly string descriptor = Path.Combine(Path.GetDirectoryName(typeof(SettingsTests).Assembly.Location), "deltapdf-network.xml");
        /// <summary>
        /// This is read in a field initializer, before the constructor redirects the variable.
        /// </summary>
        readonly string appdata = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public SettingsTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }

        public void Dispose()
        {
            File.Delete(descriptor);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appdata);
        }

        [Fact]
        public void ValuesWrittenAreReadBackByANewInstance()
        {
            var settings = new GlobalSettings();
            settings.PutInt("General", "Int", 42, false);
            // 1L << 40 is 1099511627776, beyond the int range, so the long must survive storage
            // untruncated.
            settings.PutLong("General", "Long", 1L << 40, false);
            // The value contains '=', so the INI line must not split at the value's own equals
            // sign.
            settings.PutString("Other", "String", "a=b", false);
            settings.PutBool("General", "Bool", true, false);
            settings.PutDouble("General", "Double", 0.25, false);
            // 0, 15 and 255 cover zero, a single hex digit and the largest byte.
            settings.PutBytes("General", "Bytes", new byte[] { 0, 15, 255 }, false);

            // A second instance can only see these values if they reached the INI file on disk.
            var again = new GlobalSettings();
            Assert.Equal(42, again.GetInt("General", "Int", 0, false));
            Assert.Equal(1L << 40, again.GetLong("General", "Long", 0, false));
            Assert.Equal("a=b", again.GetString("Other", "String", "", false));
            Assert.True(again.GetBool("General", "Bool", false, false));
            Assert.Equal(0.25, again.GetDouble("General", "Double", 0, false));
            Assert.Equal(new byte[] { 0, 15, 255 }, again.GetBytes("General", "Bytes", null, false));
            Assert.True(File.Exists(Path.Combine(folder, "PridaLor", "DeltaPDF.ini")));
        }

        [Fact]
        public void MissingKeysGiveTheirDefaults()
        {
            var settings = new GlobalSettings();
            settings.PutInt("General", "Int", 42, false);
            // A key that exists in another section still gives the default.
            Assert.Equal(7, settings.GetInt("Other", "Int", 7, false));
            Assert.Equal(7, settings.GetInt("General", "Missing", 7, false));
            Assert.Equal("x", settings.GetString("General", "Missing", "x", false));
            Assert.Equal(new byte[] { 1 }, settings.GetBytes("General", "Missing", new byte[] { 1 }, false));
        }

        [Fact]
        public void AWritableNetworkIniTakesReadsAndWritesAndOverridesWin()
        {
            var network = Directory.CreateDirectory(Path.Combine(folder, "network")).FullName;
            var networkini = Path.Combine(network, "DeltaPDF.ini");
            File.WriteAllText(networkini, "[General]\nShared=5\n");
            // The descriptor's location names the folder that holds the network DeltaPDF.ini.
            File.WriteAllText(descriptor, "<location>" + network + "</location>");

            var settings = new GlobalSettings();
            Assert.True(settings.IsNetworkIni);
            Assert.True(settings.IsNetworkWriteable);
            Assert.Equal(5, settings.GetInt("General", "Shared", 0, false));
            // With the last argument true the read skips the network INI, and the local one has no
            // Shared, so 0 comes back.
            Assert.Equal(0, settings.GetInt("General", "Shared", 0, true));

            settings.PutInt("General", "Written", 6, false);
            settings.PutInt("General", "Mine", 7, true);
            var reader = new IniReader(networkini);
            Assert.Equal(6, reader.ReadInteger("General", "Written", 0));
            Assert.Equal(0, reader.ReadInteger("General", "Mine", 0));
            // An empty read shows that the write check left no WriteTest value in the network
            // file.
            Assert.Equal("", reader.ReadString("General", "WriteTest"));

            var overrides = new OverrideSettings(settings);
            // The override wins over the network's 5 without writing anything.
            overrides.Override("General", "Shared", 9);
            Assert.Equal(9, overrides.GetInt("General", "Shared", 0, false));
        }

        [Fact]
        public void WithAReadOnlyNetworkIniSavedValuesAreReadBackFromTheLocalIni()
        {
            var network = Directory.CreateDirectory(Path.Combine(folder, "network")).FullName;
            File.WriteAllText(Path.Combine(network, "DeltaPDF.ini"), "[General]\nShared=5\n");
            File.WriteAllText(descriptor, "<location>" + network + "</location>");
            var settings = new GlobalSettings();
            // Root writes through a read-only file, so the write test's outcome is set here.
            typeof(GlobalSettings).GetProperty("IsNetworkWriteable").SetValue(settings, false);

            settings.PutInt("General", "Mine", 7, false);
            // Mine exists only locally and reads back 7; Shared is written locally as 6, but the
            // read still returns the network's 5.
            settings.PutInt("General", "Shared", 6, false);
            Assert.Equal(7, settings.GetInt("General", "Mine", 0, false));
            Assert.Equal(5, settings.GetInt("General", "Shared", 0, false));
        }

        [Fact]
        public void WithoutItsIniTheNetworkDescriptorIsIgnored()
        {
            // The named folder does not exist, so there is no network INI to use.
            File.WriteAllText(descriptor, "<location>" + Path.Combine(folder, "absent") + "</location>");
            var settings = new GlobalSettings();
            Assert.False(settings.IsNetworkIni);
            settings.PutInt("General", "Int", 3, false);
            // A fresh instance reads the 3 back from the local INI.
            Assert.Equal(3, new GlobalSettings().GetInt("General", "Int", 0, false));
        }
    }
}
