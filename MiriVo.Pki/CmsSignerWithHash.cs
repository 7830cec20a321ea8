/*
 * Builds CMS/PKCS#7 SignedData blobs around a signature value computed elsewhere, and verifies
 * such blobs with BouncyCastle. In the signed-attributes path, GetAuthenticatedAttributes produces
 * the DER SET whose bytes are hashed and signed outside this class. Those same bytes and the
 * resulting signature then go into CreateCmsComplete, which leaves the content out, or
 * CreateCmsAttached, which embeds it. CreateCmsWithPrecomputedSignature builds a SignerInfo with
 * no signed attributes and embeds the given hash as the content. VerifyCms checks detached output
 * against the original data, and VerifyCmsAttached checks embedded output and hands back the
 * content it carries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI80;
using Net.Pkcs11Interop.LowLevelAPI80;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using MiriVo.Pki;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace MiriVo.Pki
{
    /// <summary>
    /// Every member is static and no fields exist, so the only order between calls is the data one
    /// method needs from another, such as the attribute bytes passed from
    /// GetAuthenticatedAttributes to a Create method.
    /// </summary>
    public class CmsSignerWithHash
    {
        /// <summary>
        /// Parses DER-encoded certificate bytes into
        /// a BouncyCastle X509Certificate object.
        /// </summary>
        public static Org.BouncyCastle.X509.X509Certificate ToBouncyCastleObject(byte[] certBytes)
        {
            // The parsed object is the form that every Create method below takes as its cert
            // argument.
            var parser = new Org.BouncyCastle.X509.X509CertificateParser();
            return parser.ReadCertificate(certBytes);
        }



        /// <summary>
        /// Creates the Authenticated Attributes (DER).
        /// </summary>
        /// <param name="dataHash"></param>
        /// <returns></returns>
        public static byte[] GetAuthenticatedAttributes(byte[] dataHash)
        {
            // Attributes are added in the order content type, signing time, message digest. The
            // external signature covers the encoded SET, so the returned bytes must reach
            // CreateCmsComplete or CreateCmsAttached unchanged.
            Asn1EncodableVector authAttr = new Asn1EncodableVector();
            authAttr.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.ContentType,
                    new DerSet(PkcsObjectIdentifiers.Data)));

            // Signing time is read at call time, so two calls for one document give different
            // bytes. A signature computed over the first result does not verify if the second
            // result is the one embedded. DerUtcTime only holds years 1950 to 2049.
            authAttr.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.SigningTime,
                    new DerSet(new DerUtcTime(DateTime.UtcNow))));

            // dataHash is stored as given. A verifier compares it with the SHA-256 of the content,
            // so it must be exactly that digest, 32 bytes long.
            authAttr.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.MessageDigest,
                new DerSet(new DerOctetString(dataHash))));



            // The signature over signed attributes is computed over this SET-tagged DER encoding,
            // not over the implicit [0] form the attributes take inside SignerInfo. That is why
            // the method returns the encoded SET itself.
            var authAttrsDer = new DerSet(authAttr);
            return (authAttrsDer.GetEncoded());
        }

        /// <summary>
        /// Generates the final PKCS7/CMS detached SignedData structure using BouncyCastle
        /// </summary>
        /// <param name="dataHash"></param>
        /// <param name="cert"></param>
        /// <param name="signatureValue"></param>
        /// <param name="authenticatedAttributesEncoded"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>

        public static byte[] CreateCmsComplete(byte[] dataHash, Org.BouncyCastle.X509.X509Certificate cert, byte[] signatureValue, byte[] authenticatedAttributesEncoded)
        {
            // --- 6. Final CMS SignedData Structure ---
            X509CertificateStructure certStruct = X509CertificateStructure.GetInstance(cert.GetEncoded());

            // Digest algorithms and SignerInfo objects (uses the pre-hashed attributes)
            AlgorithmIdentifier digestAlgId = new AlgorithmIdentifier(new DerObjectIdentifier("2.16.840.1.101.3.4.2.1"), DerNull.Instance);
            // The digest OID is the SHA-256 identifier labelled as such in
            // CreateCmsWithPrecomputedSignature, and the signature algorithm is plain
            // rsaEncryption with NULL parameters. So signatureValue must be an RSA PKCS#1 v1.5
            // signature over the SHA-256 of the attribute bytes.
            AlgorithmIdentifier signatureAlgId = new AlgorithmIdentifier(new DerObjectIdentifier(PkcsObjectIdentifiers.RsaEncryption.Id), DerNull.Instance);

            // The signer is named by issuer and serial number. A verifier uses this pair to pick
            // the matching certificate out of the embedded set, as VerifyCms does with GetMatches.
            SignerIdentifier sid = new SignerIdentifier(new IssuerAndSerialNumber(certStruct.Issuer, certStruct.SerialNumber.Value));
            // This parses the bytes from GetAuthenticatedAttributes back into a SET, and input
            // that does not decode as a SET makes it throw. The parsed set is embedded, so the
            // signed bytes and the embedded bytes stay identical.
            Asn1Set authAttrsSet = Asn1Set.GetInstance(authenticatedAttributesEncoded);
            Asn1Set unauthAttrsSet = null;

            SignerInfo signerInfo = new SignerInfo(
                sid,
                digestAlgId,
                authAttrsSet, // Authenticated attributes are the defining feature here
                signatureAlgId,
                new DerOctetString(signatureValue),
                unauthAttrsSet
            );

            // Construct SignedData structure
            Asn1EncodableVector digestAlgs = new Asn1EncodableVector();
            digestAlgs.Add(digestAlgId);

            // A null content makes the signature detached. The original document is not carried,
            // and a verifier has to supply it, as VerifyCms does.
            ContentInfo encapContentInfo = new ContentInfo(PkcsObjectIdentifiers.Data, null);
            Asn1EncodableVector signerInfos = new Asn1EncodableVector();
            signerInfos.Add(signerInfo);
            var signer = new DerSet(digestAlgs);
            var econt = encapContentInfo;
            // Only the signer's own certificate is embedded, and with crl null no revocation data
            // is added.
            DerSet acerts = new DerSet(certStruct);
            DerSet crl = null;
            var sinfos = new DerSet(signerInfos);
            SignedData signedData = new SignedData(
                signer,
                econt,
                acerts,
                crl,
                sinfos);
            // The outer ContentInfo tagged as signedData wraps the structure, giving the complete
            // DER blob that BouncyCastle's CmsSignedData can load.
            return new ContentInfo(PkcsObjectIdentifiers.SignedData, signedData).GetEncoded();
        }



        /// <summary>
        /// The SignerInfo and SignedData layout matches CreateCmsComplete, except that originalData
        /// is embedded as the content. The message digest inside authenticatedAttributesEncoded
        /// must equal the SHA-256 of originalData. Otherwise VerifyCmsAttached returns false even
        /// when the RSA signature over the attributes is correct.
        /// </summary>
        public static byte[] CreateCmsAttached(
            byte[] originalData,
            byte[] dataHash,
            Org.BouncyCastle.X509.X509Certificate cert,
            byte[] signatureValue,
            byte[] authenticatedAttributesEncoded)
        {
            X509CertificateStructure certStruct = X509CertificateStructure.GetInstance(cert.GetEncoded());

            // Digest algorithms and SignerInfo objects (uses the pre-hashed attributes)
            AlgorithmIdentifier digestAlgId = new AlgorithmIdentifier(new DerObjectIdentifier("2.16.840.1.101.3.4.2.1"), DerNull.Instance);
            AlgorithmIdentifier signatureAlgId = new AlgorithmIdentifier(new DerObjectIdentifier(PkcsObjectIdentifiers.RsaEncryption.Id), DerNull.Instance);

            SignerIdentifier sid = new SignerIdentifier(new IssuerAndSerialNumber(certStruct.Issuer, certStruct.SerialNumber.Value));
            Asn1Set authAttrsSet = Asn1Set.GetInstance(authenticatedAttributesEncoded);
            Asn1Set unauthAttrsSet = null;

            SignerInfo signerInfo = new SignerInfo(
                sid,
                digestAlgId,
                authAttrsSet, // Authenticated attributes are the defining feature here
                signatureAlgId,
                new DerOctetString(signatureValue),
                unauthAttrsSet
            );

            // Construct SignedData structure
            Asn1EncodableVector digestAlgs = new Asn1EncodableVector();
            // The digest algorithm list holds exactly one entry, the same identifier the single
            // SignerInfo uses.
            digestAlgs.Add(digestAlgId);

            // --- 6. Final CMS SignedData Structure ---
            Asn1EncodableVector signerInfos = new Asn1EncodableVector();
            signerInfos.Add(signerInfo);

            // ATTACHED SIGNATURE: encapContentInfo contains the original data OCTET STRING
            ContentInfo encapContentInfo = new ContentInfo(
                PkcsObjectIdentifiers.Data,
                new DerOctetString(originalData));

            // The certificates set contains only the signer's certificate, so verification can
            // find it without any outside store.
            DerSet acerts = new DerSet(certStruct);

            SignedData signedData = new SignedData(
                new DerSet(digestAlgs),
                encapContentInfo,
                acerts,  // certs
                null,    // crl
                new DerSet(signerInfos)
            );

            return new ContentInfo(PkcsObjectIdentifiers.SignedData, signedData).GetEncoded();
        }


        /// <summary>
        /// Verifies a CMS/PKCS#7 signature against the provided original data.
        /// </summary>
        /// <param name="originalData">The original data to compare.</param>
        /// <param name="cmsEncoded">The BER/DER-encoded CMS signedData.</param>
        /// <returns>True if the signature is valid and the original data matches.</returns>
        public static bool VerifyCms(byte[] originalData, byte[] cmsEncoded)
        {
            try
            {
                // originalData supplies the content that a detached blob lacks.
                // SignerInformation.Verify later hashes it and compares the result with the
                // message digest attribute.
                CmsSignedData signedData = new CmsSignedData(new CmsProcessableByteArray(originalData), cmsEncoded);

                // Only certificates embedded in the blob are searched. A signer whose certificate
                // is not embedded is never checked.
                var certs = signedData.GetCertificates();

                // One signer that verifies is enough to return true. Signers without a matching
                // embedded certificate are skipped, and a blob with no signers falls through to
                // false.
                foreach (SignerInformation signer in signedData.GetSignerInfos().GetSigners())
                {
                    ICollection certCollection = certs.EnumerateMatches(signer.SignerID).ToList();
                    IEnumerator certEnumerator = certCollection.GetEnumerator();

                    if (certEnumerator.MoveNext())
                    {
                        X509Certificate cert = (X509Certificate)certEnumerator.Current;
                        // Verify checks both the content digest and the RSA signature over the
                        // signed attributes with the certificate's public key. A mismatch gives
                        // false or an exception, and both end in a false result.
                        if (signer.Verify(cert))
                            return true;
                    }
                }
            }
            catch (Exception)
            {
                // Malformed CMS, an unsupported algorithm and a digest mismatch reported as an
                // exception all become false here.
                return false;
            }

            return false;
        }

        /// <summary>
        /// Verifies an ATTACHED CMS/PKCS#7 signature.
        /// </summary>
        /// <param name="cmsEncoded">The BER/DER encoded CMS signed blob.</param>
        /// <param name="extractedData">The extracted original data (attached content), if present.</param>
        /// <returns>True if the signature is valid.</returns>
        public static bool VerifyCmsAttached(byte[] cmsEncoded, out byte[] extractedData)
        {
            // The out value is set first, so it is null on every path that fails before
            // extraction, including a parse failure.
            extractedData = null;

            try
            {
                // Create a CmsSignedData instance from the ENTIRE signed package (no original data input needed).
                CmsSignedData signedData = new CmsSignedData(cmsEncoded);

                // *** CRITICAL FOR ATTACHED SIGNATURES: EXTRACT THE DATA ***
                // The signedData.SignedContent holds the attached original data if present.
                CmsProcessable attachedContent = signedData.SignedContent;

                // A blob without embedded content, such as output of CreateCmsComplete, leaves
                // extractedData null.
                if (attachedContent != null)
                {
                    using (var ms = new MemoryStream())
                    {
                        // The content is extracted before any signature is checked, so a false
                        // result can still return the embedded bytes. Only a true result ties
                        // those bytes to a valid signature.
                        attachedContent.Write(ms);
                        extractedData = ms.ToArray();
                    }
                }
                // --- CERTIFICATE RETRIEVAL ---
                var certs = signedData.GetCertificates();

                // --- SIGNATURE VERIFICATION ---
                // This step verifies the Signature Value, the Message Digest attribute (which now contains the hash of the EXTRACTED ATTACHED DATA), 
                // and the Signed Attributes hash.
                foreach (SignerInformation signer in signedData.GetSignerInfos().GetSigners())
                {
                    // As in VerifyCms, only the first embedded certificate matching the signer's
                    // issuer and serial is tried.
                    ICollection certCollection = certs.EnumerateMatches(signer.SignerID).ToList();
                    IEnumerator certEnumerator = certCollection.GetEnumerator();

                    if (certEnumerator.MoveNext())
                    {
                        X509Certificate cert = (X509Certificate)certEnumerator.Current;
                        if (signer.Verify(cert))
                        {
                            // Signature is cryptographically valid AND data integrity check passed (Message Digest attribute check).
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // Any exception ends in false, and extractedData keeps whatever was set before the
                // failure.
                return false;
            }

            return false;
        }
        /// <summary>
        /// Tạo CMS SignedData (Attached Signature) từ một giá trị Hash đã có trước và SignatureValue đã có từ KMS.
        /// Đây là cấu trúc chuẩn cho các dịch vụ như ValraNorV2/KMS.
        /// </summary>
        /// <param name="hash">Giá trị hash (SHA256) của TBS certificate (đã tính trước)</param>
        /// <param name="cert">Đối tượng X509Certificate (BouncyCastle) của certificate ký</param>
        /// <param name="signatureValue">Giá trị chữ ký RAW do KMS (HSM) trả về</param>
        /// <returns>mảng byte DER-encoded của CMS SignedData</returns>
        public static byte[] CreateCmsWithPrecomputedSignature(byte[] hash, Org.BouncyCastle.X509.X509Certificate cert, byte[] signatureValue)
        {
            // --- 1. Chuẩn bị Cấu trúc Certificate ---
            // Trích xuất cấu trúc certificate cần thiết cho phần SignerInfo: Issuer và Serial Number
            X509CertificateStructure certStruct = X509CertificateStructure.GetInstance(cert.GetEncoded());
            // Issuer and serial are read from the TBS part here. These are the same values the
            // other builders read directly from certStruct.
            var tbs = certStruct.TbsCertificate;
            // Xác định các thuật toán (OID)
            AlgorithmIdentifier digestAlgId = new AlgorithmIdentifier(new DerObjectIdentifier("2.16.840.1.101.3.4.2.1"), DerNull.Instance); // SHA-256
            AlgorithmIdentifier signatureAlgId = new AlgorithmIdentifier(new DerObjectIdentifier(PkcsObjectIdentifiers.RsaEncryption.Id), DerNull.Instance); // RSA

            // Định danh Signer ID (Issuer và Serial Number)
            SignerIdentifier sid = new SignerIdentifier(new IssuerAndSerialNumber(tbs.Issuer, tbs.SerialNumber.Value));

            // *** QUAN TRỌNG NHẤT (ATTACHED SIGNATURE) ***
            // Nếu KMS ký vào Hash của TBS Certificate,
            // thì chữ ký thuộc loại ATTACHED (đính kèm). Tức là encapContentInfo phải chứa dữ liệu 
            // và authenticatedAttributes phải để null (vì KMS không biết hash của AuthAttributes).

            // Nếu muốn tạo CMS Detached thuần túy (chỉ chữ ký, không chứa data gốc)
            // thì cần phải tạo authenticatedAttributes (chứa Signing Time, Content Type, Message Digest)
            // và KMS phải ký (Message Digest của Authenticated Attributes).
            Asn1Set authAttrsSet = null;
            // With no signed attributes, a CMS verifier computes SHA-256 over the encapsulated
            // content and checks signatureValue directly against that digest. The content below is
            // the hash bytes themselves, so VerifyCmsAttached accepts the result only if
            // signatureValue is an RSA PKCS#1 v1.5 signature over the SHA-256 of those hash bytes.
            Asn1Set unauthAttrsSet = null;

            SignerInfo signerInfo = new SignerInfo(
                sid,
                digestAlgId,
                authAttrsSet, // Để null nếu dùng Attached Signature
                signatureAlgId,
                new DerOctetString(signatureValue),
                unauthAttrsSet
            );

            // Đóng gói SignerInfo
            Asn1EncodableVector signerInfos = new Asn1EncodableVector();
            signerInfos.Add(signerInfo);

            // Xây dựng cấu trúc SignedData
            Asn1EncodableVector digestAlgs = new Asn1EncodableVector();
            digestAlgs.Add(digestAlgId);

            // ContentInfo chứa dữ liệu, đánh dấu là đính kèm
            ContentInfo encapContentInfo = new ContentInfo(
                new DerObjectIdentifier("1.2.840.113549.1.7.1") /*Data - PKCS#7*/, new DerOctetString(hash));

            // As in the other builders, the signer's certificate is the single entry in the
            // certificates set.
            Asn1EncodableVector certs = new Asn1EncodableVector();
            certs.Add(certStruct);

            SignedData signedData = new SignedData(
                    new DerSet(digestAlgs),
                    encapContentInfo,
                    new DerSet(certs),
                    null, // crl
                    new DerSet(signerInfos)
                );

            // ContentInfo gốc (PKCS#7 SignedData)
            ContentInfo contentInfo = new ContentInfo(
                new DerObjectIdentifier("1.2.840.113549.1.7.2") /* signedData - PKCS#7 */,
                signedData
            );

            // The returned DER carries the hash as embedded content, so VerifyCmsAttached gives
            // the hash bytes back as extractedData.
            return contentInfo.GetEncoded();
        }
    }
}
