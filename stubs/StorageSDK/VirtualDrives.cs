// Stand-in for the optical drives behind the native storage SDK: file-backed virtual drives.
// The drives' root folder is the environment variable StorageDrivesRoot if set, else the appSettings key
// StorageDrivesRoot of the running program's .config, else "drives"; a relative path is taken from the
// program's folder. Each sub-folder of the root is one drive, numbered from 1 in name order, holding
//   drive.txt  its properties as key=value lines (letter, vendor, product, version, mediacaps, speeds,
//              tray, media, capacity, layers, and any other property under its Device name)
//   disc       the disc's content: a folder of files or an image file; none means a blank disc
// sdk.txt in the root holds the SDK's own properties the same way.
// A drive answers for itself as a real one would: its tray and state, the disc's state bits from the
// kind and the content, bytes used and free, speeds in KB/s and hundredths of X, and its volume's file
// system, video format and counts, in the SDK's numbers.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;

internal static class VirtualDrives
{
    internal const string Setting = "StorageDrivesRoot";

    // The SDK's numbers: Device.MediaIs* kinds and state bits, tray states, device states (Ready as text).
    private const ulong ReadOnlyKinds = 0x1 | 0x8 | 0x40 | 0x10000 | 0x80000;                   // CD-ROM, DDCD-ROM, DVD-ROM, HD DVD-ROM, BD-ROM
    private const ulong RewritableKinds = 0x4 | 0x20 | 0x100 | 0x400 | 0x800 | 0x8000 | 0x40000; // CD-RW, DDCD-RW, DVD-RW, DVD+RW, DVD-RAM, BD-RE, HD DVD-RW
    private const ulong BdKinds = 0x4000 | 0x8000 | 0x80000, CdKinds = 0x3F;
    private const uint Readable = 1, Writable = 2, Appendable = 8, Rewritable = 32, Erasable = 128, Blank = 4096;
    private const uint TrayUnknown = 1, TrayOpen = 2, TrayClosed = 3;
    internal const string Ready = "17", NotReady = "70";
    private const ulong BlockSize = 2048;

    // The drive file's words for the properties that it names.
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        { "DeviceDrivePath", "letter" }, { "DeviceVendor", "vendor" }, { "DeviceProduct", "product" }, { "DeviceVersion", "version" },
        { "DeviceMediaCaps", "mediacaps" }, { "MediaKind", "media" }, { "MediaNumLayers", "layers" }, { "VolumeName", "label" },
        { "FileSystemType", "filesystem" },
    };

    internal static string Root
    {
        get
        {
            string root = Environment.GetEnvironmentVariable(Setting) ?? ConfigurationManager.AppSettings[Setting] ?? "drives";
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, root);
        }
    }

    internal static string[] List()
    {
        if (!Directory.Exists(Root))
            return new string[0];
        string[] drives = Directory.GetDirectories(Root);
        Array.Sort(drives, StringComparer.Ordinal);
        return drives;
    }

    // The folder of drive number (from 1), or null.
    internal static string Folder(uint number)
    {
        string[] drives = List();
        return number >= 1 && number <= drives.Length ? drives[number - 1] : null;
    }

    // Property key (a Device or Volume name) of drive number, 0 for none: "" when the drive names none.
    internal static string Property(uint number, string key)
    {
        string folder = Folder(number), disc = Disc(number, false);
        ulong kind = Number(Line(folder, "media"));
        bool ready = Tray(folder) == TrayClosed && kind != 0;
        switch (key)
        {
            case "DeviceTrayStatus":
                return Tray(folder).ToString();
            case "DeviceState":
                return ready ? Ready : NotReady;
            case "MediaCurrentState":
                if (!ready)
                    return "0";
                uint state = disc == null ? Blank : Readable;
                if ((kind & ReadOnlyKinds) == 0)
                    state |= Writable;
                if (disc != null && Free(folder, kind, disc) > 0)
                    state |= Appendable;
                if ((kind & RewritableKinds) != 0)
                    state |= Rewritable | Erasable;
                return state.ToString();
            case "MediaBytesUsed":
                return Used(disc).ToString();
            case "MediaBytesFree":
                return Free(folder, kind, disc).ToString();
            case "MediaNumSessions":
            case "MediaNumTracks":
                return disc != null ? "1" : "0";
            case "MediaWriteSpeedList": // 1X is 4496 KB/s on BD, 176 on CD and 1385 on DVD
                return Speeds(folder, (kind & BdKinds) != 0 ? 4496 : (kind & CdKinds) != 0 ? 176 : 1385);
            case "MediaWriteSpeedListHundrethX":
                return Speeds(folder, 100);
            case "FileSystemType": // none on a blank disc; else what Create recorded, or ISO (2)
                return disc == null ? "0" : Line(folder, "filesystem") ?? "2";
            case "VolumeFormatType": // Volume.FormatType: Unknown 0 (blank), DVD 5, BDMV 10, Data 1
                return disc == null ? "0" : Directory.Exists(Path.Combine(disc, "VIDEO_TS")) ? "5" : Directory.Exists(Path.Combine(disc, "BDMV")) ? "10" : "1";
            case "BlockSize":
                return BlockSize.ToString();
            case "EstimatedFreeBlocks":
            case "FreeBlocks":
                return (Free(folder, kind, disc) / BlockSize).ToString();
            case "EstimatedUsedBlocks":
                return ((Used(disc) + BlockSize - 1) / BlockSize).ToString();
            case "NumFiles":
                return Directory.Exists(disc ?? "") ? Directory.GetFiles(disc, "*", SearchOption.AllDirectories).Length.ToString() : "0";
            case "NumFolders":
                return Directory.Exists(disc ?? "") ? Directory.GetDirectories(disc, "*", SearchOption.AllDirectories).Length.ToString() : "0";
        }
        string word;
        return Line(folder, Words.TryGetValue(key, out word) ? word : key) ?? "";
    }

    internal static bool SetProperty(uint number, string key, string value)
    {
        string folder = Folder(number), word;
        if (folder != null)
            Set(Path.Combine(folder, "drive.txt"), Words.TryGetValue(key, out word) ? word : key, value);
        return folder != null;
    }

    // The disc's content, or null for a blank disc; create makes it a folder first.
    internal static string Disc(uint number, bool create)
    {
        string folder = Folder(number);
        if (folder == null)
            return null;
        string disc = Path.Combine(folder, "disc");
        if (create && !File.Exists(disc))
            Directory.CreateDirectory(disc);
        return File.Exists(disc) || Directory.Exists(disc) ? disc : null;
    }

    // A drive that does not name its tray state keeps it closed; no drive, unknown.
    private static uint Tray(string folder)
    {
        string tray = folder == null ? null : (Line(folder, "tray") ?? "closed");
        return tray == "open" ? TrayOpen : tray == "closed" ? TrayClosed : TrayUnknown;
    }

    // The size of the disc's image, or of all the files in its folder.
    private static ulong Used(string disc)
    {
        if (disc == null)
            return 0;
        if (File.Exists(disc))
            return (ulong)new FileInfo(disc).Length;
        ulong used = 0;
        foreach (FileInfo file in new DirectoryInfo(disc).GetFiles("*", SearchOption.AllDirectories))
            used += (ulong)file.Length;
        return used;
    }

    private static ulong Free(string folder, ulong kind, string disc)
    {
        ulong capacity = Number(Line(folder, "capacity")), used = Used(disc);
        return ((kind & ReadOnlyKinds) != 0 || used > capacity) ? 0 : capacity - used;
    }

    // The drive file gives the speeds in X, e.g. 2.4,4,8.
    private static string Speeds(string folder, double scale)
    {
        string speeds = Line(folder, "speeds");
        return string.IsNullOrEmpty(speeds) ? "" : string.Join(",", Array.ConvertAll(speeds.Split(','), item => Math.Round(double.Parse(item, CultureInfo.InvariantCulture) * scale).ToString(CultureInfo.InvariantCulture)));
    }

    private static string Line(string folder, string word)
    {
        return folder == null ? null : Get(Path.Combine(folder, "drive.txt"), word);
    }

    // Decimal, or hexadecimal after 0x; none gives 0.
    private static ulong Number(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt64(text.Substring(2), 16) : Convert.ToUInt64(text, CultureInfo.InvariantCulture);
    }

    internal static string Get(string file, string key)
    {
        if (!File.Exists(file))
            return null;
        foreach (string line in File.ReadAllLines(file))
            if (KeyOf(line) == key.ToLowerInvariant())
                return line.Substring(line.IndexOf('=') + 1).Trim();
        return null;
    }

    // Replaces the key's line; a null value removes it.
    internal static void Set(string file, string key, string value)
    {
        List<string> lines = new List<string>(File.Exists(file) ? File.ReadAllLines(file) : new string[0]);
        lines.RemoveAll(line => KeyOf(line) == key.ToLowerInvariant());
        if (value != null)
            lines.Add(key + "=" + value);
        File.WriteAllLines(file, lines);
    }

    private static string KeyOf(string line)
    {
        int equals = line.IndexOf('=');
        return line.TrimStart().StartsWith("#") || equals < 0 ? null : line.Substring(0, equals).Trim().ToLowerInvariant();
    }
}
