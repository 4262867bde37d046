/*
 * Gives a 24-byte native buffer value copy and destroy operations, each working on raw pointers
 * through Module1 helpers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass, UnsafeValueType]
internal unsafe struct NativeBuffer
{
    [SpecialName]
    public static void CopyFrom(NativeBuffer* target, NativeBuffer* source)
    {
        *(int*)((byte*)target + 0x10) = 0;
        *(int*)((byte*)target + 20) = 0;
        Module1.ReleaseStorage(target, false, 0u);
        Module1.Assign(target, source, 0u, uint.MaxValue);
    }

    [SpecialName]
    public static void Destroy(NativeBuffer* target)
    {
        // Only the true argument here differs from the release inside CopyFrom.
        Module1.ReleaseStorage(target, true, 0u);
    }
}
