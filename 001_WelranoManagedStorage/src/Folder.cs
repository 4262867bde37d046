using System;
namespace Welrano.ManagedStorage
{
    /// <summary>
    /// A folder's attribute flags. Directory is the directory bit of a file's attributes (0x10).
    /// </summary>
    public class Folder
    {
        public static class Attribute
        {
            public static UInt32 Directory = 0x00000010;
        }
    }
}
