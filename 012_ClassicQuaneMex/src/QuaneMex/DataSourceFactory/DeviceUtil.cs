/*
 * Converts values from the Welrano storage library into readable text, and maps audio file
 * extensions to and from FileType. Media types, driver types and volume protection are matched by
 * exact equality against the library's constants. Media state, device protection and UDF
 * permissions are treated as bit sets, with one word or letter added for each set bit. GetFileInfo
 * prints an RTFile's properties to the console and uses the date and UDF-permission helpers to
 * format its values. The converters are static except GetFileInfo and the private helpers it
 * shares with them.
 */
using System;
using System.IO;

using Welrano.ManagedStorage;
using FileType = Welrano.ManagedStorage.Audio.FileType;

namespace QuaneMex.DataSourceFactory
{
    class DeviceUtil
    {
        /// <summary>
        /// These fifteen single-bit masks form three five-bit groups: Other uses bits 0-4, Group
        /// uses bits 5-9 and Owner uses bits 10-14. Within each group the order is execute, write,
        /// read, change attributes, delete. GetPermissionStr uses them as case labels, so they must
        /// stay distinct constants.
        /// </summary>
        const uint OtherExecute = 0x1;
        const uint OtherWrite = 0x2;
        const uint OtherRead = 0x4;
        const uint OtherChAttr = 0x8;
        const uint OtherDelete = 0x10;
        const uint GroupExecute = 0x20;
        const uint GroupWrite = 0x40;
        const uint GroupRead = 0x80;
        const uint GroupChAttr = 0x100;
        const uint GroupDelete = 0x200;
        const uint OwnerExecute = 0x400;
        const uint OwnerWrite = 0x800;
        const uint OwnerRead = 0x1000;
        const uint OwnerChAttr = 0x2000;
        const uint OwnerDelete = 0x4000;

        /// <summary>
        /// The constructor is private, so code outside this class reaches the helpers through the
        /// type rather than through an instance.
        /// </summary>
        private DeviceUtil()
        {
        }

        /// <summary>
        /// Compares val for exact equality with each Device media constant in turn and returns the
        /// label of the first match. A value that combines several constants, or matches none,
        /// returns "Unknown". If two constants ever shared a value, the earlier branch would win,
        /// so QflixPro is tested before Qflix.
        /// </summary>
        public static string GetStringFromMediaType(UInt64 val)
        {
            if (val == Device.MediaIsBdr)
            {
                return "BD-R";
            }
            else if (val == Device.MediaIsBdre)
            {
                return "BD-RE";
            }
            else if (val == Device.MediaIsBdrom)
            {
                return "BD-ROM";
            }
            else if (val == Device.MediaIsCdr)
            {
                return "CD-R";
            }
            else if (val == Device.MediaIsCdRom)
            {
                return "CD-ROM";
            }
            else if (val == Device.MediaIsCdrw)
            {
                return "CD-RW";
            }
            else if (val == Device.MediaIsDdCdr)
            {
                return "DD-CD-R";
            }
            else if (val == Device.MediaIsDdCdrom)
            {
                return "DD-CD-ROM";
            }
            else if (val == Device.MediaIsDdCdrw)
            {
                return "DD-CD-RW";
            }
            else if (val == Device.MediaIsDvdpr)
            {
                return "DVD+R";
            }
            else if (val == Device.MediaIsDvdpr9)
            {
                return "DVD+R9";
            }
            else if (val == Device.MediaIsDvdprw)
            {
                return "DVD+RW";
            }
            else if (val == Device.MediaIsDvdr)
            {
                return "DVD-R";
            }
            else if (val == Device.MediaIsDvdr9)
            {
                return "DVD-R9";
            }
            else if (val == Device.MediaIsDvdRam)
            {
                return "DVD-RAM";
            }
            else if (val == Device.MediaIsDvdRom)
            {
                return "DVD-ROM";
            }
            else if (val == Device.MediaIsDvdrw)
            {
                return "DVD-RW";
            }
            else if (val == Device.MediaIsHdDvdr)
            {
                return "HD-DVD-R";
            }
            else if (val == Device.MediaIsHdDvdRom)
            {
                return "HD-DVD-ROM";
            }
            else if (val == Device.MediaIsHdDvdrw)
            {
                return "HD-DVD-RW";
            }
            else if (val == Device.MediaIsQFlixPro)
            {
                return "QflixPro";
            }
            else if (val == Device.MediaIsQFlix)
            {
                return "Qflix";
            }
            else if (val == Device.MediaIsDVDDownload)
            {
                return "DVDDownload";
            }

            return "Unknown";
        }

        /// <summary>
        /// Treats val as a bit set. Each Device state flag that is present adds its word and a
        /// trailing space, always in this fixed order. For example, the blank and writable bits
        /// give "Blank Writable ", with the trailing space kept. Zero gives an empty string, not a
        /// word such as "None".
        /// </summary>
        public static string GetStringFromMediaState(UInt32 val)
        {
            string msg = string.Empty;

            if ((val & Device.MediaIsErasable) != 0)
            {
                msg += "Erasable ";
            }

            if ((val & Device.MediaIsAppendable) != 0)
            {
                msg += "Appendable ";
            }

            if ((val & Device.MediaIsBlank) != 0)
            {
                msg += "Blank ";
            }

            if ((val & Device.MediaIsInvisible) != 0)
            {
                msg += "Invisible ";
            }

            if ((val & Device.MediaIsProtected) != 0)
            {
                msg += "Protected ";
            }

            if ((val & Device.MediaIsReadable) != 0)
            {
                msg += "Readable ";
            }

            if ((val & Device.MediaIsRewritable) != 0)
            {
                msg += "Rewritable ";
            }

            if ((val & Device.MediaIsWritable) != 0)
            {
                msg += "Writable ";
            }

            return msg;
        }

        /// <summary>
        /// This is the reverse of GetAudioFileType for the listed types: a lowercase extension with
        /// no leading dot. AutoDetect and any other value give an empty string. Aliases do not
        /// round-trip: "raw" comes back as "pcm", and "aif" or "aifc" come back as "aiff".
        /// </summary>
        public static string GetAudioFileExtension(FileType type)
        {
            switch (type)
            {
                case FileType.PCM:
                    return "pcm";
                case FileType.WAV:
                    return "wav";
                case FileType.MP3:
                    return "mp3";
                case FileType.WMA:
                    return "wma";
                case FileType.M4A:
                    return "m4a";
                case FileType.OGG:
                    return "ogg";
                case FileType.AAC:
                    return "aac";
                case FileType.AIFF:
                    return "aiff";
                case FileType.FLAC:
                    return "flac";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Accepts only exact matches with the four SDKProperties driver values. Any other value,
        /// including combined flags, returns an empty string rather than a placeholder word.
        /// </summary>
        public static string GetStringFromDriverType(UInt32 val)
        {
            if (val == SDKProperties.Driver_Best)
            {
                return "Best";
            }
            else if (val == SDKProperties.Driver_Any)
            {
                return "Any";
            }
            else if (val == SDKProperties.Driver_Imapi)
            {
                return "IMAPI";
            }
            else if (val == SDKProperties.Driver_Pxhelp)
            {
                return "PxHelp";
            }

            return string.Empty;
        }


        /// <summary>
        /// Matching ignores case and expects no leading dot, so "MP3" works but ".mp3" returns
        /// AutoDetect; null input throws.
        /// </summary>
        public static FileType GetAudioFileType(string extension)
        {
            string ext = extension.ToLower();

            // Several spellings share one type: "raw" maps to PCM, and "aif", "aifc" and "aiff"
            // all map to AIFF.
            if (ext == "pcm" || ext == "raw")
            {
                return FileType.PCM;
            }
            else if (ext == "wav")
            {
                return FileType.WAV;
            }
            else if (ext == "mp3")
            {
                return FileType.MP3;
            }
            else if (ext == "wma")
            {
                return FileType.WMA;
            }
            else if (ext == "m4a")
            {
                return FileType.M4A;
            }
            else if (ext == "ogg")
            {
                return FileType.OGG;
            }
            else if (ext == "aac")
            {
                return FileType.AAC;
            }
            else if (ext == "aif" || ext == "aifc" || ext == "aiff")
            {
                return FileType.AIFF;
            }
            else if (ext == "flac")
            {
                return FileType.FLAC;
            }

            // Unrecognised input, including an empty string, falls through to AutoDetect, so
            // callers cannot tell an unknown extension from a deliberate request to detect the
            // format.
            return FileType.AutoDetect;
        }



        /// <summary>
        /// Writes one labelled console line per field in a fixed order. UDF permissions are printed
        /// only for the UDF revisions and the bridge type. CGMS is printed only for the SVDCD
        /// format. Each optional block (CGMS, dates, Mac extensions) is skipped when the property
        /// returns null. The ref parameter is only read here.
        /// </summary>
        public void GetFileInfo(Volume.FormatType format, UInt32 fsType,
                                        ref RTFile file)
        {
            Console.WriteLine("       File Name: {0}", file.Name);
            Console.WriteLine("       File Size: {0}", file.Size);
            Console.WriteLine("        File LBA: {0}", file.LBA);
            Console.WriteLine("Current Position: {0}", file.CurrentPosition);
            Console.WriteLine("   Realtime Flag: {0}", file.Realtime);
            // Each UDF revision constant and the bridge type are listed one by one, so a new UDF
            // revision printed no permissions until it was added to this condition.
            if (fsType == Volume.FSUDF102 ||
                fsType == Volume.FSUDF15 ||
                fsType == Volume.FSUDF2 ||
                fsType == Volume.FSUDF201 ||
                fsType == Volume.FSUDF25 ||
                fsType == Volume.FSUDF26 ||
                fsType == Volume.FSBridge)
            {
                Console.WriteLine("  UDFPermissions: {0}",
                                  GetStringFromUDFPerms(file.UDFPermissions));
            }

            if (format == Volume.FormatType.SVDCD)
            {
                RTFile.CgmsInfo cgms = file.Cgms;

                if (null != cgms)
                {
                    Console.WriteLine("            CGMS: {0}", cgms.ToString());
                }
            }

            // The same local holds the created date and then the modified date. Each is checked
            // for null on its own before it is formatted.
            Volume.DateTime date;
            date = file.DateCreated;
            if (null != date)
            {
                Console.WriteLine("    Created Date: {0}", GetStringFromVolDate(date));
            }

            date = file.DateModified;
            if (null != date)
            {
                Console.WriteLine("   Modified Date: {0}", GetStringFromVolDate(date));
            }

            RTFile.MacExtHFSType macExtHFS = file.MacExtHFS;

            if (null != macExtHFS)
            {
                Console.WriteLine("       MacExtHFS: {0}", macExtHFS.ToString());
            }

            RTFile.MacExtProDosType macExtProDos = file.MacExtProDos;

            if (null != macExtProDos)
            {
                Console.WriteLine("    MacExtProDos: {0}", macExtProDos.ToString());
            }
        }

        /// <summary>
        /// Builds a System.DateTime from the volume date's fields. Out-of-range parts, such as
        /// month 0 or April 31, make the constructor throw. That exception is caught and logged,
        /// and the method returns an empty string, so the caller still prints its label. Successful
        /// output uses the current culture's format.
        /// </summary>
        string GetStringFromVolDate(Volume.DateTime date)
        {
            if (null != date)
            {
                try
                {
                    System.DateTime tmp = new System.DateTime((Int32)date.year,
                                                       (Int32)date.month,
                                                       (Int32)date.day,
                                                       (Int32)date.hour,
                                                       (Int32)date.minute,
                                                       (Int32)date.second);
                    return tmp.ToString();
                }
                catch (System.Exception e)
                {
                    Console.WriteLine("Failed to convert date: {0}", e.ToString());
                }
            }

            return string.Empty;
        }
        /// <summary>
        /// Only AACS and CSS are named. Every other enum value, including values added later, reads
        /// "None".
        /// </summary>
        string GetStringFromVolProt(Volume.ContentProtectionType val)
        {
            if (val == Volume.ContentProtectionType.AACS)
            {
                return "AACS";
            }
            else if (val == Volume.ContentProtectionType.CSS)
            {
                return "CSS";
            }

            return "None";
        }

        /// <summary>
        /// Zero returns "None" at once. Otherwise each known bit adds its word and a trailing
        /// space, for example "Qflix 2048 " when the Qflix consumer bit and the 2048 bit are set. A
        /// nonzero value with none of these bits set returns an empty string, not "None".
        /// </summary>
        string GetStringFromDeviceProtection(UInt32 val)
        {
            if (val == 0)
            {
                return "None";
            }

            string prot = string.Empty;

            if (0 != (val & Device.ProtectionTypeDVDDownloadCSS))
            {
                prot += "DVDDownload ";
            }
            if (0 != (val & Device.ProtectionTypeQflixConsumerCSS))
            {
                prot += "Qflix ";
            }
            if (0 != (val & Device.ProtectionTypeQflixCSS))
            {
                prot += "QflixPro ";
            }

            if (0 != (val & Device.ProtectionType2064))
            {
                prot += "2064 ";
            }
            if (0 != (val & Device.ProtectionType2054))
            {
                prot += "2054 ";
            }
            if (0 != (val & Device.ProtectionType2048))
            {
                prot += "2048 ";
            }
            return prot;
        }

        /// <summary>
        /// Returns one letter when the permission bit is set in flags, and "-" otherwise. The
        /// switch maps the same right in all three groups to the same letter, so only a letter's
        /// position in the result shows which group it belongs to. A combined mask matches no case
        /// label and yields "-".
        /// </summary>
        static string GetPermissionStr(UInt32 flags, UInt32 permission)
        {
            if (0 != (flags & permission))
            {
                switch (permission)
                {
                    case OwnerRead:
                    case GroupRead:
                    case OtherRead: return "r";
                    case OwnerWrite:
                    case GroupWrite:
                    case OtherWrite: return "w";
                    case OwnerExecute:
                    case GroupExecute:
                    case OtherExecute: return "x";
                    case OwnerChAttr:
                    case GroupChAttr:
                    case OtherChAttr: return "c";
                    case OwnerDelete:
                    case GroupDelete:
                    case OtherDelete: return "d";
                }
            }
            return "-";
        }

        /// <summary>
        /// Builds a 15-character string in the order owner, group, other, and within each group
        /// read, write, execute, change attributes, delete. This is not bit order. For example,
        /// perms 0x1C00 (owner read, write and execute) gives "rwx" followed by twelve dashes. Bits
        /// above bit 14 are ignored.
        /// </summary>
        static string GetStringFromUDFPerms(UInt32 perms)
        {
            string str = string.Empty;

            str += GetPermissionStr(perms, OwnerRead);
            str += GetPermissionStr(perms, OwnerWrite);
            str += GetPermissionStr(perms, OwnerExecute);
            str += GetPermissionStr(perms, OwnerChAttr);
            str += GetPermissionStr(perms, OwnerDelete);
            str += GetPermissionStr(perms, GroupRead);
            str += GetPermissionStr(perms, GroupWrite);
            str += GetPermissionStr(perms, GroupExecute);
            str += GetPermissionStr(perms, GroupChAttr);
            str += GetPermissionStr(perms, GroupDelete);
            str += GetPermissionStr(perms, OtherRead);
            str += GetPermissionStr(perms, OtherWrite);
            str += GetPermissionStr(perms, OtherExecute);
            str += GetPermissionStr(perms, OtherChAttr);
            str += GetPermissionStr(perms, OtherDelete);

            return str;
        }
    }
}
