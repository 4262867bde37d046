/*
 * Declares platform-invoke entry points for the native AS_Archive.dll along with the enums and
 * struct they exchange. An engine handle comes from OpenEngine and is passed to OpenRestore to
 * obtain a restore handle. The restore handle is configured with SetupRestore command codes, read
 * with QueryRestore data codes, and run with StartRestore and StopRestore. The FindFirstFile,
 * FindNextFile and FindClose calls enumerate entries through a separate handle returned by
 * FindFirstFile.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace QuaneMex.Interop
{
    /// <summary>
    /// Filled by QueryRestore with the ParseState code. It has no StructLayout attribute, so C#
    /// default sequential layout with natural alignment applies. That puts three padding bytes
    /// after bIsComplete, and the field order must stay as it is for the native side to fill it
    /// correctly.
    /// </summary>
    public struct AS_Archive_ParseState
    {
        public byte bIsComplete;
        public int  AS_Status;
        public UInt64 nTotalSize;
        public UInt64 nParsedSize;
        public uint nParsedFileCount;
        public uint nParsedFolderCount;
        public uint nChildrenFile;
    }

    public class AS_Archive
    {
        /// <summary>
        /// The numeric values are what cross into SetupRestore, so renumbering a member changes
        /// which command the library receives.
        /// </summary>
        public enum AS_Archive_RestoreCmd
        {
            AS_Archive_RC_LoadProject   = 1,
            AS_Archive_RC_AddFile       = 2,
            AS_Archive_RC_RemoveFile    = 3,
            AS_Archive_RC_AddFolder     = 4,
            AS_Archive_RC_RemoveFolder  = 5,
            AS_Archive_RC_RemoveAllFiles= 6,
            AS_Archive_RC_DestPath      = 7,
            AS_Archive_RC_RegisterData  = 8,
            AS_Archive_RC_RegisterLoad  = 9,
            AS_Archive_RC_RegisterProgress = 10,
            AS_Archive_RC_ResisterDisc  = 11,
            AS_Archive_RC_RegisterOverwrite = 12,
            AS_Archive_RC_RegisterError = 13,
            AS_Archive_RC_VerifyPwd     = 14,
            AS_Archive_RC_SetWindowForVss = 15,
            AS_Archive_RC_SupportVss    = 16,
            AS_Archive_RC_RegisterIStrem = 17,
            AS_Archive_RC_VerifyEncryptionKey = 18,
            AS_Archive_RC_VerifyManager = 19,
            AS_Archive_RC_VerifyEncryption = 20,
            AS_Archive_RC_VerifyMasterName = 21,
            AS_Archive_RC_VerifyMasterKey = 22,

            // The names the restore code uses, by meaning.
            AS_Archive_AddCallback = AS_Archive_RC_LoadProject,
            /// <summary>
            /// Alias members share values with the RC members. For example,
            /// AS_Archive_PasswordCheck is 14, the same as AS_Archive_RC_VerifyPwd.
            /// </summary>
            AS_Archive_PasswordCheck = AS_Archive_RC_VerifyPwd,
            AS_Archive_SetPasswordString = AS_Archive_RC_VerifyEncryptionKey,
            AS_Archive_MasterKeyNameCheck = AS_Archive_RC_VerifyMasterName,
            AS_Archive_MasterPasswordCheck = AS_Archive_RC_VerifyMasterKey,
        }

        public enum AS_Archive_RestoreData
        {
            /// <summary>
            /// Members after the first count up from 1. ParseState is therefore 7, Encrypt 9,
            /// GroupIDEncrypt 15, GroupIDEncryptPASSWORD 16, MasterName 19 and MasterKeyEncrypt 20.
            /// </summary>
            AS_Archive_RD_ToastVersion = 1,
            AS_Archive_RD_SpannerVersion,
            AS_Archive_RD_VolNumber,
            AS_Archive_RD_DiscsetName,
            AS_Archive_RD_TotalSize,
            AS_Archive_RD_DateWritten,   
            AS_Archive_RD_ParseState, 
            AS_Archive_RD_RestoreState,
            AS_Archive_RD_Encrypt,
            AS_Archive_RD_Compress,
            AS_Archive_RD_GUID,
            AS_Archive_RD_OriginalPath,
            AS_Archive_RD_IndexSize,
            AS_Archive_RD_LastDisc,
            AS_Archive_RD_GroupIDEncrypt,
            AS_Archive_RD_GroupIDEncryptPASSWORD,
            AS_Archive_RD_Manager,
            AS_Archive_RD_DiscSetGUID,
            AS_Archive_RD_MasterName,
            AS_Archive_RD_MasterKeyEncrypt,

            // The names the restore code uses, by meaning.
            AS_Archive_OperationState = AS_Archive_RD_ParseState,
            /// <summary>
            /// Each alias takes its value from the member it names, so reordering the RD members
            /// above shifts the aliases too.
            /// </summary>
            AS_Archive_IsEncrypted = AS_Archive_RD_Encrypt,
            AS_Archive_IsGroupEncrypted = AS_Archive_RD_GroupIDEncrypt,
            AS_Archive_IsPasswordEncrypted = AS_Archive_RD_GroupIDEncryptPASSWORD,
            AS_Archive_GetMasterKeyName = AS_Archive_RD_MasterName,
            AS_Archive_IsMasterKeyEncrypted = AS_Archive_RD_MasterKeyEncrypt,
        }

        /// <summary>
        /// The engine handle comes back through the out parameter, and the int return carries the
        /// status.
        /// </summary>
        [DllImport("AS_Archive.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AS_Archive_OpenEngine(out IntPtr phEngine);

        [DllImport("AS_Archive.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AS_Archive_CloseEngine(IntPtr hEngine);

        /// <summary>
        /// This takes the command as a plain Int32, not an enum, and the string is marshalled as
        /// ANSI.
        /// </summary>
        [DllImport("AS_Archive.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AS_Archive_SetupEngine(IntPtr hEngine, Int32 eCmd, string str);

        [DllImport("AS_Archive.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AS_Archive_QueryEngine(IntPtr phEngine);

        /// <summary>
        /// The marshaller hands over a buffer of the StringBuilder's capacity, so nBufLen should
        /// not exceed the capacity the caller set.
        /// </summary>
        [DllImport("AS_Archive.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AS_Archive_GenKey(StringBuilder pszText, [MarshalAs(UnmanagedType.LPTStr)]StringBuilder pszBuff, uint nBufLen);

        [DllImport("AS_Archive.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AS_Archive_OpenRestore(IntPtr phEngine, out IntPtr phRestore);

        [DllImport("AS_Archive.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AS_Archive_CloseRestore(IntPtr phEngine);

        /// <summary>
        /// How LParam is read depends on eCmd, and any memory it points to must stay valid for the
        /// duration of the call.
        /// </summary>
        [DllImport("AS_Archive.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AS_Archive_SetupRestore(IntPtr hRestore, AS_Archive_RestoreCmd eCmd, IntPtr LParam);

        /// <summary>
        /// The three QueryRestore overloads pick the output shape by data code: a parse-state
        /// struct, a 32-bit unsigned value or a text buffer.
        /// </summary>
        [DllImport("AS_Archive.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AS_Archive_QueryRestore(IntPtr hRestore, AS_Archive_RestoreData eCmd, out AS_Archive_ParseState pRestoreData);
        [DllImport("AS_Archive.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AS_Archive_QueryRestore(IntPtr hRestore, AS_Archive_RestoreData eCmd, out uint pRestoreData);
        /// <summary>
        /// CharSet.Auto marshals this text as Unicode on current Windows, unlike the ANSI overloads
        /// above. The caller must give the StringBuilder enough capacity for the result.
        /// </summary>
        [DllImport("AS_Archive.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int AS_Archive_QueryRestore(IntPtr hRestore, AS_Archive_RestoreData eCmd, StringBuilder pszBuff);

        [DllImport("AS_Archive.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AS_Archive_StartRestore(IntPtr phEngine);

        [DllImport("AS_Archive.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AS_Archive_StopRestore(IntPtr phEngine);

        /// <summary>
        /// The returned handle feeds FindNextFile and is released with FindClose.
        /// </summary>
        [DllImport("AS_Archive.dll", EntryPoint = "AS_Archive_FindFirstFile")]
        public static extern IntPtr AS_Archive_FindFirstFile(IntPtr pHandle, [MarshalAs(UnmanagedType.LPTStr)]StringBuilder str, [Out] out AS_Archive_FindData fd);

        [DllImport("AS_Archive.dll", EntryPoint = "AS_Archive_FindNextFile")]
        public static extern int AS_Archive_FindNextFile(IntPtr pHandle,  [Out] out AS_Archive_FindData fd);

        [DllImport("AS_Archive.dll", EntryPoint = "AS_Archive_FindClose")]
        public static extern int AS_Archive_FindClose(IntPtr pHandle);
        
    }
}
