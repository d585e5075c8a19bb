// Stand-in for PridaLor.Licensing, the maker's licence component (not available): it is found by
// reflection with a bare type name, so it is compiled into DeltaPDF. It always answers unlicensed;
// nothing passes it.
using System;
using System.Collections.Generic;

namespace PridaLor
{
    public static class Licensing
    {
        private static readonly Dictionary<string, string> entries = new Dictionary<string, string>();

        public static void InitializeWithPridaLorTemplate()
        {
            entries.Clear();
        }

        public static void ReplaceEntry(string name, string value)
        {
            entries[name] = value;
        }

        /// <summary>
        /// No licence can be found here, whatever the window or the prompt flag.
        /// </summary>
        public static bool IsLicensed(IntPtr owner, bool prompt)
        {
            return false;
        }

        public static void ShowLicenseInformation(IntPtr owner)
        {
            System.Windows.Forms.MessageBox.Show("No licence was found for this product.", "DeltaPDF");
        }
    }
}
