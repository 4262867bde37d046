/*
 * Exposes the storage SDK's own settings as read-only properties, each fetched afresh by name
 * through AS_SDK_GetProp. Numeric settings are parsed by Utils.ToNumber, so an empty value reads
 * 0. LogWrap is true only for text equal to "True" in any case.
 */
using System;
namespace Welrano.ManagedStorage
{
    /// <summary>
    /// The half of SDKProperties that reads the storage SDK's own settings.
    /// </summary>
    unsafe public partial class SDKProperties
    {
        public String LogFolder { get { return Module1.AS_SDK_GetProp("LogFolder"); } }
        public String ConfigFolder { get { return Module1.AS_SDK_GetProp("ConfigFolder"); } }
        public UInt32 LogFileSize { get { return (UInt32)Utils.ToNumber(Module1.AS_SDK_GetProp("LogFileSize")); } }
        public UInt64 LogLevel { get { return Utils.ToNumber(Module1.AS_SDK_GetProp("LogLevel")); } }
        public UInt32 Driver { get { return (UInt32)Utils.ToNumber(Module1.AS_SDK_GetProp("Driver")); } }
        public Boolean LogWrap { get { return Boolean.TrueString.Equals(Module1.AS_SDK_GetProp("LogWrap"), StringComparison.OrdinalIgnoreCase); } }
    }
}
