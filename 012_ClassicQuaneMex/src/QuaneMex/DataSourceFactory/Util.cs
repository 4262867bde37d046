/*
 * Static helpers for the data source tree: measuring a name length, stripping characters not
 * allowed in file names, formatting byte counts, loading images and shell file icons as WPF
 * bitmaps, and reading folder paths and per-drive name length limits. The limits and temp path
 * come from a registry subkey under the current user. Any registry read error is swallowed, and
 * the default value is used instead.
 */
using System;
using System.IO;

using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

namespace QuaneMex.DataSourceFactory
{
    using Interop = QuaneMex.Windows.Interop;

    class Util
    {
        /// <summary>
        /// Returns the character count, halved and rounded down as soon as any character is above
        /// 255: an 8-character ASCII name gives 8, and a 7-character name containing one such
        /// character gives 3.
        /// </summary>
        public static int getFileNameLength(string fileName)
        {
            int length = fileName.Length;
            bool hasWideChar = false;
            for (int i = 0; i < length; i++)
            {
                if (fileName[i] > 255)
                {
                    hasWideChar = true;
                    break;
                }
            }
            if (hasWideChar)
            {
                return length >> 1;
            }
            return length;
        }

        /// <summary>
        /// (R_i23268.@2009.07.20 : AAA5-153対応) ファイル名の禁則文字(\ / : * ? " < > |)を削除する
        /// </summary>
        /// <param name="instring"></param>
        /// <returns></returns>
        public static string TrimBadFileNameChars(string instring)
        {
            char[] characters = Path.GetInvalidFileNameChars();
            foreach ( char c in characters )
            {
                instring = instring.Replace(string.Format("{0}", c),"");
            }
          return instring;
        }

        /// <summary>
        /// Values of 10000 or more are divided once by 1024 and shown in KB, and with two units it
        /// goes no further: 20480 becomes "20 KB" and 9999 stays "9,999 B". The #,### pattern
        /// prints nothing for zero, giving " B" before the prefix below.
        /// </summary>
        public static string BitToStringFormat(double _bitCount)
        {
            string[] format = { "B", "KB" };
            int i = 0;
            while ((_bitCount >= 10000) && (i + 1 < format.Length))
            {
                i++;
                _bitCount /= 1024;
            }

            String strBits = String.Format("{0:#,###} {1}", _bitCount, format[i]);
            // 2010.04.09 : AAA-10136ファイルサイズが小さいと”0”が表示されるので、サイズに“0保全”をする。
            if (0 == _bitCount)
            {
                strBits = "0" + strBits;
            }

            return strBits;
        }
        /// <summary>
        /// OnLoad reads the whole image when EndInit runs; changSize decodes it at 16 by 16 pixels.
        /// </summary>
        public static BitmapImage GetBitmapImageAsUri(string strUri, bool changSize)
        {
            BitmapImage bmi = new BitmapImage();
            bmi.BeginInit();
            bmi.CacheOption = BitmapCacheOption.OnLoad;
            if (changSize)
            {
                bmi.DecodePixelWidth = 16;
                bmi.DecodePixelHeight = 16;
            }
            bmi.UriSource = new Uri(strUri);
            bmi.EndInit();

            return bmi;
        }
        /// <summary>
        /// Asks the shell for the icon of the given path and returns null when the call fails or
        /// gives no icon handle. The handle is released with DestroyIcon once the BitmapSource has
        /// been made from it.
        /// </summary>
        public static BitmapSource GetBitmapSourceAsFileFullName(string fileFullName)
        {
            Interop.SHFILEINFO shFileInfo = new Interop.SHFILEINFO();
            BitmapSource _bitmapSource = null;
            {
                if (Interop.Win32.SHGetFileInfo((fileFullName).ToString(), 0, out shFileInfo, (uint)Marshal.SizeOf(shFileInfo),
                                                    Interop.Win32.SHGFI.ICON) != 0)
                {
                    if (shFileInfo.hIcon != IntPtr.Zero)
                    {
                        _bitmapSource = Imaging.CreateBitmapSourceFromHIcon(shFileInfo.hIcon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        DestroyIcon(shFileInfo.hIcon);
                    }
                }
            }
            return _bitmapSource;
        }
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Local, non-roaming application data folder plus a fixed subfolder.
        /// </summary>
        public static string GetAppDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Valletra\QuaneMex";
        }
        /// <summary>
        /// Starts from the roaming application data folder plus the same subfolder. A non-empty
        /// TempPath string in the registry replaces it; a missing key, missing value or non-string
        /// value keeps the default.
        /// </summary>
        public static string GetOptionTempFilePath()
        {
            string AppDirPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Valletra\QuaneMex";
            string KeyValue = string.Empty;
            try
            {
                using (Microsoft.Win32.RegistryKey Regkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Util.REG_DDT_PATH))
                {
                    if (Regkey != null)
                    {
                        KeyValue = Regkey.GetValue(Util.REG_KEY_TEMPPATH) as string;
                    }
                }
            }
            catch (Exception)
            {
                //レジストリキー読み込みでエラー時エラーを異常終了させない
            }
            if (!string.IsNullOrEmpty(KeyValue))
            {
                AppDirPath = KeyValue;
            }
            return AppDirPath;
        }

        public static int FILE_NAME_LENGTH_DISC_DEFAULT = 106;
        public static int FILE_NAME_LENGTH_DISC_ISO_JOLIET_UDF = 106;
        public static int FILE_NAME_LENGTH_DISC_IS0LEVEL2_OR_OTHERS = 212;
        /// <summary>
        /// Reads the value named DriverRecordSettings plus the first character of drivePath, so
        /// "D:\" gives the name ending in D. An empty drivePath throws inside the try and also
        /// yields FILE_NAME_LENGTH_DISC_DEFAULT.
        /// </summary>
        public static int GetFileNameMaxLength(string drivePath)
        {
            int fileNameMaxLength = FILE_NAME_LENGTH_DISC_DEFAULT;
            string KeyValue = string.Empty;
            try
            {
                using (Microsoft.Win32.RegistryKey Regkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Util.REG_DDT_PATH))
                {
                    if (Regkey != null)
                    {
                        string key = REG_KEY_DRIVESETTING + drivePath[0];
                        KeyValue = Regkey.GetValue(key) as string;
                    }
                }
            }
            catch (Exception)
            {
                //レジストリキー読み込みでエラー時エラーを異常終了させない
            }
            if (!string.IsNullOrEmpty(KeyValue))
            {
                // Reads the character just before the last comma as a digit. For "x,1,y" the last
                // comma is at 3 and the character at 2 is 1, giving
                // FILE_NAME_LENGTH_DISC_ISO_JOLIET_UDF. A 2 gives
                // FILE_NAME_LENGTH_DISC_IS0LEVEL2_OR_OTHERS. Any other character, or no comma
                // (index -2), keeps the default.
                int iCommaPos = KeyValue.LastIndexOf(",") - 1;
                if ((0 <= iCommaPos) && (iCommaPos < KeyValue.Length))
                {
                    int iDiscTypeEncodingMode = KeyValue[iCommaPos] - '0';
                    if (0 == iDiscTypeEncodingMode || 1 == iDiscTypeEncodingMode)
                    {
                        fileNameMaxLength = FILE_NAME_LENGTH_DISC_ISO_JOLIET_UDF;
                    }
                    else if (2 == iDiscTypeEncodingMode)
                    {
                        fileNameMaxLength = FILE_NAME_LENGTH_DISC_IS0LEVEL2_OR_OTHERS;
                    }
                }
            }
            return fileNameMaxLength;
        }

        public static Microsoft.Win32.RegistryKey baseRegistry
            = Microsoft.Win32.Registry.CurrentUser;
        /// <summary>
        /// Subkey under CurrentUser opened by both registry readers above.
        /// </summary>
        public static String REG_DDT_PATH = @"Software\Valletra\Valletra Burn";
        public static String REG_KEY_TEMPPATH = @"TempPath";
        public static String REG_KEY_DRIVESETTING = @"DriverRecordSettings";

    }
}
