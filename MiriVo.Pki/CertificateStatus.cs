/*
 * Status and option codes for certificate checks, each member given an explicit integer so its
 * numeric value stays the same if members are reordered.
 */
namespace MiriVo.Pki
{
    public enum CERTIFICATE_STATUS
    {
        GOOD = 0,
        UNKNOWN = 1,
        EXPIRED = 2,
        NOT_YET_VALID = 3,
        REVOKED = 4,
        NOT_KEY_USAGE = 5,
        CAN_NOT_CHECK_REVOCATION = 6,
        CERT_NOT_TRUSTED = 7,
        NOT_FOUND_CERT = 8,
        NOT_FOUND_ISSUER_CERT = 9,
        NOT_FOUND_OCSP_URL = 10
    }

    public enum CRLCertStatus
    {
        UNREVOKED = 0,
        REVOKED = 1,
        UNKNOWN = 2
    }

    public enum OcspCertStatus
    {
        GOOD = 0,
        REVOKED = 1,
        UNKNOWN = 2
    }

    public enum VALIDATE_CERT_OPTION
    {
        USE_OCSP = 0,
        USE_CRL = 1,
        USE_CRL_IF_OCSP_FAILED = 2,
        NOT_USE = 3
    }
}
