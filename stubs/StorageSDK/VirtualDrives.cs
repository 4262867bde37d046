// Stand-in for the optical drives behind the native storage SDK: file-backed virtual drives.
// The drives' root folder is the environment variable StorageDrivesRoot if set, else the appSettings key
// StorageDrivesRoot of the running program's .config, else "drives"; a relative path is taken from the
// program's folder. Each sub-folder of the root is one drive, numbered from 1 in name order, holding
//   drive.txt  its properties as key=value lines (letter, vendor, product, version, mediacaps, speeds,
//              tray, media, capacity, layers, and any other property under its Device name)
//   disc       the disc's content: a folder of files or an image file; none means a blank disc
// sdk.txt in the root holds the SDK's own properties the same way.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

internal static class VirtualDrives
{
    internal const string Setting = "StorageDrivesRoot";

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
