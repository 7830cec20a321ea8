/*
 * Raises a single-signer CMS SignedData to long-term levels in two separate passes, each of which
 * parses the DER bytes and re-encodes a new ContentInfo. AddValidationData finds the signer
 * certificate and the certificate of each signature-timestamp token, asks ValidationDataCollector
 * for chains, CRLs and OCSP responses, and merges them into the certificate and revocation sets.
 * AddArchiveTimestamp hashes each certificate, revocation entry and unsigned attribute into an
 * index, builds the timestamp input from the signature envelope plus that index, and appends the
 * returned token as a new unsigned attribute. Neither pass changes signed SignerInfo fields, so
 * the original signature still verifies. Validation data added after the archive pass is not
 * covered by its hash index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MiriVo.Pki.ades;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace MiriVo.Pki.cms
{
    /// <summary>
    /// Nâng mức CAdES từ B-T lên B-LT và B-LTA.
    ///
    /// <para>B-LT thêm vào SignedData chuỗi chứng thư (kể cả chứng thư trong
    /// token timestamp của TSA), các CRL và phản hồi OCSP của chứng thư người ký
    /// và chứng thư TSA. Phản hồi OCSP nằm trong tập revocation info dưới dạng
    /// <c>id-ri-ocsp-response</c> (<c>1.3.6.1.5.5.7.16.2</c>).</para>
    ///
    /// <para>B-LTA thêm vào SignerInfo một unsigned attribute
    /// <c>archive-time-stamp-v3</c> là timestamp trên phong bì của chữ ký, chuỗi
    /// chứng thư và dữ liệu thu hồi ở trên. Token timestamp mang thêm unsigned
    /// attribute <c>ats-hash-index-v3</c> (<c>0.4.0.19122.1.5</c>) chứa băm
    /// SHA-256 của từng chứng thư, CRL và unsigned attribute.</para>
    /// </summary>
    public static class CadesBaseline
    {
        /// <summary>
        /// These are compared against AttrType.Id as strings, so they must stay in dotted-decimal
        /// form.
        /// </summary>
        public const string SignatureTimeStampOid = "1.2.840.113549.1.9.16.2.14";     // id-aa-signatureTimeStampToken
        public const string ArchiveTimeStampV3Oid = "0.4.0.1733.2.4";               // id-aa-ets-archiveTimestampV3
        public const string AtsHashIndexV3Oid = "0.4.0.19122.1.5";                  // id-aa-ATSHashIndex-v3
        /// <summary>
        /// Used as the format identifier inside the [1]-tagged OtherRevocationInfoFormat wrapper,
        /// so OCSP responses can share the revocation set with CRLs.
        /// </summary>
        private const string OcspRevInfoFormatOid = "1.3.6.1.5.5.7.16.2";              // id-ri-ocsp-response

        // ------------------------------------------------------------------
        // B-LT: thêm dữ liệu thu hồi (và chuỗi chứng thư TSA) vào SignedData
        // ------------------------------------------------------------------

        public static byte[] AddValidationData(byte[] cmsBytes)
        {
            // Working on the ASN.1 structures lets the existing SignerInfos be copied unchanged
            // into the rebuilt SignedData; any input without exactly one signer is rejected by
            // SingleSigner.
            var sd = ReadSignedData(cmsBytes, out var contentInfo);
            var si = SingleSigner(sd);

            // CertificatesOf skips tagged CertificateChoices entries, so only plain X.509
            // certificates are searched for the signer.
            var certs = CertificatesOf(sd.Certificates);
            var signerCert = FindSigner(certs, si.SignerID)
                ?? throw new InvalidOperationException("Không tìm thấy chứng thư người ký trong CMS.");

            // signerCerts holds the certificates whose revocation status is needed (the signer and
            // each TSA). allCerts is the pool for building their chains, and it includes
            // certificates that appear only inside timestamp tokens.
            var signerCerts = new List<X509Certificate> { signerCert };
            var allCerts = new List<X509Certificate>(certs);
            // Each token's certificates are pooled. A token with no signer, or with no matching
            // certificate, adds certificates but no revocation target.
            foreach (var token in TimestampTokens(si, SignatureTimeStampOid))
            {
                var tsaCert = TsaCertificate(token, out var tokenCerts);
                allCerts.AddRange(tokenCerts);
                if (tsaCert != null)
                {
                    signerCerts.Add(tsaCert);
                }
            }

            var validation = ValidationDataCollector.Collect(signerCerts, allCerts, null);
            // Only missing revocation data for the signer certificate aborts the pass; a TSA
            // certificate without revocation data is tolerated and the upgrade continues.
            if (validation.MissingRevocation.Contains(signerCert))
            {
                throw new CertificateException(
                    "Không lấy được thông tin thu hồi (OCSP/CRL) cho chứng thư người ký nên không tạo " +
                    "được mức B-LT. Hãy kiểm tra kết nối Internet rồi thử lại, hoặc chọn mức B-T.");
            }

            // Original certificates come first, then collected ones; the HashSet uses
            // X509Certificate equality, so a chain certificate already in the set is written once.
            var newCerts = new Asn1EncodableVector();
            var seen = new HashSet<X509Certificate>();
            foreach (var c in certs.Concat(validation.Certificates))
            {
                if (seen.Add(c))
                {
                    newCerts.Add(X509CertificateStructure.GetInstance(c.GetEncoded()));
                }
            }

            // Existing revocation entries, including earlier OCSP wrappers, are copied as they
            // are, and new entries are appended without a duplicate check.
            var crls = new Asn1EncodableVector();
            if (sd.CRLs != null)
            {
                foreach (var existing in sd.CRLs)
                {
                    crls.Add(existing);
                }
            }

            foreach (var crl in validation.Crls)
            {
                // Each CRL arrives as raw DER and is parsed to CertificateList, so it encodes as
                // the crl arm of the choice.
                crls.Add(CertificateList.GetInstance(Asn1Object.FromByteArray(crl)));
            }

            // RevocationInfoChoice ::= CHOICE { crl CertificateList, other [1] IMPLICIT OtherRevocationInfoFormat }
            foreach (var ocsp in validation.OcspResponses)
            {
                // OtherRevocationInfoFormat is SEQUENCE { format OID, info }, and the OCSP
                // response is embedded as a parsed ASN.1 object rather than as an octet string.
                var basicInfo = new DerSequence(new DerObjectIdentifier(OcspRevInfoFormatOid), Asn1Object.FromByteArray(ocsp));
                // explicit=false gives IMPLICIT [1], which replaces the SEQUENCE tag with context
                // tag 1 as the CHOICE requires.
                crls.Add(new DerTaggedObject(false, 1, basicInfo));
            }

            // Digest algorithms, encapsulated content and SignerInfos are reused unchanged; only
            // the certificate and revocation sets differ. A null revocation set omits the optional
            // field instead of writing an empty SET.
            var newSd = new SignedData(
                sd.DigestAlgorithms,
                sd.EncapContentInfo,
                new DerSet(newCerts),
                crls.Count > 0 ? new DerSet(crls) : null,
                sd.SignerInfos);

            // The output is DER-encoded whatever encoding the input used.
            return new ContentInfo(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.SignedData, newSd).GetEncoded("DER");
        }

        // ------------------------------------------------------------------
        // B-LTA: thêm archive timestamp v3 bao phong bì toàn bộ chữ ký
        // ------------------------------------------------------------------

        /// <summary>
        /// Thêm archive timestamp v3 vào unsigned attributes của SignerInfo. Nếu CMS không chứa dữ liệu (chữ ký rời), truyền dữ liệu gốc vào <paramref name="detachedContent"/>.
        /// </summary>
        public static byte[] AddArchiveTimestamp(byte[] cmsBytes, byte[] detachedContent, Func<byte[], byte[]> timestamp)
        {
            // The timestamp callback receives the concatenated input bytes and must return a DER
            // ContentInfo whose SignedData has exactly one signer, because AddUnsignedAttribute
            // rejects any other count.
            var sd = ReadSignedData(cmsBytes, out var contentInfo);
            var si = SingleSigner(sd);

            // The index is computed before the archive attribute is added, so it describes the
            // current certificates, revocation entries and unsigned attributes. The same sequence
            // feeds the timestamp input and is then attached to the token as ats-hash-index-v3,
            // which leaves the token's own signature intact because the attribute is unsigned.
            var hashIndex = BuildAtsHashIndexV3(sd, si);
            var input = ArchiveTimestampV3Input(sd, si, hashIndex, detachedContent);
            var tsTokenCI = AddUnsignedAttribute(ContentInfo.GetInstance(Asn1Object.FromByteArray(timestamp(input))), AtsHashIndexV3Oid, hashIndex);

            // Existing unsigned attributes, such as signature timestamps and earlier archive
            // timestamps, are kept, and the new archive timestamp is added to them.
            var unsignedAttrs = new Asn1EncodableVector();
            if (si.UnauthenticatedAttributes != null)
            {
                foreach (var a in si.UnauthenticatedAttributes)
                {
                    unsignedAttrs.Add(a);
                }
            }

            unsignedAttrs.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
                new DerObjectIdentifier(ArchiveTimeStampV3Oid),
                new DerSet(tsTokenCI)));

            // Only the unsigned attribute set changes; the signed fields are copied so
            // EncryptedDigest still verifies.
            var newSI = new SignerInfo(
                si.SignerID,
                si.DigestAlgorithm,
                si.AuthenticatedAttributes,
                si.DigestEncryptionAlgorithm,
                si.EncryptedDigest,
                new DerSet(unsignedAttrs));

            // Certificates and CRLs pass through unchanged, which keeps them identical to what the
            // hash index hashed.
            var newSD = new SignedData(sd.DigestAlgorithms, sd.EncapContentInfo, sd.Certificates, sd.CRLs, new DerSet(newSI));
            return new ContentInfo(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.SignedData, newSD).GetEncoded("DER");
        }

        /// <summary>
        /// Produces SEQUENCE { certificate hashes, CRL hashes, unsigned-attribute hashes }, where
        /// each entry is a SHA-256 over DER with no algorithm identifier. An absent certificate or
        /// CRL set yields an empty inner sequence rather than being left out.
        /// </summary>
        internal static Asn1Sequence BuildAtsHashIndexV3(SignedData sd, SignerInfo si)
        {
            DerOctetString Hash(byte[] der) => new DerOctetString(SHA256.HashData(der));

            var certs = new Asn1EncodableVector();
            if (sd.Certificates != null)
            {
                foreach (var c in sd.Certificates)
                {
                    // Each set entry is hashed as stored, including any tagged alternative
                    // certificate form.
                    certs.Add(Hash(c.GetEncoded("DER")));
                }
            }

            var crls = new Asn1EncodableVector();
            if (sd.CRLs != null)
            {
                foreach (var r in sd.CRLs)
                {
                    // OCSP entries are hashed together with their [1] tag, the same bytes the
                    // revocation set holds.
                    crls.Add(Hash(r.GetEncoded("DER")));
                }
            }

            var attrs = new Asn1EncodableVector();
            if (si.UnauthenticatedAttributes != null)
            {
                foreach (var raw in si.UnauthenticatedAttributes)
                {
                    var attr = Org.BouncyCastle.Asn1.Cms.Attribute.GetInstance(raw);
                    // Each value of an attribute gets its own hash of the type's DER followed by
                    // the value's DER. For example, an attribute with two token values adds two
                    // entries, both prefixed with the same OID encoding.
                    var type = attr.AttrType.GetEncoded("DER");
                    foreach (var value in attr.AttrValues)
                    {
                        attrs.Add(Hash(Concat(type, value.ToAsn1Object().GetEncoded("DER"))));
                    }
                }
            }

            return new DerSequence(new DerSequence(certs), new DerSequence(crls), new DerSequence(attrs));
        }

        /// <summary>
        /// Concatenates DER pieces in a fixed order: content type, SHA-256 of the content, the
        /// SignerInfo fields from version to signature, and finally the hash index. Unsigned
        /// attributes enter only through the index, and changing any piece or its order changes the
        /// timestamped bytes.
        /// </summary>
        internal static byte[] ArchiveTimestampV3Input(
            SignedData sd,
            SignerInfo si,
            Asn1Sequence hashIndex,
            byte[] detachedContent)
        {
            // Embedded content takes precedence over detachedContent; the caller's data is used
            // only when the CMS has none, and having neither throws.
            var content = SignedContent(sd)
                 ?? detachedContent
                    ?? throw new InvalidOperationException("Chữ ký CMS rời (detached) cần dữ liệu gốc để tạo archive timestamp.");
            using var ms = new MemoryStream();
            void W(byte[] d) { ms.Write(d, 0, d.Length); }
            W(sd.EncapContentInfo.ContentType.GetEncoded("DER"));
            // The content is hashed with SHA-256 regardless of the SignerInfo digest algorithm.
            W(SHA256.HashData(content));
            W(si.Version.GetEncoded("DER"));
            W(si.SignerID.ToAsn1Object().GetEncoded("DER"));
            W(si.DigestAlgorithm.GetEncoded("DER"));
            if (si.AuthenticatedAttributes != null)
            {
                // Signed attributes are written as IMPLICIT [0], the form they take inside
                // SignerInfo, not as the SET encoding used for the signature.
                W(new DerTaggedObject(false, 0, si.AuthenticatedAttributes).GetEncoded("DER"));
            }

            W(si.DigestEncryptionAlgorithm.GetEncoded("DER"));
            W(si.EncryptedDigest.GetEncoded("DER"));
            W(hashIndex.GetEncoded("DER"));
            return ms.ToArray();
        }

        // ------------------------------------------------------------------
        // Tiện ích đọc cấu trúc CMS và thêm unsigned attribute.
        // ------------------------------------------------------------------

        internal static SignedData ReadSignedData(byte[] cmsBytes, out ContentInfo contentInfo)
        {
            // Parsing throws if the bytes are not a ContentInfo whose content is SignedData.
            contentInfo = ContentInfo.GetInstance(Asn1Object.FromByteArray(cmsBytes));
            return SignedData.GetInstance(contentInfo.Content);
        }

        internal static SignerInfo SingleSigner(SignedData sd)
        {
            // Both upgrade passes and AddUnsignedAttribute rely on exactly one SignerInfo, so zero
            // or several signers are rejected rather than partly upgraded.
            if (sd.SignerInfos.Count != 1)
            {
                throw new InvalidOperationException("Chỉ hỗ trợ nâng mức cho CMS có đúng một chữ ký.");
            }

            return SignerInfo.GetInstance(sd.SignerInfos[0]);
        }

        internal static byte[] SignedContent(SignedData sd)
        {
            // Returns null for a detached signature; embedded content is read as an OCTET STRING,
            // as CMS defines eContent.
            var content = sd.EncapContentInfo.Content;
            return content != null ? Asn1OctetString.GetInstance(content).GetOctets() : null;
        }

        internal static List<X509Certificate> CertificatesOf(Asn1Set set)
        {
            var result = new List<X509Certificate>();
            if (set == null)
            {
                return result;
            }

            var parser = new X509CertificateParser();
            foreach (var entry in set)
            {
                // Tagged CertificateChoices alternatives are skipped, so the list can be shorter
                // than the set.
                if (entry.ToAsn1Object() is Asn1Sequence)
                {
                    result.Add(parser.ReadCertificate(entry.GetEncoded("DER")));
                }
            }

            return result;
        }

        private static X509Certificate FindSigner(List<X509Certificate> certs, SignerIdentifier sid)
        {
            // SignerIdentifier is a CHOICE: an untagged SEQUENCE is issuer and serial number, and
            // anything else is the [0] subject key identifier.
            if (sid.ID is Asn1Sequence)
            {
                var ias = IssuerAndSerialNumber.GetInstance(sid.ID);
                // Issuer names are compared with Equivalent, which matches names structurally
                // rather than byte for byte.
                return certs.FirstOrDefault(c =>
                    c.SerialNumber.Equals(ias.SerialNumber.Value) && c.IssuerDN.Equivalent(ias.Name));
            }

            // ID already unwraps the [0] tag and gives the subject key identifier OCTET STRING.
            var ski = Asn1OctetString.GetInstance(sid.ID).GetOctets();
            return certs.FirstOrDefault(c =>
            {
                var ext = c.GetExtensionValue(X509Extensions.SubjectKeyIdentifier);
                // The extension value is an OCTET STRING that wraps another OCTET STRING holding
                // the key identifier, hence the double unwrap. Certificates without the extension
                // never match, and null is returned when nothing matches.
                return ext != null && Asn1OctetString.GetInstance(Asn1Object.FromByteArray(ext.GetOctets())).GetOctets().AsSpan().SequenceEqual(ski);
            });
        }

        /// <summary>
        /// Lazily yields every value of every unsigned attribute with the given OID, so repeated
        /// attributes and multi-valued attributes are all returned; a null set yields nothing.
        /// </summary>
        internal static IEnumerable<ContentInfo> TimestampTokens(SignerInfo si, string oid)
        {
            if (si.UnauthenticatedAttributes == null)
            {
                yield break;
            }

            foreach (var raw in si.UnauthenticatedAttributes)
            {
                var attr = Org.BouncyCastle.Asn1.Cms.Attribute.GetInstance(raw);
                if (attr.AttrType.Id != oid)
                {
                    continue;
                }

                foreach (var value in attr.AttrValues)
                {
                    yield return ContentInfo.GetInstance(value);
                }
            }
        }

        /// <summary>
        /// tokenCerts is always set, even when the token has no signer, so callers can pool them.
        /// Only the token's first SignerInfo is used, and null is returned if there is none or no
        /// certificate matches.
        /// </summary>
        internal static X509Certificate TsaCertificate(ContentInfo token, out List<X509Certificate> tokenCerts)
        {
            var tokenSd = SignedData.GetInstance(token.Content);
            tokenCerts = CertificatesOf(tokenSd.Certificates);
            if (tokenSd.SignerInfos.Count == 0)
            {
                return null;
            }

            var tokenSigner = SignerInfo.GetInstance(tokenSd.SignerInfos[0]);
            return FindSigner(tokenCerts, tokenSigner.SignerID);
        }

        /// <summary>
        /// Rebuilds the ContentInfo with one more unsigned attribute on its single signer, keeping
        /// the original content type. The new attribute's value set holds only the given value.
        /// </summary>
        internal static ContentInfo AddUnsignedAttribute(ContentInfo ci, string oid, Asn1Encodable value)
        {
            var sd = SignedData.GetInstance(ci.Content);
            var si = SingleSigner(sd);
            var vector = new Asn1EncodableVector();
            if (si.UnauthenticatedAttributes != null)
            {
                foreach (var a in si.UnauthenticatedAttributes)
                {
                    vector.Add(a);
                }
            }

            // Existing attributes of the same type are not replaced, so two calls with one OID
            // leave two attributes.
            vector.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(oid), new DerSet(value)));
            var newSI = new SignerInfo(si.SignerID, si.DigestAlgorithm, si.AuthenticatedAttributes, si.DigestEncryptionAlgorithm, si.EncryptedDigest, new DerSet(vector));
            var newSD = new SignedData(sd.DigestAlgorithms, sd.EncapContentInfo, sd.Certificates, sd.CRLs, new DerSet(newSI));
            return new ContentInfo(ci.ContentType, newSD);
        }

        /// <summary>
        /// Used to prefix an attribute value's DER with its type's DER before hashing.
        /// </summary>
        private static byte[] Concat(byte[] a, byte[] b)
        {
            var result = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, result, 0, a.Length);
            Buffer.BlockCopy(b, 0, result, a.Length, b.Length);
            return result;
        }
    }
}
