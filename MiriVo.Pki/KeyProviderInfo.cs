/*
 * Reads the name of the Windows key provider holding a certificate's private key and turns it into
 * a residency label. GetProviderName reads the name from the certificate's key-provider property
 * through crypt32. IsRemoteProvider and IsHardwareProvider test the name against two fixed lists.
 * KeyStorage combines both tests with the caller's token-presence flag into one of four strings.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace MiriVo.Pki
{
    /// <summary>
    /// Reads the private-key provider name of an <see cref="X509Certificate2"/> and labels key residency
    /// (token / remote / software).
    ///
    /// The provider name is taken from the certificate's <c>CERT_KEY_PROV_INFO_PROP_ID</c> property
    /// (<c>pwszProvName</c> of <c>CRYPT_KEY_PROV_INFO</c>).
    /// </summary>
    public static class KeyProviderInfo
    {
        // =====================================================================
        // CertGetCertificateContextProperty
        // =====================================================================

        private const int CERT_KEY_PROV_INFO_PROP_ID = 2;

        /// <summary>
        /// The sequential Unicode layout has to mirror the native structure field by field, because
        /// PtrToStructure reads each field at its native offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CRYPT_KEY_PROV_INFO
        {
            public string pwszContainerName;
            public string pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        /// <summary>
        /// This is called twice below: once with a null buffer to learn the size, then with a
        /// buffer of that size.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertGetCertificateContextProperty(
            IntPtr pCertContext,
            int dwPropId,
            IntPtr pvData,
            ref int pcbData);

        /// <summary>
        /// Returns the CSP / KSP name stored in the certificate's
        /// CERT_KEY_PROV_INFO, or null if unavailable.
        /// </summary>
        public static string GetProviderName(X509Certificate2 cert)
        {
            // crypt32 exists only on Windows, so other systems get null before any native call is
            // made.
            if (!OperatingSystem.IsWindows())
                return null;

            try
            {
                int cbData = 0;
                // The first call only asks for the size. A false result or a size of zero means
                // the certificate carries no key-provider property.
                if (!CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref cbData) || cbData <= 0)
                    return null;

                IntPtr pData = Marshal.AllocHGlobal(cbData);
                try
                {
                    if (!CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID, pData, ref cbData))
                        return null;

                    // PtrToStructure copies the native strings into managed strings here. This
                    // must happen before FreeHGlobal releases the buffer those native pointers
                    // refer into.
                    var info = Marshal.PtrToStructure<CRYPT_KEY_PROV_INFO>(pData);
                    return info.pwszProvName;
                }
                finally
                {
                    Marshal.FreeHGlobal(pData);
                }
            }
            catch
            {
                // Any exception gives null, the same result as a missing property.
                return null;
            }
        }

        // =====================================================================
        // Residency mapping
        // =====================================================================

        private static readonly string[] SoftwareProviders =
        {
            "Microsoft Software Key Storage Provider",                        // CNG software KSP
            "Microsoft Enhanced RSA and AES Cryptographic Provider",          // CAPI software CSP
            "Microsoft Enhanced Cryptographic Provider v1.0",                 // legacy CAPI software CSP
            "Microsoft Base Cryptographic Provider v1.0",                     // legacy CAPI software CSP
            "Microsoft Strong Cryptographic Provider",                        // legacy CAPI software CSP
            "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider",
            "Microsoft Platform Crypto Provider",                             // TPM-backed, local
        };

        /// <summary>Text markers in a CSP/KSP name indicating that the private key lives with an
        /// e-signature provider's cloud service. Evaluated before <see cref="IsHardwareProvider"/>.</summary>
        private static readonly string[] RemoteProviderMarkers =
        {
            "eSigner",
            "KeyLocker",
            "Software Trust Manager",
            "Cloud KMS",
            "SmartCA",
            "MySign",
            "Remote Sign",
        };

        /// <summary>
        /// true when the CSP/KSP name identifies an e-signature provider's cloud storage with a remote key.
        /// </summary>
        public static bool IsRemoteProvider(string provider)
        {
            if (string.IsNullOrEmpty(provider))
                return false;
            // Markers are matched as case-insensitive substrings, so a provider named "X eSigner
            // KSP" counts as remote.
            foreach (string marker in RemoteProviderMarkers)
            {
                if (provider.Contains(marker, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// true when the CSP/KSP name is any provider other than the known Microsoft software providers.
        /// </summary>
        public static bool IsHardwareProvider(string provider)
        {
            if (string.IsNullOrEmpty(provider))
                return false;
            // Only exact, case-insensitive names from SoftwareProviders count as software. Every
            // other non-empty name is treated as hardware, including a Microsoft provider that is
            // not in the list. Microsoft Platform Crypto Provider is listed, so TPM-held keys are
            // reported as software.
            foreach (string sw in SoftwareProviders)
            {
                if (string.Equals(sw, provider, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Residency summary from the provider string AND the cert's current token-presence state:
        ///   "token"    — key on a hardware token right now, or a non-software provider;
        ///   "remote"   — remote cloud signing provider;
        ///   "software" — Microsoft software provider;
        ///   "none"     — no provider recorded.
        /// </summary>
        public static string KeyStorage(string provider, bool onTokenNow)
        {
            // The order of checks matters. The live token flag wins over any provider name. The
            // remote check runs before IsHardwareProvider, which would otherwise label every cloud
            // provider "token". For example, "Microsoft Software Key Storage Provider" with
            // onTokenNow false gives "software".
            if (onTokenNow) return "token";
            if (IsRemoteProvider(provider)) return "remote";
            if (IsHardwareProvider(provider)) return "token";
            // This is reached only for a name listed in SoftwareProviders, because every other
            // non-empty name has already returned "token".
            if (!string.IsNullOrEmpty(provider)) return "software";
            // Only a null or empty provider with onTokenNow false reaches this line.
            return "none";
        }

    }
}
