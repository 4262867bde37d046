/*
 * Loads UI text for the current Windows display language from an XML file beside the assembly and
 * exposes each string as a read-only property. The constructor resolves the file path, loads the
 * file when it exists and keeps its Root/Default element. Every property getter then runs a fresh
 * XPath lookup under that element, so a missing file or a missing key gives an empty string
 * instead of an exception. Strings containing %s markers are rewritten into .NET composite format
 * placeholders before they are returned.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Globalization;


namespace MelsaZa
{
    /// <summary>
    /// Construct once and then read properties; the file is loaded only in the constructor, so a UI
    /// language change after construction is not picked up.
    /// </summary>
    public class StringLoader
    {
        public StringLoader()
        {
            // The document exists even when no file is found; only node tells whether any strings
            // are available.
            documnet = new XmlDocument();
            string filePath = GetXMLPath();
            if (File.Exists(filePath))
            {
                // Load throws XmlException for malformed XML, and that exception propagates out of
                // the constructor.
                documnet.Load(filePath);
                // SelectSingleNode returns null when the file has no Root element with a Default
                // child; GetString then returns empty for every key.
                node = documnet.SelectSingleNode("Root/Default");
            }
        }

        private string GetXMLPath()
        {
            // The path is relative to the assembly's own folder, not the working directory, so the
            // lang folder must sit next to the assembly file.
            string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Three-letter Windows names choose the subfolder, for example DEU for de-DE gives
            // <assemblyDir>\lang\DEU\lang.xml.
            string cultureName = CultureInfo.CurrentUICulture.ThreeLetterWindowsLanguageName;
            string tmpFolderName = Path.Combine(assemblyPath, "lang");
            tmpFolderName = Path.Combine(tmpFolderName, cultureName);
            string xmlPath = Path.Combine(tmpFolderName, "lang.xml");

            //Default language is ENU
            if (!File.Exists(xmlPath))
            {
                // This fallback path is not checked here; if it is also missing, the constructor's
                // File.Exists check skips loading.
                xmlPath = Path.Combine(assemblyPath, "lang\\ENU\\lang.xml");
            }
            return xmlPath;
        }

        private string GetString(string strID)
        {
            if (node == null)
            {
                return string.Empty;
            }
            // strID is evaluated as an XPath expression relative to Default, so keys must be valid
            // element names; only the first matching child is used.
            XmlNode childNode = node.SelectSingleNode(strID);
            if (childNode != null)
            {
                // InnerText concatenates the text of all descendants, so any markup inside a
                // string element is flattened.
                return childNode.InnerText;
            }
            return string.Empty;
        }

        private string FormatString(string format)
        {
            string pattern = "%s";
            int argIndex = 0;
            // Each pass searches again from the start; the inserted "{n}" contains no %s, so the
            // loop runs once per marker and then stops.
            int pos = format.IndexOf(pattern);
            while (pos >= 0)
            {
                // Markers are numbered left to right: "Version %s build %s" becomes "Version {0}
                // build {1}", ready for string.Format with the arguments in the same order.
                format = format.Substring(0, pos) + "{" + argIndex.ToString() + "}" + format.Substring(pos + pattern.Length);
                argIndex++;
                pos = format.IndexOf(pattern);
            }
            return format;
        }

        /// <summary>
        /// Each getter re-queries the document on every read, so callers that read a value
        /// repeatedly may want to keep it.
        /// </summary>
        public string OptionTitle { get { return GetString("Options"); } }
        public string OptionCommonSetting { get { return GetString("Option_CommonSetting"); } }
        public string OptionRecordSetting { get { return GetString("Option_RecordSetting"); } }
        public string OptionIndividualSettings { get { return GetString("Option_IndividualSettings"); } }
        public string OptionGeneralTab { get { return GetString("Option_General"); } }
        public string OptionAdvancedTab { get { return GetString("Option_AdvancedTab"); } }
        public string OptionBrowse { get { return GetString("Option_Browse"); } }
        public string OptionRestoreDefaults { get { return GetString("Option_Restore_Defaults"); } }
        public string VerifyLevelOff { get { return GetString("Verify_Level_Off"); } }
        public string VerifyLevelBasic { get { return GetString("Verify_Level_Basic"); } }
        public string VerifyLevelAdvanced { get { return GetString("Verify_Level_Advanced"); } }
        public string VerifyLevelOffDescription { get { return GetString("Verify_Level_Off_Description"); } }
        public string VerifyLevelBasicDescription { get { return GetString("Verify_Level_Basic_Description"); } }
        public string VerifyLevelAdvancedDescription { get { return GetString("Verify_Level_Advanced_Description"); } }
        public string OptionApplyToAllDrivers { get { return GetString("Option_ApplyToAllDrivers"); } }
        public string OptionTemporaryFileLocation { get { return GetString("Option_Temporary_File_Location"); } }
        public string OptionSecureSwitch { get { return GetString("Option_Secure_Switch"); } }
        public string EnableQuaneMex { get { return GetString("Option_Enable_QuaneMex"); } }
        public string OptionDrives { get { return GetString("Option_Drives"); } }
        public string OptionLaunch { get { return GetString("Option_Launch"); } }
        public string Verification { get { return GetString("Verification"); } }
        public string OptionSecurity { get { return GetString("Option_Secure_Options"); } }
        public string OptionDriveSpeed { get { return GetString("Option_DriveSpeed"); } }
        public string OptionFileSystem { get { return GetString("Option_FileSystem"); } }
        public string OptionMode { get { return GetString("Option_Mode"); } }
        public string OptionForceCloseDisc { get { return GetString("Option_ForceCloseDisc"); } }
        public string OptionShowToolTips { get { return GetString("Option_ShowToolTips"); } }
        public string OptionSecureCheck { get { return GetString("Option_Secure_Check"); } }
        /// <summary>
        /// ": " is appended even when the key is missing, so these three properties return ": "
        /// rather than an empty string.
        /// </summary>
        public string DiscTypeCD { get { return GetString("Disc_Type_CD") + ": "; } }
        public string DiscTypeDVD { get { return GetString("Disc_Type_DVD") + ": "; } }
        public string DiscTypeBD { get { return GetString("Disc_Type_BD") + ": "; } }
        public string Enabled { get { return GetString("Enabled"); } }
        public string Hidden { get { return GetString("Hidden"); } }
        public string About { get { return GetString("About"); } }
        public string Ok { get { return GetString("Ok"); } }
        public string Cancel { get { return GetString("Cancel"); } }
        public string Apply { get { return GetString("Apply"); } }
        public string OptionFileSystemISOJol { get { return GetString("Option_FileSystem_ISOJol"); } }
        public string OptionFileSystemISOJolUDF { get { return GetString("Option_FileSystem_ISOJolUDF"); } }
        public string OptionFileSystemISO2 { get { return GetString("Option_FileSystem_ISO2"); } }
        public string OptionMode1 { get { return GetString("Option_Mode1"); } }
        public string OptionMode2 { get { return GetString("Option_Mode2"); } }
        public string Max { get { return GetString("Max"); } }
        /// <summary>
        /// Option_Version2 feeds OptionVersionFormat and Option_Version feeds
        /// OptionBuildInfoFormat; callers still pass the result to string.Format with one argument
        /// per %s.
        /// </summary>
        public string OptionVersionFormat { get { return FormatString(GetString("Option_Version2")); } }
        public string OptionBuildInfoFormat { get { return FormatString(GetString("Option_Version")); } }
        public string OptionDefaultPassword { get { return GetString("Password_Label_Left_TextBox"); } }
        public string OptionConfirmDefaultPassword { get { return GetString("Password_Confirm_Label_Left_TextBox"); } }
        public string OptionPasswordStrength { get { return GetString("Encryption_Mode_PasswordStrength"); } }
        public string OptionPasswordStrengthValue1 { get { return GetString("Encryption_Mode_PasswordStrength_Level1"); } }
        /// <summary>
        /// This property reads the Level4 key, not a Level2 key, so the XML must define
        /// Encryption_Mode_PasswordStrength_Level4.
        /// </summary>
        public string OptionPasswordStrengthValue2 { get { return GetString("Encryption_Mode_PasswordStrength_Level4"); } }
        public string OptionPasswordDescription1 { get { return GetString("DefaultPassword_Description1"); } }
        public string OptionPasswordDescription2 { get { return GetString("DefaultPassword_Description2"); } }
        public string OptionPasswordHint1 { get { return GetString("DefaultPassword_Strength_Hint1"); } }
        public string OptionPasswordHint2 { get { return GetString("DefaultPassword_Strength_Hint2"); } }
        public string OptionPasswordLowerCase { get { return GetString("DefaultPassword_Strength_LowerCase"); } }
        public string OptionPasswordUpperCase { get { return GetString("DefaultPassword_Strength_UpperCase"); } }
        public string OptionPasswordNumeralChar { get { return GetString("DefaultPassword_Strength_NumeralChar"); } }
        public string OptionPasswordSpecialChar { get { return GetString("DefaultPassword_Strength_SpecialChar"); } }
        public string OptionPasswordStrengthHint { get { return GetString("Password_Strength_Hint2"); } }
        public string OptionPasswordLowerCaseRetail { get { return GetString("Password_Strength_Hint_LowerCase_Retail"); } }
        public string OptionPasswordUpperCaseRetail { get { return GetString("Password_Strength_Hint_UpperCase_Retail"); } }
        public string OptionPasswordNumeralAndSpecialCharRetail { get { return GetString("Password_Strength_Hint_NumeralAndSpecialChar_Retail"); } }
        public string OptionPasswordNote { get { return GetString("Encryption_Mode_Descrption2"); } }
        public string OptionPasswordSave { get { return GetString("Save_DefaultPassword"); } }
        public string OptionPasswordBtnName { get { return GetString("Default_Password"); } }
        public string OptionOnlyShowOpticalDrives { get { return GetString("Only_Show_OpticalDrives"); } }
        public string OptionForcedPasswordBtnName { get { return GetString("Always_Use_This_Password"); } }
        public string OptionForcedSecureSwitch { get { return GetString("Option_Forced_Secure_Switch"); } }
        public string OptionAutoEditFileList { get { return GetString("Option_AutoEditFileList"); } }
        public string OptionAllowCompressData { get { return GetString("Option_AllowCompressData"); } }

        public string OptionMasterPassword { get { return GetString("Master_Password"); } }
        public string OptionMasterPasswordDesc { get { return GetString("Master_Password_Desc"); } }
        public string OptionEnableLogging { get { return GetString("Option_EnableLogging"); } }
        public string OptionAccessEncryptedOnly { get { return GetString("Access_EncryptedOnly"); } }
        public string OptionWritePermission { get { return GetString("Write_Permission"); } }
        public string OptionEnforceEncryption { get { return GetString("Enforce_Encrytpion"); } }
        public string OptionQuickerDelete { get { return GetString("Option_QuickerDelete"); } }
        public string OptionViewLogFile { get { return GetString("Option_ViewLogFile"); } }
        
        /// <summary>
        /// Kept for the object's lifetime because node belongs to this document.
        /// </summary>
        XmlDocument documnet;
        /// <summary>
        /// Holds the Default element, or null when no file was loaded or the file lacked
        /// Root/Default; GetString checks this before any lookup.
        /// </summary>
        XmlNode node;
    }
}
