/*
 * Wraps the Welrano.ManagedStorage Device and Volume types to list optical drives, toggle a drive
 * tray and burn a DirectoryInfoItem tree onto a disc. getDriveInfoList, trayConrol, commonBurn and
 * GetVolumeName each open a new Device by a zero-based index plus one and close it before
 * returning. A burn runs commonBurn, then WriteVolume (open, then create or mount the file
 * system), then TraverseDirectory (one CreateEntryFromHD call per file), then Prepare and Flush.
 * Results are integer codes compared with StorageError.None, and the first failure is passed back
 * up. The private read, write, device-open and media helpers report their progress on the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welrano.ManagedStorage;

namespace QuaneMex.DataSourceFactory
{
    /// <summary>
    /// Holds no fields, so each call works only on the Device and Volume objects it creates or is
    /// given.
    /// </summary>
    internal class DeviceManager
    {
        public DeviceManager()
        {
        }

        /// <summary>
        /// Builds one DeviceInfoItem per device that opens as optical. The list is empty when the
        /// scan finds none.
        /// </summary>
        public List<DeviceInfoItem> getDriveInfoList()
        {
            List<DeviceInfoItem> resList = new List<DeviceInfoItem>();
            // Retrieve list of optical devices on system
            Device manageSys = new Device();
            uint OpticalDeviceCount = manageSys.get_DeviceCount(Device.ScanOptical);
            for (uint OpticalDeviceIndex = 0; OpticalDeviceIndex < OpticalDeviceCount; ++OpticalDeviceIndex)
            {
                Device targetDevice = new Device();
                // Open numbers devices from 1, while DriveIndex is stored from 0, which is why the
                // other methods add 1 to the index they receive. With two optical devices, indices
                // 1 and 2 are opened and stored as DriveIndex 0 and 1.
                targetDevice.Open(OpticalDeviceIndex + 1, "");
                if (targetDevice.DeviceType == Device.IsOptical)
                {
                    DeviceInfoItem CurrentInfoItem = new DeviceInfoItem();
                    CurrentInfoItem.DriveIndex = OpticalDeviceIndex;
                    // The label is the vendor followed by the drive path in parentheses with a
                    // colon appended. A vendor V with drive path E gives "V (E:)".
                    CurrentInfoItem.DeviceDriverPath = targetDevice.DeviceVendor + " (" + targetDevice.DeviceDrivePath + ":)";
                    CurrentInfoItem.DriveProduct = targetDevice.DeviceProduct;
                    resList.Add(CurrentInfoItem);
                }
                // The device is closed whether or not it turned out to be optical.
                targetDevice.Close();
            }
            return resList;
        }

        public bool isDeviceReady(int deviceIndex)
        {
            Device manageSys = new Device();
            return false;
        }


        /// <summary>
        /// Toggles the tray of the drive at zero-based index and returns the StorageError code of
        /// Open or TrayControl.
        /// </summary>
        public int trayConrol(uint index)
        {
            int status = StorageError.None;
            Device targetDevice = new Device();
            status = targetDevice.Open(index + 1, string.Empty);
            if (status == StorageError.None)
            {
                // Any tray status other than TrayStatusClosed is treated as open, so the command
                // sent is close.
                if (targetDevice.DeviceTrayStatus.Equals(Device.TrayStatusClosed))
                {
                    status = targetDevice.TrayControl(Device.TrayCtrlOpen);
                }
                else
                {
                    status = targetDevice.TrayControl(Device.TrayCtrlClose);
                }
            }
            // Close runs even when Open failed, and in that case Open's status is the one
            // returned.
            targetDevice.Close();
            return status;
        }

        /// <summary>
        /// Burns the children of rootDriverItem onto the disc in the drive at zero-based index and
        /// returns a StorageError code.
        /// </summary>
        public int commonBurn(uint index,DirectoryInfoItem rootDriverItem)
        {
            int status = StorageError.None;
            Welrano.ManagedStorage.Device targetDevice = new Device();
            targetDevice.Open(index + 1, string.Empty);
            // Burning needs an optical drive in the ready state. Otherwise nothing is written and
            // DeviceNotReady is returned.
            if (targetDevice.DeviceType == Device.IsOptical && targetDevice.DeviceState == Device.DevStateReady)
            {
                // Files in the tree are placed under the disc root, so a top-level file a.txt
                // becomes /a.txt.
                string rootPath = "/";
                status = WriteVolume(targetDevice, rootDriverItem, rootPath);
            }
            else
            {
                status = StorageError.DeviceNotReady;
            }
            targetDevice.Close();
            return status;
        }

        /// <summary>
        /// Reads VolumeName from a Volume built on the device without Open or Mount being called on
        /// it, then closes the device.
        /// </summary>
        public string GetVolumeName(uint deviceIndex)
        {
            String volumeName = string.Empty;
            Device targetDevice;
            Volume volume = GetCurrentVolume(deviceIndex, out targetDevice);

            volumeName = volume.VolumeName;
            targetDevice.Close();
            return volumeName;
        }

        /// <summary>
        /// The opened device is returned through the out parameter so the caller can Close it once
        /// it is done with the volume.
        /// </summary>
        private Volume GetCurrentVolume(uint deviceIndex, out Device targetDevice)
        {
            targetDevice = new Device();
            targetDevice.Open(deviceIndex + 1, "");
            Volume targetVolume = new Volume(targetDevice);
            return targetVolume;
        }

        private void GetVolumeInfo(ref Volume vol)
        {
            Console.WriteLine("       Application ID: {0}", vol.ApplicationID);
            Console.WriteLine("           Block Size: {0}", vol.BlockSize);
            Console.WriteLine("Estimated Blocks Free: {0}", vol.EstimatedFreeBlocks);
            Console.WriteLine("Estimated Blocks Used: {0}", vol.EstimatedUsedBlocks);
            Console.WriteLine("          Blocks Free: {0}", vol.FreeBlocks);
            Console.WriteLine("      Number of Files: {0}", vol.NumFiles);
            Console.WriteLine("    Number of Folders: {0}", vol.NumFolders);
        }
        /// <summary>
        /// Walks the tree depth first in list order. It recurses into each DirectoryInfoItem and
        /// copies each other item from disk, and returns the first failing status.
        /// </summary>
        private int TraverseDirectory(ref Volume volume, DirectoryInfoItem rootDriverItem, string destPath)
        {
            int status = StorageError.None;
            string rootPath = "/";
            string windowsPath = "\\";
            // An empty folder writes nothing and counts as success.
            if (rootDriverItem.FileSystemInfoItemList.Count == 0)
            {
                return StorageError.None;
            }
            foreach (FileSystemInfoItem fileSystemInfoItem in rootDriverItem.FileSystemInfoItemList)
            {
                if (fileSystemInfoItem is DirectoryInfoItem)
                {
                    string newDstPath = destPath + fileSystemInfoItem.DisplayFileName;
                    // The trailing slash lets child names be appended directly. For example, "/"
                    // plus folder Photos gives "/Photos/".
                    if (!newDstPath.EndsWith(rootPath))
                    {
                        newDstPath = newDstPath + rootPath;
                    }
                    // A failure deeper in the tree stops the whole walk, and later siblings are
                    // not written.
                    status = TraverseDirectory(ref volume, (DirectoryInfoItem)fileSystemInfoItem, newDstPath);
                    if (status != StorageError.None)
                    {
                        return status;
                    }
                    continue;
                }
                // A file named a.jpg with SourceFilePath C:\Pics under destPath /Photos/ is copied
                // from C:\Pics\a.jpg to /Photos/a.jpg.
                String sourceFile = fileSystemInfoItem.SourceFilePath + windowsPath + fileSystemInfoItem.SourceFileName;
                String destFileName = destPath + fileSystemInfoItem.DisplayFileName;
                // Create a new file from a file on the hard disk
                status = volume.CreateEntryFromHD(sourceFile, destFileName, RTFile.CreateParents | RTFile.CreateOverwrite);
                if (status != StorageError.None)
                {
                    return status;
                }
            }
            return status;
        }

        /// <summary>
        /// Copies a disk file into the volume in chunks of up to 32768 bytes. A 70000-byte file
        /// goes as 32768, 32768 and 4464 bytes.
        /// </summary>
        private int WriteFile(ref Volume volume, string srcPath, ref string dstPath)
        {
            RTFile file = new RTFile(volume);
            FileInfo info = new FileInfo(srcPath);
            if (!info.Exists)
            {
                return StorageError.FileNotFound;
            }
            FileStream fs = new FileStream(srcPath, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            RTFile.OpenMode wrMode = RTFile.OpenMode.Write;
            int status = file.Open(dstPath, wrMode);
            if (status != StorageError.None)
            {               
                return status;
            }
            ulong fileSize = (ulong)fs.Length;
            uint bytesToRead = 32768;
            ulong filePos = 0;
            uint lastPercent = 0;
            uint bytesWritten = 0;
            Console.WriteLine("Writing File [{0}]", dstPath);
            while (filePos < fileSize)
            {
                // Only the last chunk is shortened, to the bytes still left.
                if (bytesToRead > (uint)(fileSize - filePos))
                {
                    bytesToRead = (uint)(fileSize - filePos); 
                }
                byte[] bytes = br.ReadBytes((int)bytesToRead);
                status = file.Write(bytesToRead, bytes, out bytesWritten);
                // A short write counts as WriteError even when Write itself reported success.
                if (bytesWritten != bytesToRead)
                {
                    status = StorageError.WriteError;
                }
                if (status != StorageError.None)
                {
                    break;
                }
                filePos += bytesToRead;
                // Integer percent of the bytes written so far. For the 70000-byte example this
                // gives 46, 93 and then 100, and only 100 is printed because just multiples of 10
                // are logged. A zero-length file skips the loop, so there is no division by zero.
                uint currentPercent = (uint)(filePos * 100 / fileSize);
                if (lastPercent != currentPercent)
                {
                    lastPercent = currentPercent;
                    if ((lastPercent % 10) == 0)
                    {
                        Console.WriteLine("Wrote {0}%", lastPercent);
                    }
                }
            }
            int closeStatus = file.Close();
            file.Dispose();
            br.Close();
            fs.Close();
            // A write failure takes precedence over the result of Close.
            return status != StorageError.None ? status : closeStatus;
        }

        /// <summary>
        /// The same single CreateEntryFromHD call that TraverseDirectory makes for each file, with
        /// the paths logged first.
        /// </summary>
        private int WriteFileFromHD(ref Volume volume, ref string srcPath, ref string dstPath)
        {
            Console.WriteLine("The srcPath is " + srcPath+ "     The dstPath is ="  + dstPath);
            return volume.CreateEntryFromHD(srcPath, dstPath, RTFile.CreateParents | RTFile.CreateOverwrite);
        }

        /// <summary>
        /// Opens the volume, prepares a file system for mastering, writes the tree under destPath,
        /// then runs Prepare and Flush, stopping at the first failing status.
        /// </summary>
        private int WriteVolume(Device targetDevice, DirectoryInfoItem rootDriverItem, string destPath)
        {
            Volume targetVolume = new Volume(targetDevice);
            Volume.InfoCallback infoCallback = null;
            // No InfoCallback or context is supplied to any volume call here. If Open fails, the
            // method returns without calling Close.
            int status = targetVolume.Open(infoCallback, IntPtr.Zero);
            if (status != StorageError.None)
            {
                return status;
            }
            uint fsType = targetVolume.FileSystemType;
            // A file system type of 0 leads to creating a new file system with the FSISOLevel2Long
            // and FSUDF102 flags, labelled with the root item's DisplayFileName. Any other type is
            // mounted in Mastering mode instead.
            if (fsType == 0)
            {
                status = targetVolume.Create(Volume.FSISOLevel2Long | Volume.FSUDF102,
                            rootDriverItem.DisplayFileName,
                            Volume.Mastering,
                            infoCallback, IntPtr.Zero);
            }
            else
            {
                status = targetVolume.Mount(Volume.Mastering, 
                            infoCallback, IntPtr.Zero);
            }
            // From here on, every exit closes the volume that Open succeeded on.
            if (status != StorageError.None)
            {
                targetVolume.Close();
                return status;
            }
            status = TraverseDirectory(ref targetVolume, rootDriverItem, destPath);
            if (status != StorageError.None)
            {
                targetVolume.Close();
                return status;
            }
            if (status == StorageError.None)
            {
                // Prepare and then Flush, both with the Border option, each run only while the
                // status is still None. Close follows whatever the outcome.
                status = targetVolume.Prepare(
                      Volume.FlushBorderOptions.Border, 
                      0,
                      infoCallback, IntPtr.Zero);
            }
            if (status == StorageError.None)
            {
                status = targetVolume.Flush(
                      Volume.FlushBorderOptions.Border, 
                      0,
                      infoCallback, IntPtr.Zero);
            }  
            targetVolume.Close();
            return status; 
        }

        /// <summary>
        /// Passes deviceIndex to Open unchanged, without the +1 the other methods add. An optical
        /// drive must also grant an exclusive lock and report ready.
        /// </summary>
        private int OpenDevices(ref Device targetDevice,  ref  string targetPaths, ref uint deviceIndex)
        {
            int status = 0;
            int UIindex = 0;
            // Open the device
            Device tempDevice = new Device();
            status = tempDevice.Open(deviceIndex, targetPaths);
            if (status == StorageError.None)
            {
                if (tempDevice.DeviceType == Device.IsOptical)
                {
                    // Attempt to obtain an exclusive lock on the drive
                    string currentLockHolder = string.Empty;
                    // The lock is requested under a fixed owner name. When it is refused,
                    // currentLockHolder receives the name of the current holder for the message.
                    status = tempDevice.ExclusiveAccess(Device.ExclusiveAccessType.Lock, "CSTestApp", out currentLockHolder);
                    if (status != StorageError.None)
                    {
                        Console.WriteLine("Device [{0}] is in use by [{1}].", targetPaths[UIindex], currentLockHolder);
                        tempDevice.Close();
                        return status;
                    }
                    // Readiness is checked only after the lock is held. A drive that isn't ready
                    // is closed and reported as DeviceNotReady.
                    if (tempDevice.DeviceState != Device.DevStateReady)
                    {
                        Console.WriteLine("Device [{0}] is not ready or no media is present.", targetPaths[UIindex]);
                        tempDevice.Close();
                        return StorageError.DeviceNotReady;
                    }
                }
                // targetDevice is assigned only on success and keeps its old value otherwise. A
                // non-optical device is assigned without any lock or readiness check.
                targetDevice = tempDevice;
            }
            return status;
        }


        /// <summary>
        /// Reads a volume file through to its end in chunks of up to 32768 bytes and discards the
        /// data. It returns ReadError if the file position ever differs from the bytes counted.
        /// </summary>
        private int ReadFile(ref Volume vol, ref string path)
        {
            RTFile file = new RTFile(vol);
            RTFile.OpenMode openMode = RTFile.OpenMode.Read;
            int status = file.Open(path, openMode);
            if (status != StorageError.None)
            {
                return status;
            }
            GetFileInfo(vol.VolumeFormatType, vol.FileSystemType, ref file);
            ulong fileSize = file.Size;
            uint bytesToRead = 32768;
            ulong filePos = 0;
            uint bytesRead = 0;
            uint lastPercent = 0;
            // The buffer is reused for full chunks and replaced by an exact-size one for the last,
            // shorter chunk.
            byte[] bytes = new byte[(uint)bytesToRead];
            while (filePos < fileSize)
            {
                if (bytesToRead > fileSize - filePos)
                {
                    bytesToRead = (uint)(fileSize - filePos);
                    bytes = new byte[(uint)bytesToRead];
                }
                status = file.Read(bytesToRead, bytes, out bytesRead);

                if (status != StorageError.None)
                {
                    break;
                }
                filePos += bytesToRead;
                ulong currentPos = file.CurrentPosition;
                // After each chunk, the file's own position must equal the running total. For
                // example, after two full chunks both must be 65536.
                if (currentPos != filePos)
                {
                    Console.WriteLine("ERROR: File read out of position. Expected [{0}]; Actual [{1}]", filePos, currentPos);
                    status = StorageError.ReadError;
                    break;
                }
                // Same integer progress as in WriteFile. Only a change that lands on a multiple of
                // 10 is printed.
                uint currentPercent = (uint)(filePos * 100 / fileSize);
                if (lastPercent != currentPercent)
                {
                    lastPercent = currentPercent;
                    if ((lastPercent % 10) == 0)
                    {
                        Console.WriteLine("Read {0}%", lastPercent);
                    }
                }
            }
            file.Close();
            file.Dispose();
            return status;
        }

        /// <summary>
        /// Prints the file's properties to the console. The CGMS line appears only for the CDXA
        /// format, and the Mac extension lines only when the file carries that data.
        /// </summary>
        private void GetFileInfo(Volume.FormatType format, uint fsType, ref RTFile file)
        {
            Console.WriteLine("       File Name: {0}", file.Name);
            Console.WriteLine("       File Size: {0}", file.Size);
            Console.WriteLine("        File LBA: {0}", file.LBA);
            Console.WriteLine("Current Position: {0}", file.CurrentPosition);
            Console.WriteLine("   Realtime Flag: {0}", file.Realtime);
            if (format == Volume.FormatType.CDXA)
            {
                // Displayed only for CDXA format
                RTFile.CgmsInfo cgms = file.Cgms;
                if (cgms != null)
                {
                    Console.WriteLine("            CGMS: {0}", cgms);
                }
            }
            
            // Not displayed if file does not have extended info
            RTFile.MacExtHFSType macExtHFS = file.MacExtHFS;
            if (macExtHFS != null)
            {
                Console.WriteLine("       MacExtHFS: {0}", macExtHFS);
            }
            // Not displayed if file does not have extended info
            RTFile.MacExtProDosType macExtProDos = file.MacExtProDos;
            if (macExtProDos != null)
            {
                Console.WriteLine("    MacExtProDos: {0}", macExtProDos);
            }
        }

        /// <summary>
        /// Prints every MediaProp_Type value of the device, one enum name at a time, each formatted
        /// according to which property it is.
        /// </summary>
        public void GetMediaInfo(Device device)
        {
            Device.MediaProp_Type mediaProp = Device.MediaProp_Type.MedProp_Universal;
            string[] propNames = Enum.GetNames(mediaProp.GetType());
            foreach (string propName in propNames)
            {
                mediaProp = (Device.MediaProp_Type)Enum.Parse(typeof(Device.MediaProp_Type), propName);
                Console.WriteLine("Property: {0}", propName);
                // Each property is queried at offset 0. The unboxing casts below throw
                // InvalidCastException unless the boxed value has exactly the cast type.
                object value = device.GetMediaObjectProperty(mediaProp, 0, null);
                if (mediaProp == Device.MediaProp_Type.MedProp_State)
                {
                    Console.WriteLine("   Value: {0}", DeviceUtil.GetStringFromMediaState((uint)value));
                }
                else if (mediaProp == Device.MediaProp_Type.MedProp_AvailMedia)
                {
                    Console.WriteLine("   Value: {0}", DeviceUtil.GetStringFromMediaType((ulong)value));
                }
                else if (mediaProp == Device.MediaProp_Type.MedProp_WriteRate ||
                    mediaProp == Device.MediaProp_Type.MedProp_ReadRate)
                {
                    // The raw rate is printed followed by the text X/100.
                    Console.WriteLine("   Value: {0} X/100", (uint)value);
                }
                else if (mediaProp == Device.MediaProp_Type.MedProp_DeviceProfile ||
                    mediaProp == Device.MediaProp_Type.MedProp_AvailWriteSpeeds ||
                    mediaProp == Device.MediaProp_Type.MedProp_AvailReadSpeeds ||
                    mediaProp == Device.MediaProp_Type.MedProp_CDText_Mask )
                {
                    Console.Write("   Value: ");
                }
                else if (mediaProp == Device.MediaProp_Type.MedProp_RegionCode)
                {
                    uint value2 = (uint)value;
                    // Regions 1 to 8 are tested against bits 2 to 256. For example, a value of 6
                    // includes regions 1 and 2 and excludes the rest.
                    for (int i = 1; i <= 8; ++i)
                    {
                        if (((value2 & Convert.ToInt32(Math.Pow(2, i))) != 0))
                        {
                            Console.WriteLine("  Region: {0} is included.", i);
                        }
                        else
                        {
                            Console.WriteLine("  Region: {0} is excluded.", i);
                        }
                    }
                }

                else if (mediaProp == Device.MediaProp_Type.MedProp_RawDAO_RAWMULTISESSION
                        || mediaProp == Device.MediaProp_Type.MedProp_WriteRateCurrent)
                {
                    Console.WriteLine("   Value: {0}", value);
                }
                else if (propName.StartsWith("MedProp_CDText_"))
                {
                    Console.Write("   Value:");
                    // The CDText_Mask property itself is caught by the earlier branch, so it never
                    // reaches this one. Its offsets select which entries of the current CD-Text
                    // property are printed on one line.
                    System.ValueType[] offsets = (System.ValueType[])device.GetMediaObjectProperty(Device.MediaProp_Type.MedProp_CDText_Mask, 0, null);
                    // A null mask prints only the label and an empty line end.
                    int length = offsets != null ? offsets.Length : 0;
                    for (int i = 0; i < length; ++i)
                    {
                        value = device.GetMediaObjectProperty(mediaProp, (uint)offsets[i], null);
                        Console.Write(" {0}", value);
                    }
                    Console.WriteLine();
                }
                else
                {
                    Console.WriteLine("   Value: {0}", value);
                }

                if (mediaProp == Device.MediaProp_Type.MedProp_AvailSpaceBlocks)
                {
                    // Space has been specified in terms of physical blocks (AvailSpaceBlocks):
                    uint availableSpaceBlocks = (uint)value;
                }
            }
        }
    }
}
