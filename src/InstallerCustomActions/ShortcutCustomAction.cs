/*
 * Installer custom action that creates shortcuts to the installed executable on the desktop and in
 * a Start menu subfolder once the install is committed, and deletes them on uninstall. The
 * Committed handler reads the context parameters OPT, AllUsers, assemblyPath and UserSid. It picks
 * a link name, arguments and description for the chosen edition and passes them to two helpers.
 * Each helper resolves a folder, and both share one link-writing method. The per-user desktop is
 * looked up in the registry hive of the given SID. Uninstall removes every link name either
 * edition could have made, then refreshes the shell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Runtime.InteropServices;
using IWshRuntimeLibrary;

namespace InstallerCustomActions
{
    public static class Helpers
    {
        [DllImport("shell32.dll")]
        private static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Sends the shell a change notification with no specific item, so icons update after links
        /// are deleted; any exception from the call is ignored, so it never stops the uninstall.
        /// </summary>
        public static void RefreshDesktop()
        {
            try
            {
                SHChangeNotify(0x8000000, 0x1000, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception) {}
        }
    }

    [RunInstaller(true)]
    public class ShortcutCustomAction : Installer
    {
        public ShortcutCustomAction()
        {
            // Shortcuts are made only after commit, so an install that is rolled back leaves none
            // behind.
            this.Committed += ShortcutCustomAction_Committed;
        }

        private void ShortcutCustomAction_Committed(object sender, InstallEventArgs e)
        {
            string arguments = "";
            string displayName = "" ;
            string targetFile = "";
            bool allUsers = false;

            // OPT picks the edition and is compared after upper-casing, so "full" and "Full" both
            // match FULL; any other value leaves name, arguments and description empty.
            switch (Context.Parameters["OPT"].ToUpper())
            {
                case "FULL":
                    displayName = "Full Installation";
                    targetFile = "DeltaPDF";
                    break;
                case "FREE":
                    displayName = "DeltaPDF Free Viewer";
                    targetFile = "DeltaPDF Free Viewer";
                    arguments = "--results";
                    break;
            }

            // Only the exact string "1" selects the all-users folders; a missing value, "0" or
            // anything else means per-user folders.
            if (!string.IsNullOrWhiteSpace(Context.Parameters["AllUsers"]) && Context.Parameters["AllUsers"] == "1")
            {
                allUsers = true;
            }

            // assemblyPath is the path of this custom action's assembly, and its folder is used as
            // the folder holding the executable.
            string installationFolderPath = Path.GetDirectoryName(Context.Parameters["assemblyPath"]);
            CreateShortcutOnDesktop(installationFolderPath, targetFile, allUsers, arguments, displayName, Context.Parameters["UserSid"]);
            // The Start menu helper gets no SID, so per-user installs use the Start menu of the
            // account the installer runs under.
            CreateShortcutOnStartMenu(installationFolderPath, targetFile, allUsers, arguments, displayName);

        }

        private void CreateShortcutOnDesktop(string installationFolderPath, string shortcutFileName, bool allUsers, string arguments, string description, string userSid)
        {
            string path = GetDesktopPath(allUsers, userSid);
            CreateShortcutLink(installationFolderPath, path, shortcutFileName, arguments, description);
        }

        private void CreateShortcutOnStartMenu(string installationFolderPath, string shortcutFileName, bool allUsers, string arguments, string description)
        {
            string path = GetStartMenuPath(allUsers);

            // CreateDirectory also builds any missing parent folders.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            CreateShortcutLink(installationFolderPath, path, shortcutFileName, arguments, description);
        }

        private string GetDesktopPath(bool allUsers, string userSid)
        {
            if (allUsers)
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            }
            else
            {
                // The desktop folder is read from the HKEY_USERS hive of the given SID. This finds
                // that user's desktop rather than the desktop of the account the installer runs
                // under. Without that value (no SID, or the hive is not loaded) it is the desktop
                // of the account the installer runs under.
                try
                {
                    using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.Users.OpenSubKey(userSid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
                    {
                        if (rk != null)
                        {
                            object o = rk.GetValue("Desktop");
                            if (o != null)
                            {
                                return o.ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Registry errors are written to the install log and not rethrown, so the
                    // shortcut is still created in the fallback folder.
                    Context.LogMessage(string.Format("Exception:\r\n{0}", ex));
                }
                return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
        }

        private string GetStartMenuPath(bool allUsers)
        {
            if (allUsers)
            {
                // Both editions share this one Programs subfolder; only the base Start menu
                // differs between the branches.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), @"Programs\CAD fx");
            }
            else
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), @"Programs\CAD fx");
            }
        }

        private void CreateShortcutLink(string installationFolderPath, string shortcutPath, string shortcutFileName, string arguments, string description)
        {
            // The link name is the edition's file name plus ".lnk", so a file name of "A" gives
            // "A.lnk" in the chosen folder.
            string shortcutLocation = Path.Combine(shortcutPath, shortcutFileName + ".lnk");
            WshShell shell = new WshShell();
            // CreateShortcut returns a late-bound object, and the cast to the interop interface
            // lets its properties be set directly.
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutLocation);

            shortcut.Description = description;
            // Both editions point at the same executable in the install folder; they differ only
            // in arguments and description.
            shortcut.TargetPath = installationFolderPath + @"\DeltaPDF.exe";
            shortcut.Arguments = arguments;
            shortcut.Save();
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            // Uninstall does not know whether the install was per-machine or per-user, so it
            // checks both kinds of folder.
            string desktopPathA = GetDesktopPath(true, Context.Parameters["UserSid"]);
            string desktopPathU = GetDesktopPath(false, Context.Parameters["UserSid"]);
            string startPathA = GetStartMenuPath(true);
            string startPathU = GetStartMenuPath(false);


            // Eight candidates: two link names in each of four folders. Missing files are skipped,
            // so uninstalling after either edition deletes only the links that exist.
            string[] paths ={
                Path.Combine(desktopPathA, "DeltaPDF.lnk"),
                Path.Combine(desktopPathU, "DeltaPDF.lnk"),
                Path.Combine(startPathA, "DeltaPDF.lnk"),
                Path.Combine(startPathU, "DeltaPDF.lnk"),
                Path.Combine(desktopPathA, "DeltaPDF Free Viewer.lnk"),
                Path.Combine(desktopPathU, "DeltaPDF Free Viewer.lnk"),
                Path.Combine(startPathA, "DeltaPDF Free Viewer.lnk"),
                Path.Combine(startPathU, "DeltaPDF Free Viewer.lnk")
            };

            foreach (string path in paths)
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }

            Helpers.RefreshDesktop();
        }




    }
}
