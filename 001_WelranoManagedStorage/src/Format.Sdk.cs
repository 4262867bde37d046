using System;
namespace Welrano.ManagedStorage
{
    /// <summary>
    /// The half of Format that talks to the storage SDK: the format's string and boolean options.
    /// </summary>
    unsafe public partial class Format
    {
        void SetStringProp(AS_Format.Property prop, String value)
        {
            Module1.AS_Format_SetProp(format, prop, value);
        }

        void SetBooleanProp(AS_Format.Property prop, Boolean value)
        {
            Module1.AS_Format_SetProp(format, prop, value);
        }
    }
}
