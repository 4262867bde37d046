/*
 * Counts the drives found by an optical scan and opens each one by number; for drives of the DVD
 * type it prints the path, vendor and product, and, when the state equals 0x11, also the media
 * kind, the layer count, whether the disc is blank, the volume format and the used and free bytes.
 */
using System;
using Welrano.ManagedStorage;

namespace DriveInfo
{
    // Lists the optical drives and their media with the calls that DeviceListMgr.GetDeviceInfoItemList makes.
    class Program
    {
        static void Main()
        {
            uint count = new Device().get_DeviceCount(Device.ScanOptical);
            Console.WriteLine("{0} drive(s)", count);
            for (uint i = 0; i < count; i++)
            {
                Device dev = new Device();
                // The loop counts from 0 while devices are numbered from 1, so drive i is opened
                // as i + 1.
                dev.Open(i + 1, String.Empty);
                if (dev.DeviceType != (uint)Device.DriveType.OptDvd)
                    continue;
                bool ready = dev.DeviceState == (Device.State)0x11;
                Console.WriteLine("{0}: {1} {2}, {3}", dev.DeviceDrivePath, dev.DeviceVendor, dev.DeviceProduct, ready ? "disc ready" : "no disc or tray open");
                if (ready)
                {
                    Volume volume = new Volume(dev);
                    // The volume is opened on the same device before its media properties and
                    // format are read.
                    volume.Open(null, (IntPtr)0);
                    uint state = (uint)dev.GetMediaObjectProperty(Device.MediaProp_Type.Status, 0);
                    ulong kind = (ulong)dev.GetMediaObjectProperty(Device.MediaProp_Type.MediaType, 0);
                    uint layers = (uint)dev.GetMediaObjectProperty(Device.MediaProp_Type.LayerCount, 0);
                    Console.WriteLine("    media kind 0x{0:X}, {1} layer(s), {2}, format {3} (state 0x{4:X})", kind, layers,
                        (state & Device.MediaIsBlank) != 0 ? "blank" : "written", volume.VolumeFormatType, state);
                    Console.WriteLine("    {0:N0} bytes used, {1:N0} bytes free", dev.MediaBytesUsed, dev.MediaBytesFree);
                }
                dev.Close();
            }
        }
    }
}
