/*
 * Helpers for per-user storage paths and for sorting drives into physical or virtual by vendor.
 * The temp path comes from a per-user registry value when one is present and otherwise falls back
 * to a folder under roaming application data. GetAppDataPath uses local application data instead.
 * IsVirtualDriver treats any vendor missing from a text list beside the executable as virtual, and
 * the list is reloaded on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace QuaneMex.Global.Controls
{
    public class Utils
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that GetOptionTempFilePath opens.
        /// </summary>
        public static string REG_DDT_PATH = @"Software\Valletra\Valletra Burn";

        /// <summary>
        /// String value in that subkey; when it is non-empty, it replaces the default temp path.
        /// </summary>
        public static string REG_KEY_TEMPPATH = @"TempPath"; 

        /// <summary>
        /// 获取应用程序数据路径
        /// </summary>
        /// <returns></returns>
        public static string GetAppDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Valletra\QuaneMex";
        }

        /// <summary>
        /// 获取临时文件路径
        /// </summary>
        /// <returns></returns>
        public static string GetOptionTempFilePath()
        {
            // The default sits under roaming application data, while GetAppDataPath uses local
            // application data.
            string tempPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Valletra\QuaneMex";
            string tmp = string.Empty;
            try
            {
                RegistryKey localStat = Registry.CurrentUser;
                using (RegistryKey HKCU_Net = localStat.OpenSubKey(REG_DDT_PATH))
                {
                    if (HKCU_Net != null)
                    {
                        // The as-cast leaves tmp null when the value is missing or not a string,
                        // and any registry error is swallowed; both cases keep the default.
                        tmp = HKCU_Net.GetValue(REG_KEY_TEMPPATH) as string;
                    }
                }
            }
            catch (Exception)
            {
            }

            if (!string.IsNullOrEmpty(tmp))
            {
                tempPath = tmp;
            }
            return tempPath;
        }
        /// <summary>
        /// Upper-cases the vendor and reports virtual when it is not in the list. The list is never
        /// null, so a missing or empty config file marks every vendor virtual. deviceVender must
        /// not be null.
        /// </summary>
        public static bool IsVirtualDriver(string deviceVender)
        {
            List<string> physicalDeviceVenderList = GetPhysicalDriverVenderList();
            if (physicalDeviceVenderList != null)
            {
                if (!physicalDeviceVenderList.Contains(deviceVender.ToUpper()))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Builds a new list on each call, so the count check always passes and the file is read
        /// every time. Lines are trimmed, upper-cased and de-duplicated, so a blank line adds one
        /// empty entry. Read errors are swallowed, and the lines read before the failure are
        /// returned.
        /// </summary>
        public static List<string> GetPhysicalDriverVenderList()
        {
            List<string> venderList = new List<string>();
            if (venderList.Count == 0)
            {
                string configPath = AppDomain.CurrentDomain.BaseDirectory.ToString() + "DriveVenderConfig.txt";
                try
                {
                    if (File.Exists(configPath))
                    {
                        using (StreamReader sr = new StreamReader(configPath))
                        {
                            String line;
                            // Read lines from the file until the end of 
                            // the file is reached.
                            while ((line = sr.ReadLine()) != null)
                            {
                                line = line.Trim().ToUpper();
                                if (!venderList.Contains(line))
                                {
                                    venderList.Add(line);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    
                    
                }
            }
            return venderList;
        }
        
    }
}
