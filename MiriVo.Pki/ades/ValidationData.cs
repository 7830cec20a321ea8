/*
 * Gathers the issuer chain, OCSP responses and CRLs that a set of signer certificates need for
 * long-term validation, into a ValidationData that drops duplicates. Collect walks each leaf
 * toward its root. It looks for each issuer first among the caller's known certificates and then
 * through the revocation source, and proves it by signature. It then asks the source for OCSP and
 * falls back to CRLs. Certificates whose issuer or revocation evidence could not be obtained go
 * into MissingRevocation instead of failing the call. OnlineRevocationSource is the default
 * source, held in a static property shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.X509;

namespace MiriVo.Pki.ades
{
    /// <summary>
    /// Bộ bằng chứng thu hồi và chuỗi chứng thư thu thập cho một hoặc nhiều chữ ký.
    /// Dữ liệu được nhúng vào DSS/CMS để chữ ký còn xác minh được sau khi
    /// chứng thư hết hạn hoặc dịch vụ OCSP/CRL không còn sẵn.
    /// </summary>
    public sealed class ValidationData
    {
        /// <summary>
        /// Chain certificates in the order they were first reached, plus any certificates found
        /// inside OCSP responses.
        /// </summary>
        public List<X509Certificate> Certificates { get; } = new();
        public List<byte[]> OcspResponses { get; } = new();
        public List<byte[]> Crls { get; } = new();
        /// <summary>
        /// Non-self-signed certificates for which no issuer was found or no OCSP/CRL evidence was
        /// obtained.
        /// </summary>
        public List<X509Certificate> MissingRevocation { get; } = new();

        internal void AddCertificate(X509Certificate cert)
        {
            // Duplicates are detected by the certificate's own Equals, so reaching the same
            // certificate twice keeps one entry.
            if (!Certificates.Contains(cert)) Certificates.Add(cert);
        }

        internal void AddOcsp(byte[] der)
        {
            // Responses are compared byte for byte, so identical DER blobs fetched for different
            // certificates are stored once.
            if (!OcspResponses.Any(o => o.AsSpan().SequenceEqual(der))) OcspResponses.Add(der);
        }

        internal void AddCrl(byte[] der)
        {
            if (!Crls.Any(c => c.AsSpan().SequenceEqual(der))) Crls.Add(der);
        }
    }

    public static class ValidationDataCollector
    {
        /// <summary>
        /// This is process-wide and settable, so replacing it changes the source for every later
        /// Collect call that passes no source.
        /// </summary>
        public static IRevocationSource Source { get; set; } = new OnlineRevocationSource();

        /// <summary>
        /// Thu thập OCSP/CRL và issuer cho từng chứng thư lá và toàn bộ chuỗi
        /// chưa phải trust anchor. Issuer có thể nằm trong chuỗi đã cấu hình
        /// hoặc được tải qua AIA khi signer không nhúng đủ chuỗi.
        /// </summary>
        public static ValidationData Collect(
            IEnumerable<X509Certificate> leaves,
            IEnumerable<X509Certificate> knownCertificates,
            IRevocationSource source = null)
        {
            source ??= Source;
            var known = knownCertificates.ToList();
            var data = new ValidationData();
            // Shared across all leaves, so an intermediate common to two leaves is handled once
            // and the second walk stops when it reaches it.
            var visited = new HashSet<X509Certificate>();

            foreach (var start in leaves)
            {
                var cert = start;
                // At most ten certificates are taken per leaf, which bounds the walk if issuer
                // links form a long path.
                for (int depth = 0; cert != null && depth < 10 && visited.Add(cert); depth++)
                {
                    data.AddCertificate(cert);
                    // A self-signed certificate is kept as a chain member but gets no revocation
                    // lookup.
                    if (IsSelfSigned(cert)) break;

                    var issuer = FindIssuer(cert, known, source);
                    if (issuer == null)
                    {
                        // Without an issuer no OCSP request can be built, so the certificate is
                        // recorded as missing and the walk ends.
                        data.MissingRevocation.Add(cert);
                        break;
                    }

                    if (!AddRevocation(data, cert, issuer, source)) data.MissingRevocation.Add(cert);
                    // The issuer becomes the next certificate, so each chain member is checked
                    // against its own issuer.
                    cert = issuer;
                }
            }

            return data;
        }

        private static bool AddRevocation(ValidationData data, X509Certificate cert, X509Certificate issuer, IRevocationSource source)
        {
            try
            {
                // OCSP is tried first. A non-null response ends the lookup, and CRLs are not
                // fetched.
                var ocsp = source.GetOcspResponse(cert, issuer);
                if (ocsp != null)
                {
                    data.AddOcsp(ocsp);
                    try
                    {
                        // Certificates embedded in the response are added so the response's own
                        // signer can be validated later. A parse failure here still keeps the
                        // response.
                        var basic = (Org.BouncyCastle.Ocsp.BasicOcspResp)new Org.BouncyCastle.Ocsp.OcspResp(ocsp).GetResponseObject();
                        foreach (var c in basic.GetCerts() ?? Array.Empty<X509Certificate>()) data.AddCertificate(c);
                    }
                    catch { }
                    return true;
                }
            }
            catch (Exception ex) { LogFactory.Info($"OCSP for {cert.SubjectDN} failed: {ex.Message}"); }

            // Reached when OCSP gave nothing or threw. Success needs at least one CRL, and a
            // failing fetch is logged and reported as false.
            try
            {
                var crls = source.GetCrls(cert);
                foreach (var crl in crls) data.AddCrl(crl);
                return crls.Count > 0;
            }
            catch (Exception ex)
            {
                LogFactory.Info($"CRL for {cert.SubjectDN} failed: {ex.Message}");
                return false;
            }
        }

        private static X509Certificate FindIssuer(X509Certificate cert, List<X509Certificate> known, IRevocationSource source)
        {
            // Known certificates take priority over the source. The certificate itself is skipped
            // so it is not taken as its own issuer.
            foreach (var candidate in known)
                if (!candidate.Equals(cert) && Issued(candidate, cert)) return candidate;

            var issuer = source.FindIssuer(cert);
            // Anything the source returns must also pass Issued, so a download that did not sign
            // this certificate is discarded.
            return issuer != null && Issued(issuer, cert) ? issuer : null;
        }

        internal static bool Issued(X509Certificate issuer, X509Certificate cert)
        {
            // The name match is checked first as a cheap filter. The signature check then proves
            // the issuer's key signed the certificate, and any verification error means false.
            if (!issuer.SubjectDN.Equivalent(cert.IssuerDN)) return false;
            try { cert.Verify(issuer.GetPublicKey()); return true; }
            catch { return false; }
        }

        /// <summary>
        /// True only when the subject equals the issuer name and the certificate verifies with its
        /// own key.
        /// </summary>
        internal static bool IsSelfSigned(X509Certificate cert)
            => cert.SubjectDN.Equivalent(cert.IssuerDN) && Issued(cert, cert);
    }

    /// <summary>
    /// Lookups that Collect makes. An implementation may return null, or an empty list for CRLs,
    /// when it has nothing, and exceptions from the OCSP and CRL methods are caught and logged by
    /// the collector.
    /// </summary>
    public interface IRevocationSource
    {
        X509Certificate FindIssuer(X509Certificate cert);
        byte[] GetOcspResponse(X509Certificate cert, X509Certificate issuer);
        IList<byte[]> GetCrls(X509Certificate cert);
    }

    /// <summary>
    /// Nguồn mặc định reuse các http client hiện có của pdfitool và
    /// CertificateValidator. Caller yêu cầu offline có thể thay bằng nguồn rỗng.
    /// </summary>
    public sealed class OnlineRevocationSource : IRevocationSource
    {
        public X509Certificate FindIssuer(X509Certificate cert)
        {
            try
            {
                using var dotNetCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert.GetEncoded());
                using var chain = new System.Security.Cryptography.X509Certificates.X509Chain();
                // Revocation is not checked and all verification flags are set, so a chain is
                // built even for untrusted or expired certificates. The result of Build is
                // ignored, and only the element after the leaf is used.
                chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.AllFlags;
                chain.Build(dotNetCert);
                if (chain.ChainElements.Count > 1)
                    return new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(chain.ChainElements[1].Certificate.RawData);
            }
            catch { }

            // Fallback when the platform chain had no second element or threw.
            try
            {
                var issuer = new CertificateValidator().GetIssuerCert(Convert.ToBase64String(cert.GetEncoded()));
                return issuer == null ? null : new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(issuer.RawData);
            }
            catch (Exception ex)
            {
                LogFactory.Info($"AIA issuer download failed for {cert.SubjectDN}: {ex.Message}");
                return null;
            }
        }

        public byte[] GetOcspResponse(X509Certificate cert, X509Certificate issuer)
        {
            string url = iTextSharp.text.pdf.security.CertificateUtil.GetOcspUrl(cert);
            // No OCSP URL in the certificate, or no response, gives null, which makes the
            // collector try CRLs.
            if (string.IsNullOrEmpty(url)) return null;
            // The response obtained here is wrapped below with Successful status, which is the
            // form the collector parses through OcspResp.
            var raw = new pdfitool.text.pdf.security.OcspClientBouncyCastle(null).GetEncoded(cert, issuer, url);
            if (raw == null) return null;

            // OcspClientBouncyCastle trả BasicOCSPResponse DER. DSS cần OCSPResponse đầy đủ.
            return new Org.BouncyCastle.Asn1.Ocsp.OcspResponse(
                new Org.BouncyCastle.Asn1.Ocsp.OcspResponseStatus(Org.BouncyCastle.Asn1.Ocsp.OcspResponseStatus.Successful),
                new Org.BouncyCastle.Asn1.Ocsp.ResponseBytes(
                    Org.BouncyCastle.Asn1.Ocsp.OcspObjectIdentifiers.PkixOcspBasic,
                    new Org.BouncyCastle.Asn1.DerOctetString(raw)))
            .GetEncoded();
        }

        public IList<byte[]> GetCrls(X509Certificate cert)
        {
            string url = iTextSharp.text.pdf.security.CertificateUtil.GetCrlUrl(cert);
            // No CRL URL gives an empty array and a null download gives an empty list, so callers
            // never receive null.
            return string.IsNullOrEmpty(url)
                ? Array.Empty<byte[]>()
                : new pdfitool.text.pdf.security.CrlClientOnline().GetEncoded(cert, url)?.ToList() ?? new List<byte[]>();
        }
    }
}
