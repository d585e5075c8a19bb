// Stand-in for the Windows Script Host shell, IWshRuntimeLibrary.WshShell (not served): a shortcut is saved as a small text file.
using System.IO;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// Makes shortcuts; the Windows shell is not rebuilt, so a saved shortcut is a text file
    /// holding its target, arguments and description.
    /// </summary>
    public class WshShell
    {
        public object CreateShortcut(string path)
        {
            return new WshShortcut(path);
        }

        private class WshShortcut : IWshShortcut
        {
            public WshShortcut(string fullName)
            {
                FullName = fullName;
                Arguments = "";
                Description = "";
                TargetPath = "";
            }

            public string FullName { get; private set; }

            public string Arguments { get; set; }

            public string Description { get; set; }

            public string TargetPath { get; set; }

            /// <summary>
            /// The interface's place holders for the shell's slots that the program does not use.
            /// </summary>
            public void _VtblGap1_5()
            {
            }

            public void _VtblGap2_5()
            {
            }

            public void Save()
            {
                File.WriteAllLines(FullName, new[]
                {
                    "TargetPath=" + TargetPath,
                    "Arguments=" + Arguments,
                    "Description=" + Description
                });
            }
        }
    }
}
