using System;

namespace PridaLor.DeltaPDF.EnumUtils
{
    public static class EnumHelper
    {
        public static string GetName(Enum value)
        {
            return Enum.GetName(value.GetType(), value);
        }
    }
}
