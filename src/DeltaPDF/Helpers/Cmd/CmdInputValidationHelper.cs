/*
 * Checks the command-line options in a fixed order: original path, then modified path, then output
 * format. It returns the first error message found, or an empty string when every check passes. A
 * path that ends in .pdf, ignoring case, counts as a single file, and any other path counts as a
 * directory. Only existence is tested.
 */
namespace PridaLor.DeltaPDF.Helpers.Cmd
{
    public static class CmdInputValidationHelper
    {
        /// <summary>
        /// An empty result means success. Once a check fails, the later checks are skipped, so at
        /// most one message is returned per call.
        /// </summary>
        public static string ValidateCmdInputs(Standalone.Options inputOptions)
        {
            // Validate original
            string result = ValidateOriginal(inputOptions.Original);
            if (!string.IsNullOrWhiteSpace(result))
            {
                return result;
            }

            // Validate modified
            result = ValidateModified(inputOptions.Modified);
            if (!string.IsNullOrWhiteSpace(result))
            {
                return result;
            }

            // Validate format
            result = ValidateFormat(inputOptions.Format);
            if (!string.IsNullOrWhiteSpace(result))
            {
                return result;
            }

            // Argument validation successful

            return result;
        }

        public static string ValidateOriginal(string original)
        {
            // For example, "C:\a\b.PDF" is checked with File.Exists, while "C:\a\b" is checked
            // with Directory.Exists.
            if (IsPdfFile(original))
            {
                if (!System.IO.File.Exists(original))
                {
                    return "The original pdf file with path \"" + original + "\", does not exist.";
                }
            }
            else // Directory path
            {
                if (!System.IO.Directory.Exists(original))
                {
                    return "The original directory with path \"" + original + "\", does not exist.";
                }
            }

            return string.Empty;
        }

        public static string ValidateModified(string modified)
        {
            if (IsPdfFile(modified))
            {
                if (!System.IO.File.Exists(modified))
                {
                    return "The modified pdf file with path \"" + modified + "\", does not exist.";
                }
            }
            else // Directory path
            {
                if (!System.IO.Directory.Exists(modified))
                {
                    return "The modified directory with path \"" + modified + "\", does not exist.";
                }
            }

            return string.Empty;
        }

        public static string ValidateFormat(string format)
        {
            // The case-insensitive compare lets "PDF" or "Png" pass. A null format matches neither
            // value and gets the error message.
            if (0 != string.Compare(format, "pdf", true) && 0 != string.Compare(format, "png", true))
            {
                return "Unknown output format: \"" + format + "\"";
            }

            return string.Empty;
        }

        private static bool IsPdfFile(string filePath)
        {
            // EndsWith is called on the path itself, so a null path throws here and does not
            // return false.
            return filePath.EndsWith(".pdf", System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPngFile(string filePath)
        {
            return filePath.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
