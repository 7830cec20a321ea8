/*
 * Signs XML documents as enveloped XML-DSig signatures with XAdES qualifying properties, and
 * checks such signatures. Sign parses the bytes and picks an XAdES level from the options. It
 * builds the SignedProperties in a side document, signs with the certificate's RSA key and appends
 * the Signature element. It then adds timestamps, validation data or XAdES-C references in order
 * of level. SignExternal builds SignedInfo with a placeholder key and swaps in a signature made
 * elsewhere. Both signing paths return the whole signed document as Base64 of its UTF-8 text.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using ZalvaRia.Models;
using MiriVo.Pki.ades;
using MiriVo.Pki.utils;
using MiriVo.Pki.xml;
using Org.BouncyCastle.Security;

namespace MiriVo.Pki
{
    public class XMLSigner
    {
        // XAdES namespace constants
        private const string XadesNs = XadesBaseline.XadesNs;
        private const string DsigNs = XadesBaseline.DsigNs;

        /// <summary>
        /// Only the exact value "c14n" selects inclusive canonicalization; null, empty or any other
        /// string falls through to exclusive C14N.
        /// </summary>
        private static string MapC14n(string v) => v == "c14n"
            ? "http://www.w3.org/TR/2001/REC-xml-c14n-20010315"
            : XadesBaseline.ExcC14n;

        /// <summary>
        /// Unknown or null names default to RSA-SHA256 rather than failing, while "rsa-sha1" is
        /// rejected outright.
        /// </summary>
        private static string MapSigMethod(string v) => v switch
        {
            "rsa-sha512" => "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512",
            "rsa-sha1" => throw new NotSupportedException("SHA-1 da bi deprecated. Su dung rsa-sha256 hoac rsa-sha512."),
            _ => "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"
        };

        /// <summary>
        /// Kept in step with CreateHashAlgo, so the algorithm URI written into DigestMethod always
        /// matches the hash actually computed for certificate and CRL digests.
        /// </summary>
        private static string MapDigestUri(string v) => v switch
        {
            "sha512" => "http://www.w3.org/2001/04/xmlenc#sha512",
            "sha1" => throw new NotSupportedException("SHA-1 da bi deprecated. Su dung sha256 hoac sha512."),
            _ => "http://www.w3.org/2001/04/xmlenc#sha256"
        };

        /// <summary>
        /// The caller owns and disposes the returned instance; "sha512" gives SHA-512, "sha1"
        /// throws, and everything else gives SHA-256.
        /// </summary>
        private static HashAlgorithm CreateHashAlgo(string v) => v switch
        {
            "sha512" => SHA512.Create(),
            "sha1" => throw new NotSupportedException("SHA-1 da bi deprecated. Su dung sha256 hoac sha512."),
            _ => SHA256.Create()
        };

        /// <summary>Ký XML XAdES chuẩn – device-independent, ốp thẳng X509Certificate2 vào SignedXml.
        /// Profile: Enveloped + KeyInfo(X509Data) + SignedProperties + (tùy chọn) TSA, C14N Exclusive.</summary>
        /// <param name="xmlData">Nội dung XML gốc.</param>
        /// <param name="certificate">Chứng thư số X509Certificate2 (có Private Key).</param>
        /// <param name="options">Tùy chọn ký XML: digest/transform/id/SPT/TSA.</param>
        public string Sign(byte[] xmlData, X509Certificate2 certificate, XmlSigOptions? options = null)
        {
            // Empty input is rejected here, before the XML parser sees it.
            if (xmlData == null || xmlData.Length == 0)
                throw new ArgumentException("XML data khong duoc rong.");
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));
            if (options == null)
                options = new XmlSigOptions();

            // Whitespace is preserved because the digests cover the document as loaded;
            // normalising it would change the signed bytes.
            XmlDocument xmlDoc = new XmlDocument { PreserveWhitespace = true };
            using (MemoryStream ms = new MemoryStream(xmlData))
            {
                xmlDoc.Load(ms);
            }

            // This Id is reused three ways: as the SignedProperties Id suffix, as
            // QualifyingProperties Target, and on the appended Signature element. With the
            // default, "#Signature-1" targets the element given Id "Signature-1".
            var sigId = options.SignatureId ?? "Signature-1";

            var level = AdesLevels.Parse(options.XadesLevel);
            // A timestamp is wanted only when it is enabled and a TSA URL is given; a blank URL
            // counts as no timestamp.
            var wantTs = options.EnableTimeStamp && !string.IsNullOrWhiteSpace(options.TsaUrl);
            // When a timestamp is available, a requested B-B is raised to B-T. For example, level
            // B-B with a TSA URL set ends up signing as B-T.
            if (wantTs && level is AdesLevel.BB or AdesLevel.BT) level = AdesLevel.BT;
            // Levels that need a timestamp fail here, before any key use, when no TSA can be
            // contacted.
            if (AdesLevels.NeedsTimestamp(level) && !wantTs)
                throw new InvalidOperationException(
                    "XAdES-" + AdesLevels.Name(level) + " cần dấu thời gian: hãy bật \"Timestamp (TSA)\" và nhập địa chỉ máy chủ TSA, hoặc chọn mức XAdES-B-B.");

            // BT (và >=): SignedProperties + Reference them vao.
            bool addSpRef = level != AdesLevel.BB;
            string spId = "SignedProperties-" + sigId;
            XmlDocument? auxForSp = null;
            if (addSpRef)
            {
                auxForSp = new XmlDocument { PreserveWhitespace = true };
                // The properties are built against xmlDoc and then reparsed from their text, so
                // the resulting nodes belong to auxForSp and not to the document being signed.
                auxForSp.LoadXml(BuildQualifyingProperties(xmlDoc, certificate, sigId, spId, options.DigestMethod).OuterXml);
            }

            // The side document holding SignedProperties is passed with the main document. This
            // lets the "#SignedProperties-…" reference added below be given to the signer together
            // with the document.
            var signedXml = new XadesSignedXml(xmlDoc, auxForSp);
            // StoreKeySigning obtains the RSA private key; any problem opening it surfaces here,
            // before anything is digested.
            signedXml.SigningKey = StoreKeySigning.GetRsaPrivateKey(certificate);
            signedXml.SignedInfo.CanonicalizationMethod = MapC14n(options.CanonicalizationMethod);
            signedXml.Signature.SignedInfo.SignatureMethod = MapSigMethod(options.SignatureMethod);

            // Tham chiếu tài liệu + transform
            var reference = new Reference { Uri = options.ReferenceUri ?? "" };
            reference.DigestMethod = MapDigestUri(options.DigestMethod);

            // The enveloped-signature transform is added only for whole-document references, so
            // the signature is excluded from its own digest.
            if (string.IsNullOrEmpty(options.ReferenceUri))
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            // ReferenceTransform is used only when it is exactly "c14n" or "exc-c14n"; otherwise
            // the SignedInfo canonicalization name is reused. For example, "xyz" with
            // CanonicalizationMethod "c14n" gives an inclusive C14N transform.
            var refTransform = options.ReferenceTransform == "c14n" || options.ReferenceTransform == "exc-c14n"
                ? options.ReferenceTransform!
                : options.CanonicalizationMethod;
            // Any value other than "c14n", including null, selects the exclusive transform here.
            reference.AddTransform(refTransform == "c14n"
                ? new XmlDsigC14NTransform()
                : new XmlDsigExcC14NTransform());

            signedXml.AddReference(reference);

            // KeyInfo X509Data(cert)
            var keyInfo = new KeyInfo();
            // Only the signing certificate goes into KeyInfo; intermediate certificates are not
            // embedded.
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.KeyInfo = keyInfo;

            // Tham chiếu SignedProperties (XAdES)
            if (addSpRef)
            {
                // The Type URI marks this reference as the XAdES SignedProperties. Its digest uses
                // the same algorithm as the document reference.
                var spRef = new Reference { Uri = "#" + spId, Type = "http://uri.etsi.org/01903#SignedProperties", DigestMethod = MapDigestUri(options.DigestMethod) };
                // SignedProperties are always canonicalized exclusively, whatever the options say
                // for the document reference.
                spRef.AddTransform(new XmlDsigExcC14NTransform());
                signedXml.AddReference(spRef);

                var dataObject = new DataObject();
                // The QualifyingProperties become the content of a ds:Object inside the Signature,
                // which is where EnsureUsp later finds them.
                dataObject.Data = auxForSp!.ChildNodes;
                signedXml.AddObject(dataObject);
            }

            // Compute signature
            try
            {
                // Both references are digested and SignedInfo is signed in this one call. The
                // SigningTime set earlier is therefore covered by the signature.
                signedXml.ComputeSignature();
            }
            catch (CryptographicException certEx)
            {
                // Cryptographic failures are rethrown as whatever exception
                // StoreKeySigning.Describe builds for this certificate.
                throw StoreKeySigning.Describe(certEx, certificate);
            }

            // Append XmlDsig Signature element
            var signatureElement = signedXml.GetXml();
            // The Id is set after signing; it lies outside SignedInfo, so adding it does not
            // disturb the signature value.
            signatureElement.SetAttribute("Id", sigId);

            XmlNode parent = xmlDoc.DocumentElement!;
            // Only the first element with the given tag name is used. If none matches, or no tag
            // is set, the signature goes under the root element.
            if (!string.IsNullOrWhiteSpace(options.SignatureParentTag))
            {
                var parents = xmlDoc.GetElementsByTagName(options.SignatureParentTag);
                if (parents.Count > 0)
                    parent = parents[0]!;
            }
            // The Signature must be in the document before the unsigned properties are added,
            // because the steps below work on this live element.
            parent.AppendChild(signatureElement);

            // Dau thoi gian cho chu ky (SignatureTimeStamp).
            if (AdesLevels.NeedsTimestamp(level))
            {
                // The delegate is handed the data to be timestamped and returns a token from the
                // configured TSA, with optional credentials.
                XadesBaseline.AddSignatureTimestamp(signatureElement, tsa => TsaClient.GetTimestampToken(
                    tsa, options.TsaUrl!, options.TsaUser, options.TsaPass));
            }

            if (AdesLevels.NeedsValidationData(level))
            {
                // The certificate is reparsed from its DER bytes into a BouncyCastle certificate,
                // which is the form AddValidationData takes.
                var parser = new Org.BouncyCastle.X509.X509CertificateParser();
                var cs = parser.ReadCertificate(certificate.RawData);
                XadesBaseline.AddValidationData(signatureElement, cs);
            }

            // The archive timestamp comes after the validation data, so it is added over a
            // signature that already carries that data.
            if (level == AdesLevel.BLTA)
            {
                XadesBaseline.AddArchiveTimestamp(signatureElement, tsa => TsaClient.GetTimestampToken(
                    tsa, options.TsaUrl!, options.TsaUser, options.TsaPass));
            }

            // XAdES-C: CompleteCertificateRefs + CompleteRevocationRefs trong UnsignedSignatureProperties.
            if (level == AdesLevel.LegacyC)
            {
                // This step runs last and adds certificate and, optionally, revocation references
                // under UnsignedSignatureProperties.
                InjectXadesC(xmlDoc, signatureElement, certificate, options.IncludeRevocationRefs, options.DigestMethod);
            }

            // The caller receives the whole signed document, not just the Signature element,
            // encoded as Base64 of its UTF-8 text.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlDoc.OuterXml));
        }

        /// <summary>Tương thích tham chiếu: ký XML với tùy chọn mặc định (enveloped, SHA-256, Exclusive C14N).</summary>
        public string Sign(byte[] xmlData, X509Certificate2 certificate)
            => Sign(xmlData, certificate, null);

        /// <summary>Tao &lt;xades:QualifyingProperties Target="#Sig"&gt; chua xades:SignedProperties voi
        /// SigningTime (UTC) va SigningCertificate (CertDigest theo thuat toan digest + IssuerSerial RFC 2253 / so thap phan).</summary>
        private static XmlElement BuildQualifyingProperties(
            XmlDocument xmlDoc, X509Certificate2 cert, string sigId, string spId, string digestAlg)
        {
            // The certificate digest uses the same algorithm as the references, and its URI is
            // written next to it in DigestMethod.
            using var hash = CreateHashAlgo(digestAlg);
            var certDigest = hash.ComputeHash(cert.RawData);

            var qp = xmlDoc.CreateElement("xades", "QualifyingProperties", XadesNs);
            // The prefixes are declared on QualifyingProperties itself, so the element carries its
            // namespace bindings after it is reparsed into the side document.
            qp.SetAttribute("xmlns:xades", XadesNs);
            qp.SetAttribute("xmlns:ds", DsigNs);
            qp.SetAttribute("Target", "#" + sigId);

            var sp = xmlDoc.CreateElement("xades", "SignedProperties", XadesNs);
            sp.SetAttribute("Id", spId);

            var sig = xmlDoc.CreateElement("xades", "SignedSignatureProperties", XadesNs);
            var st = xmlDoc.CreateElement("xades", "SigningTime", XadesNs);
            // UTC time with second precision and a literal Z suffix, taken at build time, which is
            // just before the signature is computed.
            st.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            sig.AppendChild(st);

            var sc = xmlDoc.CreateElement("xades", "SigningCertificate", XadesNs);
            var c = xmlDoc.CreateElement("xades", "Cert", XadesNs);
            var cd = xmlDoc.CreateElement("xades", "CertDigest", XadesNs);
            var dm = xmlDoc.CreateElement("ds", "DigestMethod", DsigNs);
            dm.SetAttribute("Algorithm", MapDigestUri(digestAlg));
            var dv = xmlDoc.CreateElement("ds", "DigestValue", DsigNs);
            dv.InnerText = Convert.ToBase64String(certDigest);
            cd.AppendChild(dm);
            cd.AppendChild(dv);

            var isr = xmlDoc.CreateElement("xades", "IssuerSerial", XadesNs);
            var iss = xmlDoc.CreateElement("ds", "X509IssuerName", DsigNs);
            iss.InnerText = Rfc4514Issuer(cert);
            var ser = xmlDoc.CreateElement("ds", "X509SerialNumber", DsigNs);
            // GetSerialNumber returns the serial in little-endian order, so it is read as unsigned
            // little-endian and printed in decimal. For example, bytes 01 02 give 0x0201, written
            // as 513.
            ser.InnerText = new System.Numerics.BigInteger(cert.GetSerialNumber(), isUnsigned: true, isBigEndian: false).ToString();
            isr.AppendChild(iss);
            isr.AppendChild(ser);

            c.AppendChild(cd);
            c.AppendChild(isr);

            sc.AppendChild(c);
            sig.AppendChild(sc);
            sp.AppendChild(sig);
            qp.AppendChild(sp);
            return qp;
        }

        // RFC 2253 issuer name (thu tu dao nguoc) cho xades:X509IssuerName.
        private static string Rfc4514Issuer(X509Certificate2 cert)
            => Org.BouncyCastle.Asn1.X509.X509Name.GetInstance(
                Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(cert.IssuerName.RawData))
                .ToString(reverse: true, Org.BouncyCastle.Asn1.X509.X509Name.RFC2253Symbols);

        /// <summary>Chen XAdES-C vao &lt;xades:UnsignedSignatureProperties&gt; cua chu ky:
        /// xades:CompleteCertificateRefs (cac cert trong chuoi, tru cert ky) va, neu duoc yeu cau,
        /// xades:CompleteRevocationRefs (CRLRef theo CDP cua tung cert trong chuoi).</summary>
        private static void InjectXadesC(
            XmlDocument xmlDoc,
            XmlElement xmlSig,
            X509Certificate2 cert,
            bool includeRevocation,
            string digestAlg)
        {
            // Reuses existing UnsignedSignatureProperties when present, so these references are
            // appended after whatever earlier steps placed there.
            EnsureUsp(xmlDoc, xmlSig, out var usp);

            // Compute hashes of the chain certificates, excluding the signing (leaf) cert.
            using var hash = CreateHashAlgo(digestAlg);
            using var chain = new X509Chain();
            // The chain is built without online revocation lookups; only the elements it produces
            // are used.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(cert);

            var cc = xmlDoc.CreateElement("xades", "CompleteCertificateRefs", XadesNs);
            var cref = xmlDoc.CreateElement("xades", "CertRefs", XadesNs);
            // Starting at 1 skips element 0, the signing certificate, which is already referenced
            // through SigningCertificate. A self-signed certificate yields an empty CertRefs.
            for (int i = 1; i < chain.ChainElements.Count; i++)
            {
                var xc = chain.ChainElements[i].Certificate;
                var ref_ = xmlDoc.CreateElement("xades", "Cert", XadesNs);
                var xcd = xmlDoc.CreateElement("xades", "CertDigest", XadesNs);
                var xdm = xmlDoc.CreateElement("ds",    "DigestMethod", DsigNs);
                xdm.SetAttribute("Algorithm", MapDigestUri(digestAlg));
                var xdv = xmlDoc.CreateElement("ds", "DigestValue", DsigNs);
                // One hash instance is reused for every certificate; ComputeHash starts afresh on
                // each call.
                xdv.InnerText = Convert.ToBase64String(hash.ComputeHash(xc.RawData));
                xcd.AppendChild(xdm);
                xcd.AppendChild(xdv);

                var xis = xmlDoc.CreateElement("xades", "IssuerSerial", XadesNs);
                var xisName = xmlDoc.CreateElement("ds", "X509IssuerName", DsigNs);
                // The issuer is written in .NET's own Issuer string form here, not the reversed
                // RFC 2253 form used in SignedProperties.
                xisName.InnerText = xc.Issuer;
                var xisSerial = xmlDoc.CreateElement("ds", "X509SerialNumber", DsigNs);
                xisSerial.InnerText = new System.Numerics.BigInteger(xc.GetSerialNumber(), isUnsigned: true, isBigEndian: false).ToString();
                xis.AppendChild(xisName);
                xis.AppendChild(xisSerial);

                ref_.AppendChild(xcd);
                ref_.AppendChild(xis);
                cref.AppendChild(ref_);
            }
            cc.AppendChild(cref);
            usp.AppendChild(cc);

            // Complete revocation refs: CRL lay tu CDP cua tung cert trong chuoi.
            if (includeRevocation)
            {
                var cr_ = xmlDoc.CreateElement("xades", "CompleteRevocationRefs", XadesNs);
                var crlrefs = xmlDoc.CreateElement("xades", "CRLRefs", XadesNs);

                // Unlike the certificate references, this loop includes the signing certificate,
                // so each chain element with an HTTP distribution point gets a CRLRef.
                foreach (var elem in chain.ChainElements)
                {
                    var cdp = GetCdpUrl(elem.Certificate);
                    if (string.IsNullOrEmpty(cdp)) continue;

                    var crlRef = xmlDoc.CreateElement("xades", "CRLRef", XadesNs);
                    var daav = xmlDoc.CreateElement("xades", "DigestAlgAndValue", XadesNs);
                    var dm = xmlDoc.CreateElement("ds", "DigestMethod", DsigNs);
                    dm.SetAttribute("Algorithm", MapDigestUri(digestAlg));
                    var dv = xmlDoc.CreateElement("ds", "DigestValue", DsigNs);

                    // memory-only GetAwaiter().GetResult() on HttpClient.GetByteArrayAsync.
                    byte[] crlBytes = Array.Empty<byte>();
                    try
                    {
                        // Each CRL is fetched synchronously with a ten-second timeout, so signing
                        // can block for that long for each distribution point.
                        using var netClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                        var netTask = netClient.GetByteArrayAsync(cdp);
                        // Only the digest of the downloaded CRL is kept; the CRL itself is not
                        // embedded.
                        crlBytes = hash.ComputeHash(netTask.GetAwaiter().GetResult());
                    }
                    catch { /* CDP khong truy cap duoc: de DigestValue rong */ }

                    dv.InnerText = Convert.ToBase64String(crlBytes);
                    daav.AppendChild(dm);
                    daav.AppendChild(dv);

                    var crlId = xmlDoc.CreateElement("xades", "CRLIdentifier", XadesNs);
                    var issuer = xmlDoc.CreateElement("xades", "Issuer", XadesNs);
                    issuer.InnerText = elem.Certificate.Issuer;
                    crlId.AppendChild(issuer);

                    crlRef.AppendChild(daav);
                    crlRef.AppendChild(crlId);
                    crlrefs.AppendChild(crlRef);
                }

                cr_.AppendChild(crlrefs);
                usp.AppendChild(cr_);
            }
            // Chain element certificates are separate instances from the caller's certificate and
            // are disposed here once all references are written.
            foreach (var elem in chain.ChainElements) elem.Certificate.Dispose();
        }

        // Tim hoac tao UnsignedProperties/UnsignedSignatureProperties trong QualifyingProperties cua chu ky.
        private static void EnsureUsp(XmlDocument doc, XmlElement sig, out XmlElement usp)
        {
            // Prefixed XPath needs the xades prefix bound to the namespace URI; the document's own
            // prefixes are not used.
            var nm = new XmlNamespaceManager(doc.NameTable);
            nm.AddNamespace("xades", XadesNs);
            // The first QualifyingProperties anywhere under the signature is used. A signature
            // without them, as at level B-B, makes this throw.
            var qp = sig.SelectSingleNode(".//xades:QualifyingProperties", nm) as XmlElement
                ?? throw new InvalidOperationException("QualifyingProperties khong tim thay trong Signature.");
            var up = qp.SelectSingleNode("xades:UnsignedProperties", nm) as XmlElement;
            if (up == null)
            {
                up = doc.CreateElement("xades", "UnsignedProperties", XadesNs);
                qp.AppendChild(up);
            }
            // Creates UnsignedSignatureProperties only when missing, so repeated calls share a
            // single container.
            usp = up.SelectSingleNode("xades:UnsignedSignatureProperties", nm) as XmlElement
                ?? (XmlElement)up.AppendChild(doc.CreateElement("xades", "UnsignedSignatureProperties", XadesNs))!;
        }

        // Lay URL http dau tien trong extension CRL Distribution Points (OID 2.5.29.31).
        private static string? GetCdpUrl(X509Certificate2 cert)
            => CertExtention.GetCRLDistributionPoint(cert).Find(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase));

        /// <summary>Ký XML chưa ký (external signer – SmartCA/HSM): SignedInfo → sign ngoài phiên → nhúng SignatureValue.</summary>
        public string SignExternal(byte[] xmlData, X509Certificate2 certificate, Func<byte[], byte[]> externalSignerDelegate)
        {
            if (xmlData == null || xmlData.Length == 0) throw new ArgumentException("XML data cannot be empty.");
            if (certificate == null) throw new ArgumentNullException(nameof(certificate));

            XmlDocument xmlDoc = new XmlDocument { PreserveWhitespace = true };
            using (MemoryStream ms = new MemoryStream(xmlData)) { xmlDoc.Load(ms); }

            // Uses plain SignedXml with fixed settings: a whole-document enveloped reference and
            // SignedXml's defaults for digest, signature method and canonicalization. The options
            // and XAdES properties used by Sign play no part here.
            var signedXml = new SignedXml(xmlDoc);
            var reference = new Reference { Uri = "" };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.KeyInfo = keyInfo;

            // The reference digests and SignedInfo are built with a placeholder key, whose
            // SignatureValue is then replaced by the external signature.
            using (var placeholderKey = RSA.Create())
            {
                // ComputeSignature needs a key to fill in DigestValue and SignatureMethod; the
                // placeholder's own signature value is discarded.
                signedXml.SigningKey = placeholderKey;
                signedXml.ComputeSignature();
            }
            // The external signer signs SignedInfo in its canonical form, as verifiers read it.
            var signedInfoDoc = new XmlDocument { PreserveWhitespace = true };
            // SignedInfo is copied into a standalone document so canonicalization sees it on its
            // own, the same way a verifier canonicalizes it.
            signedInfoDoc.AppendChild(signedInfoDoc.ImportNode(signedXml.SignedInfo.GetXml(), true));
            var c14n = signedXml.SignedInfo.CanonicalizationMethodObject;
            c14n.LoadInput(signedInfoDoc);
            byte[] dataToSign;
            using (var canonical = (Stream)c14n.GetOutput(typeof(Stream)))
            using (var buffer = new MemoryStream())
            {
                canonical.CopyTo(buffer);
                dataToSign = buffer.ToArray();
            }
            // The delegate must return a raw signature over these exact bytes, made with the
            // algorithm named in SignedInfo's SignatureMethod, since only SignatureValue is
            // replaced.
            var signatureBytes = externalSignerDelegate(dataToSign);

            var signatureElement = signedXml.GetXml();
            var namespaceManager = new XmlNamespaceManager(xmlDoc.NameTable);
            namespaceManager.AddNamespace("ds", DsigNs);
            // The absolute path searches the document that GetXml built for the signature. If no
            // SignatureValue is found, the placeholder value stays.
            var signatureValueNode = signatureElement.SelectSingleNode("//ds:SignatureValue", namespaceManager);
            if (signatureValueNode != null)
                signatureValueNode.InnerText = Convert.ToBase64String(signatureBytes);
            // The element is imported because GetXml's element belongs to another document. Here
            // it always goes under the root, with no Id attribute.
            xmlDoc.DocumentElement!.AppendChild(xmlDoc.ImportNode(signatureElement, true));

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlDoc.OuterXml));
        }

        /// <summary>Verify XmlDsig on signed XML bytes. Returns true if signature is valid.</summary>
        public bool Verify(byte[] signedXmlData)
        {
            try
            {
                var xmlDoc = new XmlDocument { PreserveWhitespace = true };
                using (var ms = new MemoryStream(signedXmlData))
                    xmlDoc.Load(ms);

                var signedXml = new SignedXml(xmlDoc);
                // Tag-name lookup matches the unprefixed Signature that both signing methods
                // write. Only the first match is checked.
                var sigNodes = xmlDoc.GetElementsByTagName("Signature");
                if (sigNodes.Count == 0) return false;
                signedXml.LoadXml((XmlElement)sigNodes[0]!);

                // The certificate in KeyInfo that verifies the signature must also be trusted:
                // key usage and a chain to a trusted root are checked.
                foreach (var data in signedXml.KeyInfo.OfType<KeyInfoX509Data>())
                    foreach (X509Certificate2 signer in data.Certificates)
                        if (signedXml.CheckSignature(signer, true))
                            return signedXml.CheckSignature(signer, false);
                // No embedded certificate verified the signature, or KeyInfo held no X509 data.
                return false;
            }
            catch
            {
                // Malformed XML, a missing KeyInfo or any other exception is reported as an
                // invalid signature rather than thrown.
                return false;
            }
        }
    }
}
