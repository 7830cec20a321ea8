/*
 * Certificate checks used before signing: the validity window at a given time, the issuer
 * certificate (found in the user's and machine's certificate stores, else downloaded from the
 * certificate's AIA CA-issuers URL), and the OCSP status of the first certificate of a path asked
 * from the responder the certificate names (or a given URL), its answer checked against the issuer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;

namespace MiriVo.Pki
{
    /// <summary>
    /// Runs certificate checks against live sources. CheckValidTime compares local times.
    /// GetIssuerCert searches Windows certificate stores and then AIA downloads. CheckOCSP posts a
    /// request and trusts the answer only after a signature check tied to the issuer.
    /// </summary>
    public class CertificateValidator
    {
        /// <summary>
        /// One client is shared by every instance, so the 10-second timeout covers both the issuer
        /// downloads and the OCSP posts. A timeout surfaces to the caller as an exception rather
        /// than as a status.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

        public CERTIFICATE_STATUS CheckValidTime(X509Certificate2 cert, DateTime? time)
        {
            // A null time means the local clock now. X509Certificate2 reports NotBefore and
            // NotAfter in local time, so the two sides match.
            var at = time ?? DateTime.Now;
            // Both bounds are inclusive. A time exactly equal to NotAfter still yields GOOD, and
            // expiry is tested before not-yet-valid.
            if (at > cert.NotAfter) return CERTIFICATE_STATUS.EXPIRED;
            if (at < cert.NotBefore) return CERTIFICATE_STATUS.NOT_YET_VALID;
            return CERTIFICATE_STATUS.GOOD;
        }

        /// <summary>
        /// Convert.FromBase64String throws on malformed text before any store is searched.
        /// </summary>
        public X509Certificate2 GetIssuerCert(string certBase64) => GetIssuerCert(new X509Certificate2(Convert.FromBase64String(certBase64)));

        public X509Certificate2 GetIssuerCert(X509Certificate2 cert)
        {
            // The search order is CurrentUser before LocalMachine, and within each location
            // CertificateAuthority, Root, then My. The first certificate that verifies wins.
            foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
                foreach (var name in new[] { StoreName.CertificateAuthority, StoreName.Root, StoreName.My })
                {
                    // A store that fails to open is only logged, and the search moves on to the
                    // next store.
                    try
                    {
                        using var store = new X509Store(name, location);
                        store.Open(OpenFlags.ReadOnly);
                        // Matching raw issuer-name bytes is a cheap filter. IsIssuer then requires
                        // the candidate's key to verify the signature, so a certificate with the
                        // same name but a different key is passed over.
                        var found = store.Certificates.FirstOrDefault(c => c.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData) && IsIssuer(c, cert));
                        if (found != null) return found;
                    }
                    catch (Exception ex)
                    {
                        LogFactory.Info($"GetIssuerCert store {location}/{name}: {ex.Message}");
                    }
                }

            // This is reached only when no store held the issuer. HTTP failures here are not
            // caught, so a bad URL throws out of the method instead of moving on to the next URL.
            foreach (var url in CertExtention.GetAuthorityInformationAccessCaIssuersUrl(cert))
            {
                var bytes = Http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                // One download may hold several certificates. Each one is tried in turn.
                var candidates = new X509CertificateParser().ReadCertificates(bytes);
                foreach (var candidate in candidates)
                {
                    var issuer = new X509Certificate2(candidate.GetEncoded());
                    if (IsIssuer(issuer, cert)) return issuer;
                }
            }
            // The result is null when neither the stores nor any download gave a certificate whose
            // key verifies the certificate.
            return null;
        }

        /// <summary>
        /// The path must hold at least two entries: index 0 is the certificate being checked and
        /// index 1 is its issuer. A shorter list throws.
        /// </summary>
        public OcspCertStatus CheckOCSP(List<X509Certificate2> certPath, string ocspUrl, DateTime? checkTime)
        {
            var parser = new X509CertificateParser();
            var cert = parser.ReadCertificate(certPath[0].RawData);
            var issuer = parser.ReadCertificate(certPath[1].RawData);
            // A given URL takes precedence. Otherwise the first AIA OCSP URL is used, and a
            // certificate declaring none ends in CertificateException.
            var url = ocspUrl ?? CertExtention.GetAuthorityInformationAccessOcspUrl(certPath[0]).FirstOrDefault()
                ?? throw new CertificateException("Chứng thư không khai báo máy chủ kiểm tra trực tuyến (OCSP).");

            var content = new ByteArrayContent(OcspClient.GenerateOcspRequest(issuer, cert.SerialNumber).GetEncoded());
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/ocsp-request");
            var response = Http.PostAsync(url, content).GetAwaiter().GetResult();
            // A non-2xx HTTP reply throws before the body is parsed.
            response.EnsureSuccessStatusCode();
            var ocspResp = new OcspResp(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
            // This is the responder's overall status, separate from the per-certificate status
            // read below.
            if (ocspResp.Status != OcspRespStatus.Successful)
                throw new CertificateException("OCSP responder status " + ocspResp.Status);

            var basic = (BasicOcspResp)ocspResp.GetResponseObject();
            // An embedded responder certificate counts only when the issuer signed it for OCSP
            // signing; otherwise the issuer's own key must verify the response.
            var signer = basic.GetCerts().FirstOrDefault(c => basic.Verify(c.GetPublicKey())
                    && c.GetExtendedKeyUsage()?.Contains(Org.BouncyCastle.Asn1.X509.KeyPurposeID.id_kp_OCSPSigning) == true
                    && c.IsSignatureValid(issuer.GetPublicKey()))
                ?? (basic.Verify(issuer.GetPublicKey()) ? issuer : null);
            if (signer == null)
                throw new CertificateException("Chữ ký trên phản hồi OCSP không hợp lệ.");

            // Entries whose certificate id names another certificate or issuer are skipped. The
            // first matching entry decides the result.
            foreach (var single in basic.Responses)
            {
                try { OcspClient.ValidateCertificateId(issuer, cert, single.GetCertID()); }
                catch (CertificateException) { continue; }
                var status = single.GetCertStatus();
                if (status == CertificateStatus.Good) return OcspCertStatus.GOOD;
                // A status that is neither Good nor Revoked becomes UNKNOWN.
                return status is RevokedStatus ? OcspCertStatus.REVOKED : OcspCertStatus.UNKNOWN;
            }
            // When no entry matched the certificate, the result is UNKNOWN rather than an error.
            return OcspCertStatus.UNKNOWN;
        }

        /// <summary>
        /// Returns true only when the issuer's public key verifies the certificate's signature. Any
        /// parse or verification exception becomes false.
        /// </summary>
        private static bool IsIssuer(X509Certificate2 issuer, X509Certificate2 cert)
        {
            try
            {
                var parser = new X509CertificateParser();
                parser.ReadCertificate(cert.RawData).Verify(parser.ReadCertificate(issuer.RawData).GetPublicKey());
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
