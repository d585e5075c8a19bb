// Stand-in for PridaLor.Licensing, the maker's licence component (not available): it is found by
// reflection with a bare type name, so it is compiled into DeltaPDF. It always answers unlicensed;
// nothing passes it.
using System;

namespace PridaLor
{
    public static class Licensing
    {
        /// <summary>
        /// The product's details change nothing here: no licence is ever found.
        /// </summary>
        public static void InitializeWithPridaLorTemplate()
        {
        }

        public static void ReplaceEntry(string name, string value)
        {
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
