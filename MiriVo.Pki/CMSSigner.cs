/*
 * Builds Base64 CMS signatures over a byte array with SHA-256 and RSA, either through SignedCms or
 * by assembling the CAdES structure by hand from BouncyCastle ASN.1 types. SignCades falls back to
 * Sign when neither a CAdES level nor a timestamp is requested. Otherwise it builds the signed
 * attributes, has the hash of their DER set signed and wraps the result into SignedData. It then
 * rewrites the encoded bytes in steps that add a timestamp, validation data, an archive timestamp
 * or complete references, each step taking the bytes the previous one produced. SignExternal
 * routes the hash to a caller-supplied delegate through a key-less RSA wrapper, and Verify checks
 * only the cryptographic validity of a signature.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace MiriVo.Pki
{
    public class CMSSigner
    {
        /// <summary>
        /// Re-parses the certificate's raw DER issuer name into BouncyCastle form, so GeneralName
        /// and issuer-serial structures carry the exact bytes found in the certificate.
        /// </summary>
        private static X509Name IssuerName(X509Certificate2 cert)
        {
            return X509Name.GetInstance(Asn1Object.FromByteArray(cert.IssuerName.RawData));
        }

        /// <summary>
        /// Returns the Base64 of a DER-encoded ContentInfo; a null options object means defaults.
        /// Throws ArgumentException on null or empty data, and InvalidOperationException when the
        /// chosen level needs a timestamp but none is configured.
        /// </summary>
        public string SignCades(byte[] rawData, X509Certificate2 certificate, ZalvaRia.Models.CmsOptions options)
        {
            if (rawData == null || rawData.Length == 0) throw new ArgumentException("Data to sign cannot be empty.");
            if (certificate == null) throw new ArgumentNullException(nameof(certificate));
            options ??= new ZalvaRia.Models.CmsOptions();

            ades.AdesLevel level = ades.AdesLevels.Parse(options.CadesLevel);
            // A timestamp source counts only when timestamping is enabled and the TSA URL is not
            // blank; a URL alone does nothing.
            bool hasTsa = options.EnableTimeStamp && !string.IsNullOrWhiteSpace(options.TsaUrl);
            // With neither a level nor a timestamp, the simpler SignedCms path is taken and no ESS
            // signing-certificate attribute is added.
            if (level == ades.AdesLevel.None && !hasTsa)
                return Sign(rawData, certificate, options.Detached, options.IncludeChain);

            // CAdES-T/LT/LTA need a timestamp; old "+ Timestamp" flag config upgrades BES to T.
            if ((level == ades.AdesLevel.None || level == ades.AdesLevel.BB) && hasTsa)
                level = ades.AdesLevel.BT;
            // After the upgrade above, this fires only for levels that need a timestamp while
            // hasTsa is false, for example B-T requested without a URL.
            if (ades.AdesLevels.NeedsTimestamp(level) && !hasTsa)
                throw new InvalidOperationException($"CAdES-{ades.AdesLevels.Name(level)} cần dấu thời gian: hãy bật \"Timestamp (TSA)\" và nhập địa chỉ máy chủ TSA, hoặc chọn mức CAdES-B-B.");

            var signingCertParser = new X509CertificateParser();
            // The BouncyCastle copy supplies issuer and serial for the SignerIdentifier and is the
            // first certificate placed in the output.
            X509Certificate signingCert = signingCertParser.ReadCertificate(certificate.RawData);

            byte[] contentHash;
            // The digest covers the data even in detached mode; it becomes the message-digest
            // attribute that binds the signed attributes to the content.
            using (var sha = SHA256.Create()) contentHash = sha.ComputeHash(rawData);

            // ESS signing-certificate-v2 — the core of CAdES (replaces the flawed SigningCertificate/v1).
            byte[] certHash = SHA256.HashData(certificate.RawData);
            // Builds SigningCertificateV2 with one ESSCertIDv2. Its hash-algorithm field is
            // omitted, which means the structure's SHA-256 default and must match certHash. The
            // serial parses the hex serial string as a positive integer, so "0A1F" becomes 2591.
            DerSequence signingCertV2 = new DerSequence(
                new DerSequence(
                    new DerSequence(
                        new DerOctetString(certHash),
                        new DerSequence(
                            new DerSequence(new GeneralName(IssuerName(certificate))),
                            new DerInteger(new BigInteger(certificate.GetSerialNumberString(), 16))))));
            var essAttr = new Org.BouncyCastle.Asn1.Cms.Attribute(
                new DerObjectIdentifier(PkcsObjectIdentifiers.IdAASigningCertificateV2.Id), new DerSet(signingCertV2));

            var authAttrs = new Asn1EncodableVector();
            authAttrs.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.ContentType, new DerSet(PkcsObjectIdentifiers.Data)));
            authAttrs.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.SigningTime, new DerSet(new DerUtcTime(DateTime.UtcNow))));
            authAttrs.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(contentHash))));
            authAttrs.Add(essAttr);
            // DER encoding of a SET sorts its elements, so the order of the Add calls does not fix
            // the encoded order; these exact bytes are hashed for signing and reused below.
            byte[] setEncoding = new DerSet(authAttrs).GetEncoded();

            byte[] setHash;
            using (var sha = SHA256.Create()) setHash = sha.ComputeHash(setEncoding);

            // What gets signed is the hash of the encoded attribute set, not the data, as CMS
            // requires whenever signed attributes are present.
            byte[] signatureValue = StoreKeySigning.SignHashRsa(certificate, setHash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // Certificate chain included per the chain option.
            var certList = new List<X509Certificate> { signingCert };
            // Any value other than "end-only", null included, adds chain certificates.
            if (options.IncludeChain != "end-only")
            {
                using X509Chain chain = new X509Chain();
                // Revocation is not checked, and the result of Build is not looked at, so whatever
                // elements it produced are used.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.Build(certificate);
                // Element 0 is the signing certificate, already in the list, so the loop starts at
                // 1.
                for (int i = 1; i < chain.ChainElements.Count; i++)
                {
                    // The last element is left out unless "whole-chain" is asked for. For leaf,
                    // intermediate and root (3 elements), i=1 adds the intermediate, and i=2 adds
                    // the root only with "whole-chain".
                    if (options.IncludeChain == "whole-chain" || i < chain.ChainElements.Count - 1)
                        certList.Add(signingCertParser.ReadCertificate(chain.ChainElements[i].Certificate.RawData));
                }
                foreach (var el in chain.ChainElements) el.Certificate.Dispose();
            }

            var digestAlg = new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance);
            // Plain rsaEncryption as the signature algorithm matches the PKCS#1 v1.5 padding
            // requested above.
            var sigAlg = new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance);
            var signerId = new SignerIdentifier(new IssuerAndSerialNumber(signingCert.IssuerDN, new DerInteger(signingCert.SerialNumber)));
            // Re-parsing setEncoding keeps the SignerInfo's signed attributes identical to the
            // bytes that were hashed and signed.
            var signedAttrsSet = Asn1Set.GetInstance(setEncoding);
            // Unsigned attributes start absent; the steps after encoding add them.
            var signerInfo = new Org.BouncyCastle.Asn1.Cms.SignerInfo(signerId, digestAlg, signedAttrsSet, sigAlg, new DerOctetString(signatureValue), null);

            // Detached output carries the data type with no content, so a verifier must be given
            // the data separately.
            Org.BouncyCastle.Asn1.Cms.ContentInfo encapContentInfo = options.Detached
                ? new Org.BouncyCastle.Asn1.Cms.ContentInfo(PkcsObjectIdentifiers.Data, null)
                : new Org.BouncyCastle.Asn1.Cms.ContentInfo(PkcsObjectIdentifiers.Data, new BerOctetString(rawData));

            var collectionStore = Org.BouncyCastle.Utilities.Collections.CollectionUtilities.CreateStore(certList);

            var digestAlgorithmsVec = new Asn1EncodableVector();
            digestAlgorithmsVec.Add(digestAlg);

            var certificatesVec = new Asn1EncodableVector();
            foreach (Org.BouncyCastle.X509.X509Certificate c in certList)
                certificatesVec.Add(Org.BouncyCastle.Asn1.X509.X509CertificateStructure.GetInstance(c.GetEncoded()));

            var signerInfosVec = new Asn1EncodableVector();
            signerInfosVec.Add(signerInfo);

            // CRLs are left absent, and the signer set holds only the SignerInfo built above.
            var signedData = new SignedData(new DerSet(digestAlgorithmsVec), encapContentInfo, new BerSet(certificatesVec), null, new DerSet(signerInfosVec));
            var cmsContentInfo = new Org.BouncyCastle.Asn1.Cms.ContentInfo(PkcsObjectIdentifiers.SignedData, signedData);

            // Encoded once here; each later step decodes these bytes and re-encodes them.
            byte[] cmsBytes = cmsContentInfo.GetEncoded();

            // CAdES-T/LT/LTA: add the timestamp token as an unsigned attribute on the SignerInfo.
            if (ades.AdesLevels.NeedsTimestamp(level))
            {
                // The token is requested over the signature value bytes, which is what a signature
                // timestamp covers.
                byte[] ts = MiriVo.Pki.utils.TsaClient.GetTimestampToken(signatureValue, options.TsaUrl, options.TsaUser, options.TsaPass);
                cmsBytes = InjectUnsignedAttr(cmsBytes, PkcsObjectIdentifiers.IdAASignatureTimeStampToken.Id, ts);
            }
            // CAdES-LT/LTA: embed the validation data (certs + revocation data).
            if (ades.AdesLevels.NeedsValidationData(level)) cmsBytes = MiriVo.Pki.cms.CadesBaseline.AddValidationData(cmsBytes);
            // CAdES-LTA: archive timestamp protection over everything.
            if (level == ades.AdesLevel.BLTA)
                cmsBytes = MiriVo.Pki.cms.CadesBaseline.AddArchiveTimestamp(cmsBytes,
                    options.Detached ? rawData : null,
                    input => MiriVo.Pki.utils.TsaClient.GetTimestampToken(input, options.TsaUrl, options.TsaUser, options.TsaPass));
            // CAdES-C (legacy): include complete certificate/revocation references.
            if (level == ades.AdesLevel.LegacyC)
            {
                // A separate chain is built for the references, again without revocation checking.
                using X509Chain chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.Build(certificate);
                cmsBytes = InjectCadesC(cmsBytes, chain, options.IncludeRevocationRefs);
                foreach (var el in chain.ChainElements) el.Certificate.Dispose();
            }

            return Convert.ToBase64String(cmsBytes);
        }

        /// <summary>
        /// Adds an unsigned (unprotected) attribute to the first SignerInfo of a CMS SignedData blob.
        /// </summary>
        private static byte[] InjectUnsignedAttr(byte[] cmsBytes, string oid, byte[] value)
        {
            // Only the first SignerInfo is read, and the output holds only its rebuilt copy;
            // digest algorithms, content, certificates and CRLs pass through unchanged.
            var ci = Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(Asn1Object.FromByteArray(cmsBytes));
            var sd = SignedData.GetInstance(ci.Content);
            var si = Org.BouncyCastle.Asn1.Cms.SignerInfo.GetInstance(sd.SignerInfos[0]);

            var unsignedVec = new Asn1EncodableVector();
            // Existing unsigned attributes are kept ahead of the new one, so two calls with the
            // same OID yield two attributes.
            if (si.UnauthenticatedAttributes != null)
                foreach (Asn1Encodable existing in si.UnauthenticatedAttributes) unsignedVec.Add(existing);
            // The value must decode as a single ASN.1 object; it is wrapped in a one-element SET,
            // as attribute values require.
            unsignedVec.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(oid), new DerSet(Asn1Object.FromByteArray(value))));

            // Unsigned attributes lie outside the signed attribute set, so replacing them leaves
            // the signature value valid.
            var newSi = new Org.BouncyCastle.Asn1.Cms.SignerInfo(si.SignerID, si.DigestAlgorithm, si.AuthenticatedAttributes, si.DigestEncryptionAlgorithm, si.EncryptedDigest, new DerSet(unsignedVec));
            var siVec = new Asn1EncodableVector();
            siVec.Add(newSi);
            var newSd = new SignedData(sd.DigestAlgorithms, sd.EncapContentInfo, sd.Certificates, sd.CRLs, new DerSet(siVec));
            return new Org.BouncyCastle.Asn1.Cms.ContentInfo(PkcsObjectIdentifiers.SignedData, newSd).GetEncoded();
        }

        /// <summary>CAdES-C: complete certificate refs (id-aa-ets-certificateRefs) + revocation refs.</summary>
        private static byte[] InjectCadesC(byte[] cmsBytes, X509Chain chain, bool includeRevocation)
        {
            // One OtherCertID per chain element after the signing certificate. Each holds an
            // OtherHashAlgAndValue (explicit SHA-256 algorithm identifier and the certificate hash)
            // and the issuer and serial.
            var certRefsVec = new Asn1EncodableVector();
            for (int i = 1; i < chain.ChainElements.Count; i++)
            {
                var c = chain.ChainElements[i].Certificate;
                byte[] h = SHA256.HashData(c.RawData);
                certRefsVec.Add(new DerSequence( // OtherCertID
                    new DerSequence(new DerSequence(new DerObjectIdentifier(NistObjectIdentifiers.IdSha256.Id), DerNull.Instance), new DerOctetString(h)),
                    new DerSequence(new DerSequence(new GeneralName(IssuerName(c))), new DerInteger(new BigInteger(c.GetSerialNumberString(), 16)))));
            }
            // The references go in as one unsigned attribute holding a sequence; with a
            // one-element chain the sequence is empty but still added.
            cmsBytes = InjectUnsignedAttr(cmsBytes, "1.2.840.113549.1.9.16.2.21", new DerSequence(certRefsVec).GetEncoded());

            if (includeRevocation)
            {
                var revRefsVec = new Asn1EncodableVector();
                // Unlike the certificate references, this walks every element, the signing
                // certificate included.
                foreach (var el in chain.ChainElements)
                {
                    string url = GetCdpUrlFromCert(el.Certificate);
                    if (string.IsNullOrEmpty(url)) continue;
                    byte[] crl = null;
                    DateTime crlIssued;
                    // Each download blocks with a 10-second limit; the SHA-256 hash of the response
                    // and the CRL's issue time are kept. Any failure, such as a timeout, an HTTP
                    // error or a body that is not a CRL, skips that element without an entry.
                    try { using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) }; var body = http.GetByteArrayAsync(url).GetAwaiter().GetResult(); crlIssued = new X509CrlParser().ReadCrl(body).ThisUpdate; crl = SHA256.HashData(body); }
                    catch { continue; }
                    // Each entry is a CrlOcspRef whose [0] CRL list holds one CrlValidatedID: the
                    // hash with its algorithm identifier, and the issuer name of the certificate
                    // whose URL was read with the CRL's issue time.
                    revRefsVec.Add(new DerSequence( // CrlOcspRef
                        new DerTaggedObject(true, 0, new DerSequence( // CRLListID
                            new DerSequence( // crls
                                new DerSequence( // CrlValidatedID
                                    new DerSequence(new DerSequence(new DerObjectIdentifier(NistObjectIdentifiers.IdSha256.Id), DerNull.Instance), new DerOctetString(crl)),
                                    new DerSequence(IssuerName(el.Certificate), new DerUtcTime(crlIssued))))))));
                }
                // Added even when every download failed, in which case it holds an empty sequence.
                cmsBytes = InjectUnsignedAttr(cmsBytes, "1.2.840.113549.1.9.16.2.22", new DerSequence(revRefsVec).GetEncoded());
            }
            return cmsBytes;
        }

        /// <summary>
        /// Takes the first URI of the CRL distribution points that starts with "http", matched
        /// case-insensitively. Returns null when the extension names none.
        /// </summary>
        private static string GetCdpUrlFromCert(X509Certificate2 cert)
        {
            return CertExtention.GetCRLDistributionPoint(cert).Find(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Default arguments give detached output without the root; ComputeSignature needs the
        /// certificate's own private key.
        /// </summary>
        public string Sign(byte[] rawData, X509Certificate2 certificate, bool detached = true, string includeChain = null)
        {
            if (rawData == null || rawData.Length == 0)
                throw new ArgumentException("Data to sign cannot be empty.");
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            // Create SignedCms message with detached option
            var signedCms = new SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(rawData), detached);
            
            // Configure CmsSigner
            var cmsSigner = new CmsSigner(certificate);
            cmsSigner.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"); // Explicitly SHA-256
            
            // Add Signed Attributes (SigningTime)
            cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime());
            
            // Configure certificate inclusion option (default: exclude root per CA standards)
            cmsSigner.IncludeOption = includeChain switch
            {
                "end-only" => X509IncludeOption.EndCertOnly,
                "whole-chain" => X509IncludeOption.WholeChain,
                _ => X509IncludeOption.ExcludeRoot
            };

            // Compute digital signature
            signedCms.ComputeSignature(cmsSigner);

            // Export to Base64
            byte[] encodedData = signedCms.Encode();
            return Convert.ToBase64String(encodedData);
        }

        /// <summary>
        /// Verifies a Base64 CMS signature for given raw bytes.
        /// </summary>
        public bool Verify(byte[] rawData, string base64Signature, bool detached = true)
        {
            // CheckSignature(true) checks signatures only, not chains or revocation. Any
            // exception, including invalid Base64 or mismatched content, becomes false. When
            // detached is false, decoding takes the content from the message itself.
            try
            {
                byte[] sigBytes = Convert.FromBase64String(base64Signature);
                var contentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(rawData);
                var signedCms = new SignedCms(contentInfo, detached);
                signedCms.Decode(sigBytes);
                signedCms.CheckSignature(true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An RSA key with no private material: it reports the certificate's public parameters,
        /// forwards signing to the delegate and rejects other private-key operations.
        /// </summary>
        private class ExternalRSAPrivateKey : RSA
        {
            private readonly Func<byte[], byte[]> _externalSigner;
            private readonly RSAParameters _publicKeyParameters;

            public ExternalRSAPrivateKey(Func<byte[], byte[]> externalSigner, X509Certificate2 cert)
            {
                _externalSigner = externalSigner;
                using (var rsa = cert.GetRSAPublicKey())
                {
                    // Public parameters are copied once, so ExportParameters(false) can answer
                    // after the certificate's key object is disposed.
                    _publicKeyParameters = rsa.ExportParameters(false);
                }
            }

            /// <summary>
            /// Only the hash reaches the delegate; the requested algorithm and padding are dropped,
            /// so the delegate must produce the matching signature format itself.
            /// </summary>
            public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
            {
                // Delegate signature request to the external USB Token
                return _externalSigner(hash);
            }

            public override RSAParameters ExportParameters(bool includePrivateParameters)
            {
                if (includePrivateParameters)
                    throw new NotSupportedException("Private Key cannot be exported.");
                return _publicKeyParameters;
            }

            /// <summary>
            /// Reported as 2048 whatever the certificate's actual key size.
            /// </summary>
            public override int KeySize => 2048;
            public override KeySizes[] LegalKeySizes => new KeySizes[] { new KeySizes(2048, 2048, 0) };

            public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding) => throw new NotSupportedException();
            public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding) => throw new NotSupportedException();
            public override void ImportParameters(RSAParameters parameters) => throw new NotSupportedException();
        }

        /// <summary>
        /// The delegate receives the SHA-256 hash of the signed attributes and must return the raw
        /// RSA signature; only the end certificate is included.
        /// </summary>
        public string SignExternal(byte[] rawData, X509Certificate2 certificate, Func<byte[], byte[]> externalSignerDelegate, bool detached = true)
        {
            if (rawData == null || rawData.Length == 0)
                throw new ArgumentException("Data to sign cannot be empty.");
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            var signedCms = new SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(rawData), detached);
            
            // A fresh copy from RawData carries no private key, which CopyWithPrivateKey requires
            // before it attaches the external one.
            using (X509Certificate2 certWithoutKey = new X509Certificate2(certificate.RawData))
            using (var externalRsa = new ExternalRSAPrivateKey(externalSignerDelegate, certWithoutKey))
            {
                using (X509Certificate2 certWithPrivKey = certWithoutKey.CopyWithPrivateKey(externalRsa))
                {
                    var cmsSigner = new CmsSigner(certWithPrivKey);
                    cmsSigner.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"); // Explicitly SHA-256
                    cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                    cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime());

                    // Compute digital signature using custom delegate
                    signedCms.ComputeSignature(cmsSigner);
                    byte[] encodedData = signedCms.Encode();
                    return Convert.ToBase64String(encodedData);
                }
            }
        }
    }
}
