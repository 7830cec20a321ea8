/*
 * Describes one object found on a PKCS#11 token; every field is optional text.
 */
namespace MiriVo.Pki
{
    public class Pkcs11ObjectInfo
    {
        public string? ClassName { get; set; }

        public string? Label { get; set; }

        public string? IdHex { get; set; }

        public string? KeyType { get; set; }

        public string? CertificateType { get; set; }
    }
}
