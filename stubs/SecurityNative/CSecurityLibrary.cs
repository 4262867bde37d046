// Stand-in for the native licence library behind SecurityLibraryCLR: the C++ class CSecurityLibrary,
// its __POSITION type, and the C++/CLI <Module> globals that the decompiled wrapper calls as Module1
// (operator new/delete, the constructor xd, FreeLibrary and the two member functions it needs).
// It always refuses: InitProduct licenses no product, and GetCertValueString finds no value, so the
// caller's default stays. Its types are internal to SecurityLibraryCLR, so they never meet the
// storage stand-in's global Module1.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: InternalsVisibleTo("SecurityLibraryCLR")]

// The 80-byte native object; the wrapper reads the handle of the library it loaded at offset 76.
[StructLayout(LayoutKind.Sequential, Size = 80)]
internal struct CSecurityLibrary
{
}

internal struct __POSITION
{
}

internal static unsafe class Module1
{
    public static void* @new(uint size)
    {
        return (void*)Marshal.AllocHGlobal((int)size);
    }

    public static void delete(void* p)
    {
        Marshal.FreeHGlobal((IntPtr)p);
    }

    // The constructor: no licence library is loaded here, so the object (and its handle) stays zero.
    public static CSecurityLibrary* xd(CSecurityLibrary* self)
    {
        for (int i = 0; i < sizeof(CSecurityLibrary); i++)
            ((byte*)self)[i] = 0;
        return self;
    }

    [DllImport("kernel32.dll")]
    public static extern int FreeLibrary(uint hModule);

    // CSecurityLibrary::InitProduct: no product is licensed here.
    public static bool InitProduct(CSecurityLibrary* self, string product, string language, bool flag1, bool flag2, bool flag3)
    {
        return false;
    }

    // CSecurityLibrary::GetCertValueString: no certificate holds a value, so the default is returned.
    public static bool GetCertValueString(CSecurityLibrary* self, string name, ref string value, string defaultValue)
    {
        value = defaultValue;
        return false;
    }
}
