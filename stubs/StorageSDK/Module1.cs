// Stand-in for the native storage SDK's functions (the C++/CLI <Module> globals that the decompiled
// Welrano.ManagedStorage calls as Module1): operator new/delete, the std::string helpers, and the
// AS_StorageDevice, AS_Volume, AS_File and AS_Format calls, here over the virtual drives of VirtualDrives.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

public static unsafe class Module1
{
    private static readonly Dictionary<uint, FileStream> files = new Dictionary<uint, FileStream>();
    private static uint lastFile;
    private static readonly Dictionary<IntPtr, Dictionary<AS_Format.Property, object>> formats = new Dictionary<IntPtr, Dictionary<AS_Format.Property, object>>();
    private static readonly HashSet<IntPtr> playlists = new HashSet<IntPtr>();

    public static void* @new(uint size)
    {
        return (void*)Marshal.AllocHGlobal((int)size);
    }

    public static void delete(void* p)
    {
        Marshal.FreeHGlobal((IntPtr)p);
    }

    // The 24-byte std::string of NativeBuffer: release empties it, assign copies it.
    public static void ReleaseStorage(void* buffer, bool free, uint offset)
    {
        for (int i = 0; i < 24; i++)
            ((byte*)buffer)[i] = 0;
    }

    public static void Assign(void* target, void* source, uint offset, uint count)
    {
        Buffer.MemoryCopy(source, target, 24, 24);
    }

    // A tape scan (2) finds none: every virtual drive is optical.
    public static uint AS_StorageDevice_Count(uint scanType)
    {
        return scanType == 2 ? 0 : (uint)VirtualDrives.List().Length;
    }

    // number counts from 1; a path, when given, picks the drive by its letter. Null when there is none.
    public static AS_StorageDevice* AS_StorageDevice_Open(uint number, string path)
    {
        string[] drives = VirtualDrives.List();
        if (!string.IsNullOrEmpty(path))
            number = (uint)(Array.FindIndex(drives, d => string.Equals(VirtualDrives.Get(Path.Combine(d, "drive.txt"), "letter"), path.TrimEnd(':', '\\'), StringComparison.OrdinalIgnoreCase)) + 1);
        if (number < 1 || number > drives.Length)
            return null;
        AS_StorageDevice* device = (AS_StorageDevice*)@new((uint)sizeof(AS_StorageDevice));
        device->number = number;
        return device;
    }

    public static string AS_StorageDevice_GetProp(AS_StorageDevice* device, string key)
    {
        return device == null ? null : GetProp(device->number, key);
    }

    public static bool AS_StorageDevice_SetProp(AS_StorageDevice* device, string key, string value)
    {
        return device != null && SetProp(device->number, key, value);
    }

    public static string AS_StorageDevice_Disc(AS_StorageDevice* device, bool create)
    {
        return device == null ? null : Disc(device->number, create);
    }

    public static AS_Volume* AS_Volume_Open(AS_StorageDevice* device)
    {
        if (device == null)
            return null;
        AS_Volume* volume = (AS_Volume*)@new((uint)sizeof(AS_Volume));
        volume->unused = device->number;
        return volume;
    }

    // A volume holds nothing open.
    public static int AS_Volume_Close(AS_Volume* volume)
    {
        return 0;
    }

    public static string AS_Volume_GetProp(AS_Volume* volume, string key)
    {
        return volume == null ? null : GetProp(volume->unused, key);
    }

    public static bool AS_Volume_SetProp(AS_Volume* volume, string key, string value)
    {
        return volume != null && SetProp(volume->unused, key, value);
    }

    public static string AS_Volume_Disc(AS_Volume* volume, bool create)
    {
        return volume == null ? null : Disc(volume->unused, create);
    }

    // Opens a file of the disc to read, or to append to (creating it and its folders). Null when it can't.
    public static AS_File* AS_File_Open(AS_Volume* volume, string path, bool write)
    {
        string disc = AS_Volume_Disc(volume, write);
        if (disc == null || !Directory.Exists(disc))
            return null;
        string full = Path.Combine(disc, path.TrimStart('/', '\\'));
        if (write)
            Directory.CreateDirectory(Path.GetDirectoryName(full));
        else if (!File.Exists(full))
            return null;
        AS_File* file = (AS_File*)@new((uint)sizeof(AS_File));
        file->handle = ++lastFile;
        files[file->handle] = write ? new FileStream(full, FileMode.Append, FileAccess.Write) : File.OpenRead(full);
        return file;
    }

    public static FileStream AS_File_Stream(AS_File* file)
    {
        FileStream stream;
        return file != null && files.TryGetValue(file->handle, out stream) ? stream : null;
    }

    public static int AS_File_Close(AS_File* file)
    {
        FileStream stream = AS_File_Stream(file);
        if (stream != null)
        {
            stream.Dispose();
            files.Remove(file->handle);
        }
        return 0;
    }

    public static int AS_Format_SetProp(AS_Format* format, AS_Format.Property prop, object value)
    {
        if (!formats.ContainsKey((IntPtr)format))
            formats[(IntPtr)format] = new Dictionary<AS_Format.Property, object>();
        formats[(IntPtr)format][prop] = value;
        return 0;
    }

    public static int AS_Format_Close(AS_Format* format)
    {
        formats.Remove((IntPtr)format);
        playlists.Remove((IntPtr)format);
        return 0;
    }

    public static int AS_Format_CreateAudioPlaylist(AS_Format* format)
    {
        playlists.Add((IntPtr)format);
        return 0;
    }

    // -97037: no playlist is open (InvalidOperation).
    public static int AS_Format_CloseAudioPlaylist(AS_Format* format)
    {
        return playlists.Remove((IntPtr)format) ? 0 : -97037;
    }

    public static string AS_SDK_GetProp(string key)
    {
        return VirtualDrives.Get(Path.Combine(VirtualDrives.Root, "sdk.txt"), key);
    }

    private static string GetProp(uint number, string key)
    {
        string folder = VirtualDrives.Folder(number);
        return folder == null ? null : VirtualDrives.Get(Path.Combine(folder, "drive.txt"), key);
    }

    private static bool SetProp(uint number, string key, string value)
    {
        string folder = VirtualDrives.Folder(number);
        if (folder != null)
            VirtualDrives.Set(Path.Combine(folder, "drive.txt"), key, value);
        return folder != null;
    }

    // The disc's content, or null for a blank disc; create makes it a folder first.
    private static string Disc(uint number, bool create)
    {
        string folder = VirtualDrives.Folder(number);
        if (folder == null)
            return null;
        string disc = Path.Combine(folder, "disc");
        if (create && !File.Exists(disc))
            Directory.CreateDirectory(disc);
        return File.Exists(disc) || Directory.Exists(disc) ? disc : null;
    }
}
