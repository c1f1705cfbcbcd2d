using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TelriLin.Contracts.Logging;

namespace TelriLin.Common.Utility
{
    /// <summary>
    /// Verifies the digital signature of files.
    /// </summary>
    sealed class WinTrustUtility
    {
        /// <summary>
        /// Generic verify policy (v2)
        /// </summary>
        const string WINTRUST_ACTION_GENERIC_VERIFY_V2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";

        /// <summary>
        /// Invalid handle value
        /// </summary>
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        // http://pinvoke.net/default.aspx/wintrust.WinVerifyTrust
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        static extern WinVerifyTrustResult WinVerifyTrust([In] IntPtr hwnd,
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, [In] WinTrustData pWVTData);

        /// <summary>
        /// Partial WinTrust.h for PInvoke
        /// </summary>

        #region Specifies the structs

        /// <summary>
        /// TinTrustData union dwUnionChoice.
        /// </summary>
        /// <remarks>
        /// pFile      : WINTRUST_FILE_INFO
        /// pCatalog   : WINTRUST_CATALOG_INFO
        /// pBlob      : WINTRUST_BLOB_INFO
        /// pSgnr      : WINTRUST_SGNR_INFO
        /// pCert      : WINTRUST_CERT_INFO
        /// </remarks>
        enum WinTrustDataChoice : uint
        {
            File        = 1,
            Catalog     = 2,
            Blob        = 3, 
            // Not used
            Signer      = 4, 
            // Not used
            Certificate = 5,
        }

        /// <summary>
        /// TinTrustData dwUIChoice
        /// </summary>
        enum WinTrustDataUIChoice : uint
        {
            All     = 1,
            None    = 2,
            NoBad   = 3,
            NoGood  = 4,
        }

        /// <summary>
        /// TinTrustData fdwRevocationChecks
        /// </summary>
        enum WinTrustDataRevocationChecks : uint
        {
            None        = 0x00000000,
            WholeChain  = 0x00000001,
        }

        /// <summary>
        /// TinTrustData dwUIContext
        /// </summary>
        enum WinTrustDataUIContext : uint
        {
            Execute = 0,
            Install = 1,
        }

        enum WinTrustDataStateAction : uint
        {
            Ignore          = 0x00000000,
            Verify          = 0x00000001,
            Close           = 0x00000002,
            AutoCache       = 0x00000003,
            AutoCacheFlush	= 0x00000004,
        }

        [Flags]
        enum WinTrustDataProvFlags : uint
        {
            UseIe4TrustFlag                         = 0x00000001,
            NoIe4ChainFlag                          = 0x00000002,
            NoPolicyUsageFlag                       = 0x00000004,
            RevocationCheckNone                     = 0x00000010,
            RevocationCheckEndCert                  = 0x00000020,
            RevocationCheckChain                    = 0x00000040,
            RevocationCheckChainExcludeRoot         = 0x00000080,
            SaferFlag                               = 0x00000100,
            HashOnlyFlag                            = 0x00000200,
            UseDefaultOsverCheck                    = 0x00000400,
            LifetimeSigningFlag                     = 0x00000800,
            CacheOnlyUrlRetrieval                   = 0x00001000,
            DisableMD2andMD4                        = 0x00002000
        }

        enum WinVerifyTrustResult : uint
        {
            /// <summary>
            /// Success
            /// </summary>
            Success             = 0,

            /// <summary>
            /// The trust verification action specified is not supported by the specified trust provider.
            /// </summary>
            ProviderUnknown     = 0x800B0001,

            /// <summary>
            /// The trust verification action specified is not supported by the specified trust provider.
            /// </summary>
            ActionUnknown       = 0x800B0002,

            /// <summary>
            /// The form specified for the subject is not one supported or known by the specified trust provider.
            /// </summary>
            SubjectFormUnknown  = 0x800B0003,

            /// <summary>
            /// The subject failed the specified verification action.
            /// </summary>
            SubjectNotTrusted   = 0x800B0004,

            /// <summary>
            /// TRUST_E_NOSIGNATURE - File was not signed.
            /// </summary>
            FileNotSigned       = 0x800B0100,

            /// <summary>
            /// TRUST_E_EXPLICIT_DISTRUST - Signer certificate is in the Untrusted list.
            /// </summary>
            SubjectExplicitlyDistrusted = 0x800B0111,

            /// <summary>
            /// TRUST_E_BAD_DIGEST - The signature of the file is invalid.
            /// </summary>
            SignatureOrFileCorrupt = 0x80096010,

            /// <summary>
            /// CERT_E_EXPIRED - A required certificate is not within its validity period when verifying against the current system clock or the timestamp in the signed file.
            /// </summary>
            SubjectCertExpired = 0x800B0101,

            /// <summary>
            /// CERT_E_REVOKED - The certificate was revoked by its authority
            /// </summary>
            SubjectCertificateRevoked = 0x800B010C,

            /// <summary>
            /// CERT_E_UNTRUSTEDROOT - A certification chain processed correctly but terminated in a root certificate which is not trusted by the trust provider.
            /// </summary>
            UntrustedRoot = 0x800B0109
        }

        /// <summary>
        /// The field order and types must match the native WINTRUST_FILE_INFO, because the class is
        /// copied byte for byte into unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustFileInfo : IDisposable
        {
            /// <summary>
            /// Native code reads cbStruct to check the layout, so this has to be the marshalled
            /// size and not the managed size.
            /// </summary>
            UInt32 StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            IntPtr pszFilePath;     // required,        file name to be verified
            IntPtr hFile = IntPtr.Zero; // optional,    open handle to FilePath
            IntPtr pgKnownSubject = IntPtr.Zero; // optional

            public WinTrustFileInfo(String filePath)
            {
                // The path is allocated in unmanaged memory, so this object must outlive the
                // verification call and be disposed to free it.
                pszFilePath = Marshal.StringToCoTaskMemAuto(filePath);
            }

            public void Dispose()
            {
                if (pszFilePath != System.IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pszFilePath);
                    pszFilePath = System.IntPtr.Zero;
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustData : IDisposable
        {
            /// <summary>
            /// The field order must match the native WINTRUST_DATA; adding, removing or reordering
            /// fields breaks the call.
            /// </summary>
            UInt32 StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            IntPtr PolicyCallbackData = IntPtr.Zero;
            IntPtr SIPClientData = IntPtr.Zero;

            // required: UI choice
            WinTrustDataUIChoice UIChoice = WinTrustDataUIChoice.None;

            // required: certificate revocation check options
            WinTrustDataRevocationChecks RevocationChecks;

            // required: which structure is being passed in?
            WinTrustDataChoice UnionChoice = WinTrustDataChoice.File;

            // individual file
            IntPtr FileInfoPtr;

            // required: what to do
            WinTrustDataStateAction StateAction;

            /// <summary>
            /// With StateAction left at Ignore, no state handle is returned, so there is no Close
            /// call to pair with it.
            /// </summary>
            IntPtr StateData = IntPtr.Zero;

            // optional: URL
            String URLReference;

            // required: no auth UI, no UI
            WinTrustDataProvFlags ProvFlags = WinTrustDataProvFlags.RevocationCheckChainExcludeRoot;

            // required: UI context
            WinTrustDataUIContext UIContext;

            /// <summary>
            /// Copies the file-info struct, including its path pointer, so the WinTrustFileInfo
            /// must not be disposed before this object is.
            /// </summary>
            public WinTrustData(WinTrustFileInfo fileInfo)
            {
                // VISTA or higher
                if (Environment.OSVersion.Version.Major > 6 ||
                    (Environment.OSVersion.Version.Major == 6 &&
                        (Environment.OSVersion.Version.Minor > 1 ||
                        (Environment.OSVersion.Version.Minor == 1 &&
                            !string.IsNullOrEmpty(Environment.OSVersion.ServicePack)))))
                {
                    // Set only for version 6.1 with a service pack, or anything newer; older
                    // systems get just the chain revocation flag.
                    ProvFlags |= WinTrustDataProvFlags.DisableMD2andMD4;
                }

                // Setup the pointer for the fileInfo.
                // The struct copy has its own block; the path string it points to is still owned
                // by WinTrustFileInfo.
                FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, FileInfoPtr, false);
            }

            public void Dispose()
            {
                if (FileInfoPtr != System.IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(FileInfoPtr);
                    FileInfoPtr = System.IntPtr.Zero;
                }
            }
        }
        #endregion

        /// <summary>
        /// Static-only class; the private constructor stops instantiation.
        /// </summary>
        private WinTrustUtility() { }

        /// <summary>
        /// Verifies the signed file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static bool WinVerifyTrust(string fileName, IMspLog logger)
        {
            // The using order disposes trustData before fileInfo, so the path buffer outlives the
            // struct that refers to it.
            using (WinTrustFileInfo fileInfo = new WinTrustFileInfo(fileName))
            {
                using (WinTrustData trustData = new WinTrustData(fileInfo))
                {
                    Guid guidAction = new Guid(WINTRUST_ACTION_GENERIC_VERIFY_V2);
                    // INVALID_HANDLE_VALUE as the window handle means no interactive window.
                    // UIChoice None also suppresses any prompt.
                    WinVerifyTrustResult result = WinVerifyTrust(INVALID_HANDLE_VALUE, guidAction, trustData);
                    // Only a zero result counts as trusted. Every HRESULT, including unlisted
                    // ones, is logged and returns false.
                    bool success = result == WinVerifyTrustResult.Success;

                    if (result != WinVerifyTrustResult.Success)
                    {
                        logger.Error(String.Format("WinTrustUtility.WinVerifyTrust => File: {0} verification failed with error: {1}.",
                            Path.GetFileName(fileName),
                            result));
                    }

                    return success;
                }
            }
        }
    }
}
