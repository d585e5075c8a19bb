/*
 * Checks a version by case-insensitive exact match against the supported list. Null or blank
 * counts as "1.0" and passes, while "1.10" fails.
 */
using System.Linq;

namespace PridaLor.DeltaPDF.Helpers
{
    public class VersionHelper
    {
        public static readonly string[] SupportedDpdfVersions =
        {
            "1.0",
            "1.1"
        };

        public static bool IsDpdfVersionCompatible(string dpdfVersion)
        {
            if (string.IsNullOrWhiteSpace(dpdfVersion))
            {
                dpdfVersion = "1.0";
            }
            return SupportedDpdfVersions.Any(sv => string.Compare(sv, dpdfVersion, true) == 0);
        }
    }
}
