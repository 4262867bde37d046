// Stand-in for the native storage SDK's functions (the C++/CLI <Module> globals that the decompiled
// Welrano.ManagedStorage calls as Module1): operator new/delete, the std::string helpers, and the
// AS_StorageDevice, AS_Volume, AS_File and AS_Format calls, here over the virtual drives of VirtualDrives.cs.
// Properties are asked by their Device and Volume names, and answered as text ("" for none).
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
    // Files staged by a volume's CreateEntryFromHD, as hard-disk source and disc path; Flush writes them.
    private static readonly Dictionary<IntPtr, List<string[]>> staged = new Dictionary<IntPtr, List<string[]>>();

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
        return VirtualDrives.Property(device == null ? 0 : device->number, key);
    }

    public static bool AS_StorageDevice_SetProp(AS_StorageDevice* device, string key, string value)
    {
        return device != null && VirtualDrives.SetProperty(device->number, key, value);
    }

    // Open (2, or 4 waiting) and Close (3, or 5 waiting); locking is not supported (-97015), nor a closed device (-97044).
    public static int AS_StorageDevice_TrayControl(AS_StorageDevice* device, int ctrl)
    {
        string tray = ctrl == 2 || ctrl == 4 ? "open" : ctrl == 3 || ctrl == 5 ? "closed" : null;
        if (tray == null)
            return -97015;
        return AS_StorageDevice_SetProp(device, "tray", tray) ? 0 : -97044;
    }

    public static AS_Volume* AS_Volume_Open(AS_StorageDevice* device)
    {
        if (device == null)
            return null;
        AS_Volume* volume = (AS_Volume*)@new((uint)sizeof(AS_Volume));
        volume->unused = device->number;
        return volume;
    }

    // A volume holds nothing open but what it has staged.
    public static int AS_Volume_Close(AS_Volume* volume)
    {
        staged.Remove((IntPtr)volume);
        return 0;
    }

    public static string AS_Volume_GetProp(AS_Volume* volume, string key)
    {
        return VirtualDrives.Property(volume == null ? 0 : volume->unused, key);
    }

    public static bool AS_Volume_SetProp(AS_Volume* volume, string key, string value)
    {
        return volume != null && VirtualDrives.SetProperty(volume->unused, key, value);
    }

    // Succeeds on a blank or written disc in a ready drive; else -97061 (DeviceNotReady).
    public static int AS_Volume_Load(AS_Volume* volume)
    {
        return VirtualDrives.Property(volume == null ? 0 : volume->unused, "DeviceState") == VirtualDrives.Ready ? 0 : -97061;
    }

    public static int AS_Volume_Create(AS_Volume* volume, uint fsType, string volumeName)
    {
        Staged(volume).Clear();
        AS_Volume_SetProp(volume, "VolumeName", volumeName);
        AS_Volume_SetProp(volume, "FileSystemType", fsType.ToString());
        return AS_Volume_Load(volume);
    }

    // A disc with a file system mounts; a blank one has none (-97037, InvalidOperation).
    public static int AS_Volume_Mount(AS_Volume* volume)
    {
        Staged(volume).Clear();
        return AS_Volume_GetProp(volume, "FileSystemType") != "0" ? 0 : -97037;
    }

    // -97081: no such file on the hard disk (FileNotFound).
    public static int AS_Volume_CreateEntryFromHD(AS_Volume* volume, string sourcePath, string destPath)
    {
        if (!File.Exists(sourcePath))
            return -97081;
        Staged(volume).Add(new[] { sourcePath, destPath });
        return 0;
    }

    // -97063: the staged files don't fit on the disc (MediaFull).
    public static int AS_Volume_Prepare(AS_Volume* volume)
    {
        ulong size = 0;
        foreach (string[] entry in Staged(volume))
            size += (ulong)new FileInfo(entry[0]).Length;
        return size > ulong.Parse(AS_Volume_GetProp(volume, "MediaBytesFree")) ? -97063 : 0;
    }

    // Copies the staged files into the disc's folder.
    public static int AS_Volume_Flush(AS_Volume* volume)
    {
        string disc = VirtualDrives.Disc(volume->unused, true);
        foreach (string[] entry in Staged(volume))
        {
            string target = Path.Combine(disc, entry[1].TrimStart('/', '\\'));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(entry[0], target, true);
        }
        Staged(volume).Clear();
        return 0;
    }

    private static List<string[]> Staged(AS_Volume* volume)
    {
        List<string[]> entries;
        if (!staged.TryGetValue((IntPtr)volume, out entries))
            staged[(IntPtr)volume] = entries = new List<string[]>();
        return entries;
    }

    // Opens a file of the disc to read, or to append to (creating it and its folders). Null when it can't.
    public static AS_File* AS_File_Open(AS_Volume* volume, string path, bool write)
    {
        string disc = volume == null ? null : VirtualDrives.Disc(volume->unused, write);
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
}
