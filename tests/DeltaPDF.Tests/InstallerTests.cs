using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using InstallerCustomActions;
using Xunit;

namespace PridaLor.DeltaPDF.Tests
{
    /// <summary>
    /// The installer's shortcut action run through its Installer entry points, as the Windows
    /// Installer runs it. Mono has no shell folders, so the all-users desktop and start menu come
    /// out relative to the working folder: each test runs in a temporary one.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        readonly string previousFolder = Directory.GetCurrentDirectory();
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        static readonly string StartMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), @"Programs\CAD fx");
        static readonly string Target = Path.GetDirectoryName(typeof(ShortcutCustomAction).Assembly.Location) + @"\DeltaPDF.exe";

        public InstallerTests()
        {
            Directory.SetCurrentDirectory(folder);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(folder, true);
        }

        static ShortcutCustomAction Install(string edition, string allUsers = "1")
        {
            // The parameters are set one by one: Mono's InstallContext parser keeps the '/' in the
            // names and turns "1" into "true".
            var action = new ShortcutCustomAction { Context = new InstallContext() };
            action.Context.Parameters["assemblyPath"] = typeof(ShortcutCustomAction).Assembly.Location;
            action.Context.Parameters["OPT"] = edition;
            action.Context.Parameters["AllUsers"] = allUsers;
            action.Context.Parameters["UserSid"] = "S-1-5-21";

            var state = new Hashtable();
            action.Install(state);
            action.Commit(state);
            // Mono's Installer.Commit raises no Committed event; its installutil calls OnCommitted.
            typeof(Installer).GetMethod("OnCommitted", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(action, new object[] { state });
            return action;
        }

        [Fact]
        public void FreeViewerShortcutsGoOnTheDesktopAndStartMenuUntilUninstall()
        {
            var action = Install("FREE");

            string[] shortcuts = { Path.Combine(Desktop, "DeltaPDF Free Viewer.lnk"), Path.Combine(StartMenu, "DeltaPDF Free Viewer.lnk") };
            foreach (var shortcut in shortcuts)
            {
                Assert.Equal(new[] { "TargetPath=" + Target, "Arguments=--results", "Description=DeltaPDF Free Viewer" }, File.ReadAllLines(shortcut));
            }

            action.Uninstall(new Hashtable());
            Assert.DoesNotContain(shortcuts, File.Exists);
        }

        [Fact]
        public void APerUserInstallWithoutTheUsersHiveUsesTheInstallingAccountsDesktop()
        {
            // Mono reads the desktop folder from XDG_DESKTOP_DIR; the SID has no hive here.
            var desktop = Directory.CreateDirectory(Path.Combine(folder, "Desktop")).FullName;
            var previous = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            try
            {
                var action = Install("FREE", "0");
                var shortcut = Path.Combine(desktop, "DeltaPDF Free Viewer.lnk");
                Assert.Equal("Description=DeltaPDF Free Viewer", File.ReadAllLines(shortcut)[2]);

                action.Uninstall(new Hashtable());
                Assert.False(File.Exists(shortcut));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", previous);
            }
        }

        [Fact]
        public void FullInstallationShortcutHasNoArguments()
        {
            Install("full");

            Assert.Equal(new[] { "TargetPath=" + Target, "Arguments=", "Description=Full Installation" }, File.ReadAllLines(Path.Combine(Desktop, "DeltaPDF.lnk")));
            Assert.True(File.Exists(Path.Combine(StartMenu, "DeltaPDF.lnk")));
        }
    }
}
