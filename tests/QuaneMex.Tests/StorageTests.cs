/*
 * Tests a managed optical-storage library whose drives come from folders under a temporary root,
 * named to it through the StorageDrivesRoot environment variable. The constructor sets that
 * variable before any Device is created, and Dispose clears it and removes the folders. A test
 * writes one folder per drive, with a drive.txt of key=value lines and optional disc content. It
 * then scans, opens each device and volume by number, and compares one summary line per drive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Welrano.ManagedStorage;
using Xunit;

namespace QuaneMex.Tests
{
    // Welrano.ManagedStorage over the stand-in's virtual drives (stubs/StorageSDK), called the way
    // 012's DeviceListMgr.GetDeviceInfoItemList calls it.
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own empty root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "drives-" + Guid.NewGuid().ToString("N"));

        public StorageTests()
        {
            // Must be set before any Device call; the scan reads it to find the drive folders.
            Environment.SetEnvironmentVariable("StorageDrivesRoot", root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("StorageDrivesRoot", null);
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        // A drive folder: properties separated by ';' and, unless null, one file of the given size on the disc.
        private void Drive(string name, string properties, string discFile = null, int discBytes = 0)
        {
            string folder = Path.Combine(root, name);
            Directory.CreateDirectory(folder);
            // The ';' separators become line breaks, giving one key=value property per line.
            File.WriteAllText(Path.Combine(folder, "drive.txt"), properties.Replace(';', '\n'));
            if (discFile != null)
            {
                // discFile may contain folders ("docs/a.txt"), so the file's own parent directory
                // is created.
                string file = Path.Combine(folder, "disc", discFile);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, new byte[discBytes]);
            }
        }

        // Each line: letter, vendor, product, format type (0 none, 1 data), state, kind, layers, used, free, caps, speeds.
        [Fact]
        public void ScanListsTwoDrivesWithTheirMedia()
        {
            Drive("1", "letter=F;vendor=VENA;product=BD-W1;mediacaps=0xC3FE;speeds=6,2,4;media=0x4000;capacity=25025314816;layers=2");
            Drive("2", "letter=E;vendor=VENB;product=DVD-W2;speeds=16,8;media=0x80;capacity=4700000000;layers=1", @"docs/a.txt", 4000);

            // The count comes from a scan for optical drives, and devices are then opened by
            // 1-based number, hence i + 1.
            uint count = new Device().get_DeviceCount(Device.ScanOptical);
            List<string> seen = new List<string>();
            for (uint i = 0; i < count; i++)
            {
                Device dev = new Device();
                Assert.Equal(StorageError.None, dev.Open(i + 1, String.Empty));
                Assert.Equal((uint)Device.DriveType.OptDvd, dev.DeviceType);
                Assert.Equal((Device.State)0x11, dev.DeviceState);
                Volume volume = new Volume(dev);
                Assert.Equal(StorageError.None, volume.Open(null, (IntPtr)0));
                // Speeds come back as boxed values and are sorted, so the listed order (6,2,4)
                // does not matter.
                ValueType[] speeds = (ValueType[])dev.GetMediaObjectProperty(Device.MediaProp_Type.SpeedsCD, 0, null);
                Array.Sort(speeds);
                seen.Add(string.Join(" ", dev.DeviceDrivePath, dev.GetDeviceObjectProperty(Device.DevProp_Type.DevProp_MakeName, 0, null),
                    dev.GetDeviceObjectProperty(Device.DevProp_Type.DevProp_ModelName, 0, null), (int)volume.VolumeFormatType,
                    (uint)dev.GetMediaObjectProperty(Device.MediaProp_Type.Status, 0), (ulong)dev.GetMediaObjectProperty(Device.MediaProp_Type.MediaType, 0),
                    (uint)dev.GetMediaObjectProperty(Device.MediaProp_Type.LayerCount, 0), dev.MediaBytesUsed, dev.MediaBytesFree,
                    (ulong)dev.GetDeviceObjectProperty(Device.DevProp_Type.SupportedType, 0, null), string.Join<ValueType>(",", speeds)));
            }

            // Drive F has no disc file, so its format type, used bytes and free space are 0, 0 and
            // its full capacity; E's 4000-byte file gives 4000 used and 4700000000 − 4000 =
            // 4699996000 free. Speeds come back as 100 times the listed figures. F's mediacaps
            // 0xC3FE prints as 50174, and E, with none, gives 0. Media 0x4000 and 0x80 print as
            // 16384 and 128.
            Assert.Equal(new[] {
                "F VENA BD-W1 0 4098 16384 2 0 25025314816 50174 200,400,600",
                "E VENB DVD-W2 1 11 128 1 4000 4699996000 0 800,1600" }, seen);
        }
    }
}
