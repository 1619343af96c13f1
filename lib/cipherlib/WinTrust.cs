/*
 * Checks a file's Authenticode signature through wintrust.dll. VerifyFile copies a file-info block
 * into unmanaged memory, points the trust data at it, and returns true only when WinVerifyTrust
 * returns 0. It shows no UI and does no revocation checks.
 */
using System;
using System.Runtime.InteropServices;

namespace cipherlib
{
    /// <summary>
    /// WinVerifyTrust with the generic Authenticode policy, checking the whole chain.
    /// </summary>
    internal static class WinTrust
    {
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// CharSet.Unicode makes pcwszFilePath marshal as a UTF-16 string pointer, which the wide
        /// API expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// The Guid is marshalled as a pointer to it (LPStruct), as the action argument needs.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        public static bool VerifyFile(string path)
        {
            var file = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = path };
            // This block is unmanaged, so the finally below must release it on every path,
            // including when marshalling or the call throws.
            IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(file));
            try
            {
                Marshal.StructureToPtr(file, filePtr, false);
                // dwStateAction stays 0, so no state handle is kept that would need a second call
                // to close.
                var data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    dwUIChoice = 2,          // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1,       // WTD_CHOICE_FILE
                    pFile = filePtr,
                    dwProvFlags = 0x80       // WTD_REVOCATION_CHECK_NONE
                };
                // Any non-zero result, such as for an unsigned, tampered or untrusted file, gives
                // false.
                return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the string copy made for pcwszFilePath, and it must run
                // before the block itself is freed.
                Marshal.DestroyStructure(filePtr, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(filePtr);
            }
        }
    }
}
