/*
 * Manages the signing tool's per-user settings and folders and defines the shapes of signature
 * verification results. Every settings path starts at GetFolderConfig, which resolves and creates
 * the per-user configuration folder. The signing options, the stamp settings and the stamp
 * builders all read the same signature-config.json from that folder. Readers fall back to the
 * embedded JSON defaults, to port 6801 or to null when the file is missing or unreadable.
 * DocSignerDetail and DocVerifyResult only carry data, holding the outcome for each signer and the
 * overall outcome of checking a signed PDF.
 */
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace MiriVo.Pki
{
    public class Utils
    {
         /// <summary>
         /// Timestamp authority URL that GetPdfSigConfig_old assigns to the stamp options only when
         /// the loaded signing options have EnableTimeStamp set.
         /// </summary>
         public const string TSA_SERVER = "http://timestamp.sectigo.com";
        private const string PORT_CONFIG_FILE = "port-config.json";
        private const string PROVIDER_CONFIG_FILE = "token-provider-config.json";
        private const string CONFIG_FILE = "signature-config.json";
        private const string CONFIG_SIG_FILE = "signature-config.json";
        /// <summary>
        /// Built-in signing defaults as JSON, parsed by GetConfigInfo when the settings file yields
        /// nothing, for example first page only, visible stamp, timestamping on and a stamp box
        /// from (15,15) to (215,115).
        /// </summary>
        private const string SIG_CONFIG_VALUE = "{\r\n  \"DestinationSignedPath\": \"\",\r\n  \"EnableLogs\": true,\r\n  \"EnableTimeStamp\": true,\r\n  \"FailedFilePath\": null,\r\n  \"IncludeRevocationStatus\": false,\r\n  \"IsAllPagesSelected\": false,\r\n  \"IsFirstPageSelected\": true,\r\n  \"IsLastPageSelected\": false,\r\n  \"IsPageNumberSelected\": false,\r\n  \"IsStartSigningVisible\": true,\r\n  \"LockedAfterSigned\": false,\r\n  \"NoOriginalFile\": false,\r\n  \"PageNumber\": null,\r\n  \"PageRange\": null,\r\n  \"SaveOriginalFile\": false,\r\n  \"SaveOriginalFilePath\": null,\r\n  \"ShareUploadOnWeb\": false,\r\n  \"SourcePath\": \"\",\r\n  \"VisibleSignatureStamp\": true,\r\n  \"AddSuffix\": null,\r\n  \"AutoMode\": false,\r\n  \"SignStampType\": \"Description\",\r\n  \"SignatureLogoPath\": \"\",\r\n  \"EnableGreenTicked\": false,\r\n  \"NameFromDigitalCertificate\": true,\r\n  \"EntireCertificateSubject\": true,\r\n  \"UseLocation\": false,\r\n  \"Location\": \"\",\r\n  \"UseReason\": false,\r\n  \"Reason\": \"\",\r\n  \"DateFormat\": \"MM/dd/yyyy HH:mm:ss\",\r\n  \"CustomTextEnabled\": false,\r\n  \"CustomTextValue\": \"\",\r\n  \"FontSize\": 11,\r\n  \"FontName\": \"times-new-roman\",\r\n  \"UsePosition\": true,\r\n  \"PositionPreset\": \"BOTTOM LEFT\",\r\n  \"PositionMode\": \"coordinate\",\r\n  \"CoordinateX1\": 15,\r\n  \"CoordinateY1\": 15,\r\n  \"CoordinateX2\": 215,\r\n  \"CoordinateY2\": 115,\r\n  \"FindText\": \"\",\r\n  \"TextPosition\": \"BOTTOM LEFT\",\r\n  \"Width\": 0,\r\n  \"Height\": 0,\r\n  \"LogFolder\": \"\",\r\n  \"ScanStartTime\": \"\",\r\n  \"ScanEndTime\": \"\"\r\n}";
        private const string PORT_CONFIG_VALUE = "{\r\n  \"port\": 6801\r\n}";

        public static bool isWindows()
        {
            return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
        }

        /// <summary>
        /// Windows uses the roaming application data folder and other systems use the user's home
        /// folder, with an MiriVo subfolder under either. The folder is created when missing, so
        /// callers can write into the returned path at once.
        /// </summary>
        public static string GetFolderConfig()
        {
            String userpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            if (isWindows()) userpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            String path = Path.Combine(userpath, "MiriVo");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            return path;
        }
        /// <summary>
        /// The logs, files and fonts folders are built on GetFolderConfig, so one call creates both
        /// the base folder and the subfolder.
        /// </summary>
        public static string GetLogFolder()
        {
            String path = Path.Combine(GetFolderConfig(), "logs");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            return path;
        }
        public static string GetFilesFolder()
        {
            String path = Path.Combine(GetFolderConfig(), "files");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            return path;
        }

        public static string GetFontFolder()
        {
            String path = Path.Combine(GetFolderConfig(), "fonts");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            return path;
        }

      /// <summary>
      /// The case-insensitive, trailing-comma-tolerant options let a hand-edited file such as
      /// "enablelogs": true, still load.
      /// </summary>
      public static SigningOptions GetConfigInfo()
        {
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true
            };

            SigningOptions signingOptions = null;

            // 1. Read config from file if exists
            try
            {
                string configFolder = Utils.GetFolderConfig();
                LogFactory.Info($"Config folder: {configFolder}");
                string filePath = Path.Combine(configFolder, CONFIG_SIG_FILE);
                
                // A missing file, blank content or a file holding just null all leave
                // signingOptions null, which sends control to the embedded defaults below.
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath, Encoding.UTF8);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        signingOptions = JsonSerializer.Deserialize<SigningOptions>(json, options);
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed file is only logged; the null result then falls through to the
                // defaults rather than failing the caller.
                LogFactory.Error($"Error reading config file: {ex.Message}");
            }

            // 2. Fallback to embedded default config if nothing was loaded from file
            if (signingOptions == null)
            {
                try
                {
                    LogFactory.Info("Using default fallback configuration.");
                    // If even the embedded JSON yields null or throws, a default-constructed
                    // SigningOptions is used, so this method never returns null.
                    signingOptions = JsonSerializer.Deserialize<SigningOptions>(SIG_CONFIG_VALUE, options) ?? new SigningOptions();
                }
                catch (Exception ex)
                {
                    LogFactory.Error($"Default config parse error: {ex.Message}");
                    signingOptions = new SigningOptions();
                }
            }

            return signingOptions;
        }

        /// <summary>
        /// A missing or unreadable file lands in the catch block and yields port 6801. A value
        /// outside 1 through 65534, for example 0 or 70000, also gives 6801.
        /// </summary>
        public static int GetPortConfig()
        {
            try
            {
                String jsonString = File.ReadAllText(Path.Combine(GetFolderConfig(), PORT_CONFIG_FILE), Encoding.UTF8);
                // Deserialized with default, case-sensitive options, so the port is read from the
                // lower-case "port" key as in the built-in port JSON.
                PortConfig portConfig = JsonSerializer.Deserialize<PortConfig>(jsonString);
                if (portConfig == null || portConfig.port < 1 || portConfig.port > 65534)
                {
                    return 6801;
                }
                else
                {
                    return portConfig.port;
                }
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
                return 6801;
            }
        }

        /// <summary>
        /// Reads the same file as GetConfigInfo but into the stamp-settings type, with default
        /// case-sensitive options. Any read or parse failure is logged and yields null, and an
        /// empty file throws a JsonException that is caught here.
        /// </summary>
        public static AdvanceViewModelConfig GetConfigSigInfo()
        {
            try
            {
                String jsonString = File.ReadAllText(Path.Combine(GetFolderConfig(), CONFIG_SIG_FILE), Encoding.UTF8);
                return JsonSerializer.Deserialize<AdvanceViewModelConfig>(jsonString);
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Returns false only when serialising or writing fails. A failed delete is ignored because
        /// File.WriteAllText replaces existing content anyway.
        /// </summary>
        public static bool SaveConfigSig(AdvanceViewModelConfig configInfo)
        {
            try
            {
                string path = Path.Combine(GetFolderConfig(), CONFIG_SIG_FILE);
                try { File.Delete(path); } catch { }
                // Written with default options, so property names keep their declared casing,
                // which both the case-sensitive and case-insensitive readers above accept.
                string jsonString = JsonSerializer.Serialize(configInfo);
                File.WriteAllText(path, jsonString, Encoding.UTF8);
                return true;
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Unlike the other readers, this has no try block, so a missing or locked settings file
        /// throws to the caller. The raw JSON and the signer certificate go unchanged to
        /// PdfAutoSigner.MapJsonToSignatureAP, which builds the result.
        /// </summary>
        public static PDFSignatureAP GetPdfSigConfig(X509Certificate2 x509Cert)
        {
            string jsonString = File.ReadAllText(Path.Combine(GetFolderConfig(), CONFIG_SIG_FILE), Encoding.UTF8);
            return PdfAutoSigner.MapJsonToSignatureAP(jsonString, x509Cert);
        }

        /// <summary>
        /// Builds stamp options from two reads of the settings file, first as SigningOptions and
        /// then as AdvanceViewModelConfig. It returns null when the second read fails; the first
        /// read never returns null.
        /// </summary>
        public static PDFSignatureAP GetPdfSigConfig_old(X509Certificate2 x509Cert)
        {
            SigningOptions signingOptions = GetConfigInfo();
            AdvanceViewModelConfig configSigInfo = GetConfigSigInfo();
            if (configSigInfo == null) return null;

            PDFSignatureAP signatureAP = new PDFSignatureAP();

            // TSA Server
            if (signingOptions.EnableTimeStamp) signatureAP.tsaUrl = TSA_SERVER;

            // Signature Image
            if (!string.IsNullOrEmpty(configSigInfo.SignatureLogoPath) && File.Exists(configSigInfo.SignatureLogoPath))
            {
                // The logo is embedded only when the path is set and the file exists, so a stale
                // path just leaves the stamp without an image.
                signatureAP.SigImage = File.ReadAllBytes(configSigInfo.SignatureLogoPath);
            }

            // Green check mark
            signatureAP.EnableGreenTicked = configSigInfo.EnableGreenTicked;

            signatureAP.UseSigningDate = configSigInfo.UseSigningDate;
            // An empty SigningDate falls back to day-first dd/MM/yyyy HH:mm:ss, which is not the
            // MM/dd/yyyy format in the embedded defaults.
            signatureAP.DateFormat = string.IsNullOrEmpty(configSigInfo.SigningDate) ? "dd/MM/yyyy HH:mm:ss" : configSigInfo.SigningDate;
            signatureAP.FontSize = configSigInfo.FontSize;
            signatureAP.FontName = configSigInfo.FontNameConfig;

            // Reason, location and custom text each need both their toggle and a non-empty value;
            // otherwise the stamp field is left unset.
            if (configSigInfo.UseReason && !string.IsNullOrEmpty(configSigInfo.Reason))
            {
                signatureAP.SigReason = configSigInfo.Reason;
            }
            if (configSigInfo.UseLocation && !string.IsNullOrEmpty(configSigInfo.Location))
            {
                signatureAP.SigLocation = configSigInfo.Location;
            }
            if (configSigInfo.UseCustomText && !string.IsNullOrEmpty(configSigInfo.CustomText))
            {
                signatureAP.CustomText = configSigInfo.CustomText;
            }

            //Name from CA and Entire certificate subject
            if (configSigInfo.UseNameFromDigitalCert) signatureAP.SigContact = x509Cert.GetNameInfo(X509NameType.SimpleName, false);
            // The contact takes the simple name from the certificate, and SubjectDN takes the full
            // distinguished name string.
            if (configSigInfo.UseEntireCertificateSubject) signatureAP.SubjectDN = x509Cert.Subject;

            //position  
            signatureAP.UsePosition = configSigInfo.UsePosition;
            // Converts corner coordinates to origin and size. For example X1=15, Y1=15, X2=215,
            // Y2=115 gives SigX 15, SigY 15, SigW 200 and SigH 100; when coordinates are off,
            // these four stay at their defaults.
            if (configSigInfo.UseCoordinate)
            {
                signatureAP.SigX = configSigInfo.X1;
                signatureAP.SigY = configSigInfo.Y1;
                signatureAP.SigW = configSigInfo.X2 - configSigInfo.X1;
                signatureAP.SigH = configSigInfo.Y2 - configSigInfo.Y1;
            }
            signatureAP.SignStampType = configSigInfo.SignStampType;
            signatureAP.SelectedPosition = configSigInfo.SelectedPosition;
            signatureAP.UseCoordinate = configSigInfo.UseCoordinate;
            signatureAP.UseSearchText = configSigInfo.UseSearchText;
            signatureAP.SearchText = configSigInfo.SearchText;
            // The configured width and height are copied into the sizes used for search-text
            // placement.
            signatureAP.UseSearchTextW = configSigInfo.Width;
            signatureAP.UseSearchTextH = configSigInfo.Height;
            signatureAP.SearchByTopOfText = configSigInfo.SearchByTopOfText;

            return signatureAP;
        }
        /// <summary>
        /// Creates MiriVo under the user's Documents folder, with Documents, Original, Signed and
        /// Logs subfolders. Existing folders are left as they are. Any failure, such as a missing
        /// Documents folder, is swallowed, so callers get no signal and later steps may find
        /// folders absent.
        /// </summary>
        public static void CreateDefaultFolders()
        {
            try
            {
                string baseFolderName = "MiriVo";
                string myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string baseFolder = Path.Combine(myDocuments, baseFolderName);
                if (!Directory.Exists(baseFolder)) Directory.CreateDirectory(baseFolder);

                string subFolderName = "Documents";
                string path = Path.Combine(baseFolder, subFolderName);
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                subFolderName = "Original";
                path = Path.Combine(baseFolder, subFolderName);
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                subFolderName = "Signed";
                path = Path.Combine(baseFolder, subFolderName);
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                subFolderName = "Logs";
                path = Path.Combine(baseFolder, subFolderName);
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Per-signature details gathered when verifying a signed PDF. The string fields start empty
    /// and the lists start empty rather than null. A bool? field stays null, distinct from false,
    /// when nothing assigns it.
    /// </summary>
    public class DocSignerDetail
    {
        public string Name { get; set; } = "";
        public string Issuer { get; set; } = "";
        public string Serial { get; set; } = "";
        public string SignedAt { get; set; } = "";
        public string? Reason { get; set; }
        public string? Location { get; set; }
        public bool IntegrityOk { get; set; }
        public bool CertValid { get; set; }
        public bool CertExpired { get; set; }
        public string? FieldName { get; set; }
        public byte[]? RawCert { get; set; }
        public string? HashAlgorithm { get; set; }
        public bool IsWeakAlgorithm { get; set; }
        public bool HasTimestamp { get; set; }
        public string? TimestampSignedAt { get; set; }
        public string? TimestampGenTimeUtc { get; set; }
        public string? TimestampMessageImprintAlgorithm { get; set; }
        public bool? TimestampMessageImprintMatch { get; set; }
        public byte[]? TsaCertificateRaw { get; set; }

        public bool IsDocumentTimestamp { get; set; }
        public string? SignatureAlgorithmOid { get; set; }
        public string? SignatureAlgorithm { get; set; }
        public string? SignatureFormat { get; set; }
        public bool? ByteRangeCoversFull { get; set; }
        public bool? HasDss { get; set; }
        public bool? DssHasRevocationEvidence { get; set; }
        public bool? SigFlagsAppendOnly { get; set; }
        public bool? HasValidDocMdpPerms { get; set; }
        /// <summary>
        /// Raw bytes of certificates in the signer chain, one array per certificate.
        /// </summary>
        public List<byte[]> RawChainCerts { get; set; } = new();
        public bool? PdfStructureValid { get; set; }
        public string? PdfStructureErrorCode { get; set; }
        public string? PdfStructureErrorMessage { get; set; }
        /// <summary>
        /// Collects structural error messages, alongside the single code and message fields above.
        /// </summary>
        public List<string> PdfStructureErrors { get; set; } = new();
    }

    /// <summary>
    /// Overall verification outcome, with one DocSignerDetail per signature found. Signers starts
    /// empty, so a result with no signatures has an empty list rather than null.
    /// </summary>
    public class DocVerifyResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public List<DocSignerDetail> Signers { get; set; } = new();
    }

}
