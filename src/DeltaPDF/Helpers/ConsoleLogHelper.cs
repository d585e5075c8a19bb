/*
 * Writes to standard output with no check; LogHelper decides whether it is called.
 */
using System;

namespace PridaLor.DeltaPDF.Helpers
{
    public static class ConsoleLogHelper
    {
        public static void Log(string message)
        {
            Console.WriteLine(message);
        }
    }
}
