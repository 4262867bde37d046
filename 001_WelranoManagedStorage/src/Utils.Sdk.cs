using System;
using System.Globalization;
using System.Runtime.InteropServices;
namespace Welrano.ManagedStorage
{
    unsafe sealed internal partial class Utils
    {
        /// <summary>
        /// A UTF-16 copy of the string in unmanaged memory.
        /// </summary>
        static AS_String* GetWideString(String str, NativeWideString* asStr)
        {
            return (AS_String*)Marshal.StringToHGlobalUni(str);
        }

        /// <summary>
        /// A property value as a number: decimal, or hexadecimal after 0x; none gives 0.
        /// </summary>
        static internal UInt64 ToNumber(String text)
        {
            if (String.IsNullOrEmpty(text))
                return 0;
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt64(text.Substring(2), 16) : Convert.ToUInt64(text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A comma-separated property value as a list of UInt32; none gives null.
        /// </summary>
        static internal ValueType[] ToList(String text)
        {
            if (String.IsNullOrEmpty(text))
                return null;
            return Array.ConvertAll(text.Split(','), item => (ValueType)UInt32.Parse(item, CultureInfo.InvariantCulture));
        }
    }
}
