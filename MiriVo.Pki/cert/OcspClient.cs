/*
 * Builds OCSP requests and matches OCSP answers to a certificate. A request names the certificate
 * by its issuer (SHA-1 of the issuer's name and key) and serial number; ValidateCertificateId
 * throws when a response's certificate id names another certificate.
 */
using System;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;

namespace MiriVo.Pki
{
    public static class OcspClient
    {
        public static OcspReq GenerateOcspRequest(X509Certificate issuerCert, BigInteger serialNumber)
        {
            var generator = new OcspReqGenerator();
            generator.AddRequest(new CertificateID(CertificateID.DigestSha1, issuerCert, serialNumber));
            return generator.Generate();
        }

        public static void ValidateCertificateId(X509Certificate issuerCert, X509Certificate cert, CertificateID id)
        {
            if (!id.SerialNumber.Equals(cert.SerialNumber) || !id.MatchesIssuer(issuerCert))
                throw new CertificateException("OCSP certificate id does not match the certificate " + cert.SerialNumber.ToString(16));
        }
    }
}
