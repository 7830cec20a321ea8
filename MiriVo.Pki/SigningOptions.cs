/*
 * Holds the options for one signing run: the chosen certificate's serial, names and validity as
 * strings, and the source, destination and failure paths. It also holds the page selection and the
 * stamp, timestamp, revocation and original-file choices. Several flags start true, so a fresh
 * instance signs the first page with a visible stamp named from the certificate, keeps the
 * original file and writes logs.
 */
namespace MiriVo.Pki
{
    public class SigningOptions
    {
        public string? SelectedCertificateSerial { get; set; }

        public string? SelectedCertificateSubjectCN { get; set; }

        public string? SelectedCertificateIssuerCN { get; set; }

        public string? SelectedCertificateNotBefore { get; set; }

        public string? SelectedCertificateNotAfter { get; set; }

        public string? DestinationSignedPath { get; set; }

        public bool EnableLogs { get; set; } = true;

        public bool EnableTimeStamp { get; set; }

        public string? FailedFilePath { get; set; }

        public bool IncludeRevocationStatus { get; set; }

        /// <summary>
        /// The page flags are independent booleans; nothing here prevents more than one being true
        /// at once.
        /// </summary>
        public bool IsAllPagesSelected { get; set; }

        public bool IsFirstPageSelected { get; set; } = true;

        public bool IsLastPageSelected { get; set; }

        public bool IsPageNumberSelected { get; set; }

        public bool IsStartSigningVisible { get; set; } = true;

        public bool LockedAfterSigned { get; set; }

        public bool NameFromDigitalCertificate { get; set; } = true;

        public bool NoOriginalFile { get; set; }

        public string? PageNumber { get; set; }

        public string? PageRange { get; set; }

        public bool SaveOriginalFile { get; set; } = true;

        public string? SaveOriginalFilePath { get; set; }

        public bool ShareUploadOnWeb { get; set; }

        public string? SourcePath { get; set; }

        public bool VisibleSignatureStamp { get; set; } = true;

        public string? AddSuffix { get; set; }

        public bool AutoMode { get; set; }
    }
}
