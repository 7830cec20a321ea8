/*
 * Provides PKCS#11 settings plus the signing and crypto helpers built on them. A key is reached
 * either through the Windows certificate store (StoreCryptoProvider, which calls StoreKeySigning)
 * or through a PKCS#11 library (TokenCryptoProvider, which hands off to HashSigner). The Settings
 * static constructor derives byte arrays, initialize arguments and a private-key URI once from the
 * static fields, so reassigning a field afterwards leaves those derived values unchanged.
 * StoreKeySigning turns failures during key access or signing into a CertificateException with a
 * Vietnamese message. SignatureAlgorithms maps OIDs and xmldsig URIs to display names and flags
 * small key sizes, and RSAEngine encrypts and decrypts strings with a certificate's RSA keys.
 */
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;



namespace MiriVo.Pki
{
    public static class Settings
    {
        /// <summary>
        /// One factory set for creating Pkcs11Interop high-level objects, shared through this
        /// static field.
        /// </summary>
        public static Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        /// <summary>
        /// The field initializer runs before the static constructor body, so the PrivateKeyUri
        /// built there already sees this path.
        /// </summary>
        public static string Pkcs11LibraryPath = GetPkcs11MockLibraryPath();

        /// <summary>
        /// Read once by the static constructor: only MultiThreaded causes the four initialize-args
        /// objects below to be created, otherwise they stay null.
        /// </summary>
        public static Net.Pkcs11Interop.Common.AppType AppType = Net.Pkcs11Interop.Common.AppType.MultiThreaded;

        /// <summary>
        /// Read only when the static constructor builds PrivateKeyUri, so assigning it later does
        /// not change that URI; the same holds for TokenLabel.
        /// </summary>
        public static string TokenSerial = null;

        public static string TokenLabel = null;

        /// <summary>
        /// Source for SecurityOfficerPinArray, which is converted once in the static constructor;
        /// changing this string later leaves the array as it was.
        /// </summary>
        public static string SecurityOfficerPin = "11111111";

        /// <summary>
        /// Feeds both NormalUserPinArray and the PinValue of PrivateKeyUri, each computed once at
        /// type initialization.
        /// </summary>
        public static string NormalUserPin = "11111111";

        public static string ApplicationName = "Pkcs11Interop";

        /// <summary>
        /// One initialize-args object per low-level API flavour (40, 41, 80, 81); each is null
        /// unless AppType was MultiThreaded when the type initialized.
        /// </summary>
        public static Net.Pkcs11Interop.LowLevelAPI40.CK_C_INITIALIZE_ARGS InitArgs40 = null;

        public static Net.Pkcs11Interop.LowLevelAPI41.CK_C_INITIALIZE_ARGS InitArgs41 = null;

        public static Net.Pkcs11Interop.LowLevelAPI80.CK_C_INITIALIZE_ARGS InitArgs80 = null;

        public static Net.Pkcs11Interop.LowLevelAPI81.CK_C_INITIALIZE_ARGS InitArgs81 = null;

        /// <summary>
        /// UTF-8 encodings of the three strings above, filled by the static constructor.
        /// </summary>
        public static byte[] SecurityOfficerPinArray = null;

        public static byte[] NormalUserPinArray = null;

        public static byte[] ApplicationNameArray = null;

        /// <summary>
        /// PKCS#11 URI string combining module path, token serial and label, user PIN, object class
        /// private key and the ApplicationName object label.
        /// </summary>
        public static string PrivateKeyUri = null;

        /// <summary>
        /// Runs after all field initializers, so AppType and Pkcs11LibraryPath already hold their
        /// values when it reads them.
        /// </summary>
        static Settings()
        {
            if (AppType == Net.Pkcs11Interop.Common.AppType.MultiThreaded)
            {
                InitArgs40 = new Net.Pkcs11Interop.LowLevelAPI40.CK_C_INITIALIZE_ARGS();
                // CKF_OS_LOCKING_OK tells the PKCS#11 library it may use native operating-system
                // locking, which multi-threaded callers need.
                InitArgs40.Flags = Net.Pkcs11Interop.Common.CKF.CKF_OS_LOCKING_OK;

                InitArgs41 = new Net.Pkcs11Interop.LowLevelAPI41.CK_C_INITIALIZE_ARGS();
                InitArgs41.Flags = Net.Pkcs11Interop.Common.CKF.CKF_OS_LOCKING_OK;

                InitArgs80 = new Net.Pkcs11Interop.LowLevelAPI80.CK_C_INITIALIZE_ARGS();
                InitArgs80.Flags = Net.Pkcs11Interop.Common.CKF.CKF_OS_LOCKING_OK;

                InitArgs81 = new Net.Pkcs11Interop.LowLevelAPI81.CK_C_INITIALIZE_ARGS();
                InitArgs81.Flags = Net.Pkcs11Interop.Common.CKF.CKF_OS_LOCKING_OK;
            }

            // Each string becomes the byte form the low-level API takes; for example
            // "Pkcs11Interop" becomes 13 bytes.
            SecurityOfficerPinArray = Net.Pkcs11Interop.Common.ConvertUtils.Utf8StringToBytes(SecurityOfficerPin);
            NormalUserPinArray = Net.Pkcs11Interop.Common.ConvertUtils.Utf8StringToBytes(NormalUserPin);
            ApplicationNameArray = Net.Pkcs11Interop.Common.ConvertUtils.Utf8StringToBytes(ApplicationName);

            // Built once from the current field values; the result embeds the user PIN in the URI
            // text.
            PrivateKeyUri = new Net.Pkcs11Interop.Common.Pkcs11UriBuilder()
            {
                ModulePath = Pkcs11LibraryPath,
                Serial = TokenSerial,
                Token = TokenLabel,
                PinValue = NormalUserPin,
                Type = Net.Pkcs11Interop.Common.CKO.CKO_PRIVATE_KEY,
                Object = ApplicationName
            }.ToString();

        }

        /// <summary>
        /// Builds &lt;assembly
        /// folder&gt;/pkcs11-mock/&lt;os&gt;/pkcs11-mock-&lt;arch&gt;.&lt;ext&gt;; for example a
        /// 64-bit process on Windows gets ...\pkcs11-mock\windows\pkcs11-mock-x64.dll. On an OS
        /// that is none of the three checked, only the pkcs11-mock folder path is returned.
        /// </summary>
        static string GetPkcs11MockLibraryPath()
        {

            // CodeBase is a file: URI, so it goes through Uri.LocalPath to become a plain
            // file-system path before its directory is taken.
            string assemblyLocation = typeof(Settings).Assembly.CodeBase;
            assemblyLocation = new Uri(assemblyLocation).LocalPath;
            assemblyLocation = Path.GetDirectoryName(assemblyLocation);
            string libraryPath = Path.Combine(assemblyLocation, "pkcs11-mock");

            if (Net.Pkcs11Interop.Common.Platform.IsWindows)
            {
                libraryPath = Path.Combine(libraryPath, "windows");
                // Uses32BitRuntime picks the x86 build for a 32-bit process and x64 otherwise; the
                // process bitness decides, not the OS.
                libraryPath = Path.Combine(libraryPath, ("pkcs11-mock-" + (Net.Pkcs11Interop.Common.Platform.Uses32BitRuntime ? "x86" : "x64") + ".dll"));
            }
            else if (Net.Pkcs11Interop.Common.Platform.IsLinux)
            {
                libraryPath = Path.Combine(libraryPath, "linux");
                libraryPath = Path.Combine(libraryPath, ("pkcs11-mock-" + (Net.Pkcs11Interop.Common.Platform.Uses32BitRuntime ? "x86" : "x64") + ".so"));
            }
            else if (Net.Pkcs11Interop.Common.Platform.IsMacOsX)
            {
                libraryPath = Path.Combine(libraryPath, "osx");
                libraryPath = Path.Combine(libraryPath, ("pkcs11-mock-" + (Net.Pkcs11Interop.Common.Platform.Uses32BitRuntime ? "x86" : "x64") + ".dylib"));
            }

            return libraryPath;
        }
    }
    /// <summary>
    /// Round-trips text through a certificate's RSA keys: Encrypt uses the public key and returns
    /// Base64, Decrypt takes that Base64 and needs the private key. Both use OAEP with SHA-256, so
    /// Decrypt accepts what Encrypt produced for the matching certificate.
    /// </summary>
    public class RSAEngine
    {
        public string Encrypt(string plainText, X509Certificate2 certificate)
        {
            // Null or empty input yields an empty string instead of ciphertext; Decrypt maps empty
            // input back the same way.
            if (string.IsNullOrEmpty(plainText)) return string.Empty;

            using (RSA rsa = certificate.GetRSAPublicKey())
            {
                if (rsa == null) throw new Exception("Certificate does not contain a valid RSA Public Key.");

                byte[] dataToEncrypt = System.Text.Encoding.UTF8.GetBytes(plainText);

                // OAEP with SHA-256 caps the plaintext at key bytes minus 66; for example a
                // 2048-bit key accepts at most 256 - 66 = 190 UTF-8 bytes, and longer text makes
                // Encrypt throw.
                byte[] encryptedBytes = rsa.Encrypt(dataToEncrypt, RSAEncryptionPadding.OaepSHA256);

                return Convert.ToBase64String(encryptedBytes);
            }
        }

        // RSA Decrypt
        public string Decrypt(string base64EncryptedData, X509Certificate2 certificate)
        {
            if (string.IsNullOrEmpty(base64EncryptedData)) return string.Empty;

            using (RSA rsa = certificate.GetRSAPrivateKey())
            {
                if (rsa == null) throw new Exception("Private Key not found or not accessible (Check USB Token/Store).");

                // FromBase64String throws FormatException for malformed input before any
                // decryption is tried.
                byte[] encryptedBytes = Convert.FromBase64String(base64EncryptedData);

                // Throws CryptographicException when the ciphertext was not made with this key or
                // with this padding.
                byte[] decryptedBytes = rsa.Decrypt(encryptedBytes, RSAEncryptionPadding.OaepSHA256);

                return System.Text.Encoding.UTF8.GetString(decryptedBytes);
            }
        }
    }

	/// <summary>
	/// Derives a human-friendly signature algorithm name ("RSA PKCS#1 v1.5", "RSASSA-PSS",
	/// "ECDSA", "DSA", ...) from the technical algorithm identifier exposed by the .NET X509
	/// / XML-DSig machinery (OIDs, xmldsig URIs).
	/// </summary>
	public static class SignatureAlgorithms
	{
		/// <summary>
		/// Display names returned by Describe; Dsa also serves as a key-algorithm name inside
		/// IsWeakKey.
		/// </summary>
		public const string RsaPkcs1 = "RSA PKCS#1 v1.5";
		public const string RsaPss = "RSASSA-PSS";
		public const string Ecdsa = "ECDSA";
		public const string Dsa = "DSA";
		public const string EdDsa = "EdDSA";

		/// <summary>
		/// Tries exact OID matches on the trimmed value first; only unmatched input falls through
		/// to case-insensitive substring checks meant for URIs. Returns null for blank input and
		/// for anything unrecognised.
		/// </summary>
		public static string Describe(string oidOrUri)
		{
			if (string.IsNullOrWhiteSpace(oidOrUri))
			{
				return null;
			}

			// Trimming lets an OID with surrounding whitespace still hit the exact cases below.
			string v = oidOrUri.Trim();

			switch (v)
			{
				case "1.2.840.113549.1.1.1":   // rsaEncryption
				case "1.2.840.113549.1.1.4":   // md5WithRSAEncryption
				case "1.2.840.113549.1.1.5":   // sha1WithRSAEncryption
				case "1.2.840.113549.1.1.14":  // sha224WithRSAEncryption
				case "1.2.840.113549.1.1.11":  // sha256WithRSAEncryption
				case "1.2.840.113549.1.1.12":  // sha384WithRSAEncryption
				case "1.2.840.113549.1.1.13":  // sha512WithRSAEncryption
					return RsaPkcs1;
				case "1.2.840.113549.1.1.10":  // rsaSSA-PSS
					return RsaPss;
				case "1.2.840.10045.2.1":      // id-ecPublicKey
				case "1.2.840.10045.4.1":      // ecdsa-with-SHA1
				case "1.2.840.10045.4.3.1":    // ecdsa-with-SHA224
				case "1.2.840.10045.4.3.2":    // ecdsa-with-SHA256
				case "1.2.840.10045.4.3.3":    // ecdsa-with-SHA384
				case "1.2.840.10045.4.3.4":    // ecdsa-with-SHA512
					return Ecdsa;
				case "1.2.840.10040.4.1":      // id-dsa
				case "1.2.840.10040.4.3":      // id-dsa-with-sha1
				case "2.16.840.1.101.3.4.3.2": // id-dsa-with-sha256
					return Dsa;
				case "1.3.101.112":            // id-Ed25519
				case "1.3.101.113":            // id-Ed448
					return EdDsa;
			}

			// Lower-casing makes the URI checks case-insensitive; for example a fragment
			// "#RSA-SHA256" still contains "#rsa-".
			string lower = v.ToLowerInvariant();

			// PSS has to be tested before the generic "#rsa-" check: a fragment "#rsa-pss" ends
			// with "rsa-pss" but also contains "#rsa-", and would otherwise be reported as PKCS#1
			// v1.5.
			if (lower.Contains("rsa-mgf1") || lower.EndsWith("rsa-pss"))
			{
				return RsaPss;
			}

			// xmldsig URIs such as "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512"
			// are PKCS#1 v1.5 with the named hash
			if (lower.Contains("#rsa-"))
			{
				return RsaPkcs1;
			}

			if (lower.Contains("#ecdsa-"))
			{
				return Ecdsa;
			}

			if (lower.Contains("#dsa-"))
			{
				return Dsa;
			}

			// "ed25519" is matched anywhere in the string, not only after a '#'.
			if (lower.Contains("#eddsa-") || lower.Contains("ed25519"))
			{
				return EdDsa;
			}

			return null;
		}

		/// <summary>
		/// True for keys that are considered weak by current policies (RSA/DSA below
		/// 2048 bits, EC below 256 bits).
		/// </summary>
		public static bool IsWeakKey(string keyAlgorithm, int keySize)
		{
			// Non-positive sizes and missing algorithm names count as not weak rather than being
			// rejected.
			if (keySize <= 0 || string.IsNullOrEmpty(keyAlgorithm))
			{
				return false;
			}

			// Matching is exact and case-sensitive on "RSA", "DSA" and "EC"; "rsa" or "ECDSA" fall
			// to default and give false. Examples: RSA 1024 gives true, RSA 2048 gives false, EC
			// 255 gives true.
			switch (keyAlgorithm)
			{
				case "RSA":
				case Dsa:
					return keySize < 2048;
				case "EC":
					return keySize < 256;
				default:
					return false;
			}
		}
	}

    /// <summary>
    /// Signs with keys that live in the Windows certificate store (smart cards / USB tokens
    /// that minidriver or CSP software providers register with CryptoAPI).
    /// </summary>
    public class StoreCryptoProvider : ICryptoProvider
    {
        /// <summary>
        /// Passed to CertUtils.SelectCertificate on every SignHash call; the constructor lets it
        /// default to null.
        /// </summary>
        private readonly string _serialNumber;

        public string ProviderName => "Windows Certificate Store (Personal)";

        public StoreCryptoProvider(string serialNumber = null)
        {
            _serialNumber = serialNumber;
        }

        /// <summary>
        /// Returns every certificate in the current user's Personal store, without filtering by
        /// private key or validity.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Security.Cryptography.X509Certificates.X509Certificate2> GetCertificates()
        {
            System.Collections.Generic.List<System.Security.Cryptography.X509Certificates.X509Certificate2> list =
                new System.Collections.Generic.List<System.Security.Cryptography.X509Certificates.X509Certificate2>();

            using (System.Security.Cryptography.X509Certificates.X509Store store =
                new System.Security.Cryptography.X509Certificates.X509Store(
                    System.Security.Cryptography.X509Certificates.StoreName.My,
                    System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser))
            {
                // Read-only access is enough for enumeration.
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);

                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 cert in store.Certificates)
                {
                    // copy so the returned certificates stay valid after the store is closed
                    list.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(cert));
                }

                store.Close();
            }

            return list;
        }

        /// <summary>
        /// Looks up the certificate again on each call and signs with RSA PKCS#1 v1.5, declaring
        /// the digest algorithm that hashAlgoOid names (SHA-256 when none is given).
        /// </summary>
        public byte[] SignHash(byte[] hash, string hashAlgoOid, System.Security.SecureString pin = null)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert =
                CertUtils.SelectCertificate(_serialNumber);

            if (cert == null)
            {
                // A plain Exception, so this case does not get a translated CertificateException
                // message.
                throw new Exception("Certificate not found in store.");
            }

            return StoreKeySigning.SignHashRsa(cert, hash,
                string.IsNullOrEmpty(hashAlgoOid) ? System.Security.Cryptography.HashAlgorithmName.SHA256 : System.Security.Cryptography.HashAlgorithmName.FromOid(hashAlgoOid),
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }
    }

    /// <summary>
    /// Signing with keys that live on the machine (windows certificate store) or behind a
    /// token/smart card.
    /// </summary>
    public static class StoreKeySigning
    {
        // SCARD_E_* (winerror.h)
        private const int SCARD_E_CANCELLED = unchecked((int)0x80100002); // request aborted
        private const int SCARD_E_NO_SMARTCARD = unchecked((int)0x8010000C); // card was removed
        private const int SCARD_E_READER_UNAVAILABLE = unchecked((int)0x80100017); // reader unplugged
        private const int SCARD_E_NO_SERVICE = unchecked((int)0x8010001D); // SmartCard service stopped
        private const int SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E); // no reader installed
        private const int SCARD_W_REMOVED_CARD = unchecked((int)0x80100069); // user removed the card
        private const int SCARD_W_WRONG_CHV = unchecked((int)0x8010006B); // wrong PIN
        private const int SCARD_W_CHV_BLOCKED = unchecked((int)0x8010006C); // PIN blocked
        private const int SCARD_W_CANCELLED_BY_USER = unchecked((int)0x8010006E); // PIN prompt cancelled

        /// <summary>
        /// NTE_* codes come from CryptoAPI/CNG key access; ERROR_CANCELLED is Win32 error 1223
        /// wrapped as an HRESULT.
        /// </summary>
        private const int NTE_NO_KEY = unchecked((int)0x8009000D); // the key does not exist
        private const int NTE_BAD_KEYSET = unchecked((int)0x80090016); // bad keyset / token removed
        private const int ERROR_CANCELLED = unchecked((int)0x800704C7); // user cancelled

        /// <summary>
        /// RSA PKCS#1 signature with the certificate's key. Works for RSA keys that live in
        /// a software store (CNG/CSP) or on a token with a minidriver/CSP registered in
        /// CryptoAPI. Tokens that only expose raw PKCS#11 go through
        /// <see cref="TokenCryptoProvider"/> instead.
        /// </summary>
        public static byte[] SignHashRsa(
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert,
            byte[] hash,
            System.Security.Cryptography.HashAlgorithmName hashAlgorithm,
            System.Security.Cryptography.RSASignaturePadding padding)
        {
            // GetRsaPrivateKey already throws a translated error when there is no key, so rsa is
            // never null inside this block.
            using (System.Security.Cryptography.RSA rsa = GetRsaPrivateKey(cert))
            {
                try
                {
                    return rsa.SignHash(hash, hashAlgorithm, padding);
                }
                catch (Exception ex) when (!(ex is CertificateException))
                {
                    // The filter lets an already translated CertificateException pass untouched.
                    // Any other failure, such as a CryptographicException carrying
                    // SCARD_W_WRONG_CHV, is rewritten by Describe, which keeps the original as its
                    // inner exception.
                    throw Describe(ex, cert);
                }
            }
        }

        /// <summary>
        /// Failures while opening the key also go through Describe. A null result, meaning the
        /// certificate has no private key here, becomes NoPrivateKey's exception. The caller owns
        /// the returned RSA and must dispose it.
        /// </summary>
        public static System.Security.Cryptography.RSA GetRsaPrivateKey(
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            System.Security.Cryptography.RSA rsa;

            try
            {
                rsa = cert.GetRSAPrivateKey();
            }
            catch (Exception ex) when (!(ex is CertificateException))
            {
                throw Describe(ex, cert);
            }

            return rsa ?? throw NoPrivateKey(cert);
        }

        /// <summary>
        /// Creates but does not throw the exception; the message says only the public part is
        /// present and points to plugging in the token or re-importing from PFX/P12.
        /// </summary>
        public static CertificateException NoPrivateKey(
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            return new CertificateException(
                "Chứng thư \"" + Name(cert) + "\" không có khóa bí mật trên máy này (chỉ có phần công khai) " +
                "nên không ký được. Hãy cắm USB token chứa khóa của chứng thư này, hoặc nhập lại chứng thư từ file PFX/P12.");
        }

        /// <summary>
        /// Translates anything thrown while signing (missing key, wrong PIN, card removed,
        /// user cancelled, dead driver...) into a representable <see cref="CertificateException"/>
        /// whose message says what to do about it.
        /// </summary>
        public static CertificateException Describe(System.Exception ex,
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            // already a friendly message from the PKCS#11 / CAPI code paths
            if (ex is CertificateException existing)
            {
                // Returned unchanged, so a message from another path is not wrapped a second time.
                return existing;
            }

            string provider = KeyProviderInfo.GetProviderName(cert);
            // True only for a hardware provider that is not also a remote one; it chooses the
            // token-specific wording in the cases below.
            bool hardware = KeyProviderInfo.IsHardwareProvider(provider)
                && !KeyProviderInfo.IsRemoteProvider(provider);
            string certName = Name(cert);
            // A non-empty provider name is appended in parentheses after the word "driver"; a null
            // or empty name adds nothing.
            string providerText = string.IsNullOrEmpty(provider) ? "" : " (driver " + provider + ")";

            int code = ErrorCode(ex);
            // For example code 0x8010006B appends " [0x8010006B]" after the trimmed message; code
            // 0 leaves the bracket out.
            string technical = " Chi tiết: " + ex.Message.Trim()
                + (code != 0 ? $" [0x{code:X8}]" : "");

            string message;

            // Card-missing and key-missing errors each have hardware and software wording.
            // Cancellation, wrong PIN, blocked PIN and a stopped service each have one message,
            // and any other code gets a generic one.
            switch (code)
            {
                case SCARD_E_NO_SMARTCARD:
                case SCARD_W_REMOVED_CARD:
                case SCARD_E_READER_UNAVAILABLE:
                case SCARD_E_NO_READERS_AVAILABLE:
                    message = hardware
                        ? $"Không truy cập được khóa bí mật của chứng thư \"{certName}\": khóa nằm trên USB token{providerText} " +
                          "nhưng token chưa được cắm vào máy (hoặc đã bị rút). Windows vẫn giữ bản sao chứng thư sau khi rút token nên chứng thư vẫn hiện trong danh sách. " +
                          "Hãy cắm USB token chứa chứng thư này rồi ký lại."
                        : $"Không tìm thấy USB token / thẻ thông minh chứa khóa của chứng thư \"{certName}\"{providerText}. " +
                          "Hãy cắm token rồi ký lại.";
                    break;
                case NTE_NO_KEY:
                case NTE_BAD_KEYSET:
                    // For hardware providers the wording is the same as the card-removed case; for
                    // software ones it points to a key left out on import or an unplugged token.
                    message = hardware
                        ? $"Không truy cập được khóa bí mật của chứng thư \"{certName}\": khóa nằm trên USB token{providerText} " +
                          "nhưng token chưa được cắm vào máy (hoặc đã bị rút). Windows vẫn giữ bản sao chứng thư sau khi rút token nên chứng thư vẫn hiện trong danh sách. " +
                          "Hãy cắm USB token chứa chứng thư này rồi ký lại."
                        : $"Không tìm thấy khóa bí mật của chứng thư \"{certName}\"{providerText} trên máy này. " +
                          "Chứng thư có thể đã được nhập thiếu khóa, hoặc khóa nằm trên một USB token chưa cắm. " +
                          "Hãy cắm token chứa khóa hoặc nhập lại chứng thư từ file PFX/P12.";
                    break;
                case SCARD_W_CANCELLED_BY_USER:
                case ERROR_CANCELLED:
                case SCARD_E_CANCELLED:
                    message = $"Bạn đã huỷ bước chọn token / nhập PIN nên chứng thư \"{certName}\" chưa ký. " +
                              "Bấm ký lại và nhập PIN của USB token.";
                    break;
                case SCARD_W_WRONG_CHV:
                    message = $"Mã PIN của USB token không đúng (chứng thư \"{certName}\"). " +
                              "Hãy ký lại và nhập đúng PIN; nhập sai nhiều lần liên tiếp sẽ khóa token.";
                    break;
                case SCARD_W_CHV_BLOCKED:
                    message = $"Mã PIN của USB token chứa chứng thư \"{certName}\" đã bị khóa do nhập sai nhiều lần. " +
                              "Hãy dùng phần mềm quản lý token để mở khóa PIN (PUK) hoặc liên hệ nhà cung cấp chứng thư.";
                    break;
                case SCARD_E_NO_SERVICE:
                    message = $"Dịch vụ Smart Card của Windows (SCardSvr) đang không chạy nên không đọc được USB token. " +
                              "Hãy bật dịch vụ \"Smart Card\" trong Services rồi ký lại.";
                    break;
                default:
                    message = hardware
                        ? $"Không ký được bằng khóa trên USB token của chứng thư \"{certName}\"{providerText}. " +
                          "Hãy kiểm tra token đã cắm, PIN nhập đúng và driver của token đã được cài."
                        : $"Không ký được bằng khóa bí mật của chứng thư \"{certName}\"{providerText}.";
                    break;
            }

            // Appends the technical detail and keeps ex as InnerException, so the original code
            // and stack trace stay available.
            return new CertificateException(message + technical, ex);
        }

        /// <summary>
        /// Walks ex and then its inner exceptions, returning the first HResult that lies in
        /// 0x80090000–0x801000FF (covering the NTE_* and SCARD_* constants above) or equals
        /// ERROR_CANCELLED; returns 0 if none does. For example, an outer exception with an HResult
        /// outside that range wrapping an inner 0x8010000C yields 0x8010000C.
        /// </summary>
        private static int ErrorCode(System.Exception ex)
        {
            for (System.Exception current = ex; current != null; current = current.InnerException)
            {
                // The cast to uint makes the comparison follow hex order; as int these values are
                // negative.
                if (((uint)current.HResult >= 0x80090000u && (uint)current.HResult <= 0x801000FFu)
                    || current.HResult == ERROR_CANCELLED)
                {
                    return current.HResult;
                }
            }

            return 0;
        }

        /// <summary>
        /// Uses the simple name from the certificate and falls back to the full Subject when that
        /// name is blank.
        /// </summary>
        private static string Name(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            string simple = cert.GetNameInfo(
                System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);

            return string.IsNullOrWhiteSpace(simple) ? cert.Subject : simple;
        }
    }

    /// <summary>
    /// Signs with keys that live on a USB token (smart card) reached through a PKCS#11
    /// middleware library. This is the existing behaviour of the library, only behind an
    /// <see cref="ICryptoProvider"/> seam.
    /// </summary>
    public class TokenCryptoProvider : ICryptoProvider
    {
        /// <summary>
        /// Stored as given and passed to HashSigner on each SignHash call.
        /// </summary>
        private readonly string _libraryPath;
        private readonly string _serialNumber;

        public string ProviderName => "USB Token / Smart Card (PKCS#11)";

        public TokenCryptoProvider(string libraryPath, string serialNumber)
        {
            _libraryPath = libraryPath;
            _serialNumber = serialNumber;
        }

        /// <summary>
        /// Wraps each TkCert's cert member in a new X509Certificate2, in the order
        /// CertUtils.GetP11Certificates returns them.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Security.Cryptography.X509Certificates.X509Certificate2> GetCertificates()
        {
            System.Collections.Generic.List<TkCert> p11Certs = CertUtils.GetP11Certificates();
            System.Collections.Generic.List<System.Security.Cryptography.X509Certificates.X509Certificate2> list =
                new System.Collections.Generic.List<System.Security.Cryptography.X509Certificates.X509Certificate2>();

            foreach (TkCert cert in p11Certs)
            {
                list.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(cert.cert));
            }

            return list;
        }

        /// <summary>
        /// Creates a new HashSigner for every call; the PIN is passed through as a SecureString and
        /// may be null.
        /// </summary>
        public byte[] SignHash(byte[] hash, string hashAlgoOid, System.Security.SecureString pin = null)
        {
            return new HashSigner().SignHash(_libraryPath, pin, _serialNumber, hash, hashAlgoOid);
        }
    }

    class EncryptDecryptUtils
    {

    }
}
