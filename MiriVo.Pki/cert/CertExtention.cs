/*
 * Reads the revocation addresses a certificate names: the OCSP responder URLs from the Authority
 * Information Access extension, the CA issuer URLs from the same extension, and the HTTP(S) URLs of
 * the CRL Distribution Points extension. A certificate without the extension gives an empty list.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace MiriVo.Pki
{
    public static class CertExtention
    {
        public static List<string> GetAuthorityInformationAccessOcspUrl(X509Certificate2 cert)
            => GetAiaUrls(cert, X509ObjectIdentifiers.IdADOcsp);

        public static List<string> GetAuthorityInformationAccessCaIssuersUrl(X509Certificate2 cert)
            => GetAiaUrls(cert, X509ObjectIdentifiers.IdADCAIssuers);

        public static List<string> GetCRLDistributionPoint(X509Certificate2 cert)
        {
            var urls = new List<string>();
            var ext = cert.Extensions["2.5.29.31"];
            if (ext == null) return urls;
            var dist = CrlDistPoint.GetInstance(Asn1Object.FromByteArray(ext.RawData));
            foreach (var point in dist.GetDistributionPoints())
            {
                if (point.DistributionPointName?.Type != DistributionPointName.FullName) continue;
                foreach (var name in GeneralNames.GetInstance(point.DistributionPointName.Name).GetNames())
                    AddUri(urls, name);
            }
            return urls;
        }

        private static List<string> GetAiaUrls(X509Certificate2 cert, DerObjectIdentifier method)
        {
            var urls = new List<string>();
            var ext = cert.Extensions["1.3.6.1.5.5.7.1.1"];
            if (ext == null) return urls;
            var aia = AuthorityInformationAccess.GetInstance(Asn1Object.FromByteArray(ext.RawData));
            foreach (var desc in aia.GetAccessDescriptions())
                if (desc.AccessMethod.Equals(method)) AddUri(urls, desc.AccessLocation);
            return urls;
        }

        private static void AddUri(List<string> urls, GeneralName name)
        {
            if (name.TagNo == GeneralName.UniformResourceIdentifier)
                urls.Add(DerIA5String.GetInstance(name.Name).GetString());
        }
    }
}
