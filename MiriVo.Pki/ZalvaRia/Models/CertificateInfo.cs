/*
 * One signing certificate as CertUtils lists it: serial number, base64 DER bytes, subject and
 * issuer CN, validity dates as text, and the key provider name when the caller asks for it. It
 * also travels as JSON between the probe worker and the service, so the constructor parameters
 * carry the property names.
 */
namespace ZalvaRia.Models
{
    public class CertificateInfo
    {
        public string serialNumber { get; set; }
        public string base64 { get; set; }
        public string subject { get; set; }
        public string issuer { get; set; }
        public string validFrom { get; set; }
        public string validTo { get; set; }
        public string keyProvider { get; set; }

        public CertificateInfo(string serialNumber, string base64, string subject, string issuer, string validFrom, string validTo)
        {
            this.serialNumber = serialNumber;
            this.base64 = base64;
            this.subject = subject;
            this.issuer = issuer;
            this.validFrom = validFrom;
            this.validTo = validTo;
        }
    }
}
