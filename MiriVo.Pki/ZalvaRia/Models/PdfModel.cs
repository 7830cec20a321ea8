/*
 * Two settings classes with no logic, one for XML signatures and one for CMS signatures; callers
 * fill in the properties, and the defaults set here apply to anything left unset.
 */
namespace ZalvaRia.Models
{
    public class XmlSigOptions { 
        public string SignatureParentTag { get; set; }
        public string SignatureId { get; set; }
        /// <summary>
        /// TsaUrl, TsaUser and TsaPass have no default, so they stay null unless assigned.
        /// </summary>
        public bool EnableTimeStamp { get; set; }
        public string TsaUrl { get; set; }
        public string TsaUser { get; set; }
        public string TsaPass { get; set; }
        public bool IncludeRevocationRefs { get; set; }                  // OCSP/CRL refs
        public string ReferenceUri { get; set; } = "";                   // thường "" (toàn tài liệu)
        /// <summary>
        /// The algorithm and transform settings hold short keywords such as "exc-c14n", not full
        /// algorithm URIs.
        /// </summary>
        public string ReferenceTransform { get; set; } = "enveloped";
        public string CanonicalizationMethod { get; set; } = "exc-c14n";
        public string SignatureMethod { get; set; } = "rsa-sha256";
        public string DigestMethod { get; set; } = "sha256";
        public string XadesLevel { get; set; } = "none";
    }
    public class CmsOptions { 
        public bool Detached { get; set; } = true;       // true: detached CMS; false: enveloped (attached)
        /// <summary>
        /// No default is set, so this is null unless assigned.
        /// </summary>
        public string ContentTypeOid { get; set; }       // ví dụ "1.2.840.113549.1.7.1"
        public bool EnableTimeStamp { get; set; }
        public string TsaUrl { get; set; }
        public string TsaUser { get; set; }
        public string TsaPass { get; set; }
        public bool IncludeRevocationRefs { get; set; }
        public string CadesLevel { get; set; } = "none";
        /// <summary>
        /// A keyword string rather than a bool, defaulting to "end-only".
        /// </summary>
        public string IncludeChain { get; set; } = "end-only";
    }
}
