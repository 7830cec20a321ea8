/*
 * Verifies digital signatures in base64-encoded PDF, XML and CMS documents and returns a
 * DocVerifyResult holding one DocSignerDetail per signature found. Each public Verify method
 * decodes its input, locates the signatures, checks integrity with the format's own library,
 * optionally builds an X509 chain with online revocation checking of the end certificate, and
 * reads any embedded RFC 3161 timestamp. Shared private helpers normalise hash algorithm names,
 * flag SHA-1, MD5 and MD2 as weak, pull the timestamp token from CMS unsigned attributes, and
 * compare its message imprint with candidate stamped bytes. In the PDF and XML paths a failure on
 * one signature becomes an error entry instead of aborting, and every returned result has Success
 * set to true.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using pdfitool.text.pdf;
using pdfitool.text.pdf.security;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using System.Linq;
using MiriVo.Pki.cms;
using MiriVo.Pki.xml;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace MiriVo.Pki;

/// <summary>
/// The class has no fields, so each method works only on its arguments and the objects it creates.
/// </summary>
public static class VerifyService
{
    /// <summary>
    /// Returns one entry per signature name reported by AcroFields, in that order. Base64 decoding
    /// and PdfReader construction sit outside any try, so invalid base64 or an unreadable PDF
    /// throws out of the method. When validateCertificateChain is false, CertValid stays false for
    /// every signer rather than being assumed valid.
    /// </summary>
    public static DocVerifyResult VerifyPdf(string base64Data, bool validateCertificateChain = true)
    {
        var pdfBytes = Convert.FromBase64String(base64Data);
        using var ms = new MemoryStream(pdfBytes);
        using var reader = new PdfReader(ms);
        // Phân tích cú pháp PDF theo ISO 32000 — chạy trên cùng dữ liệu đã đọc,
        // kết quả được gắn cho từng chữ ký.
        PdfStructureValidationResult? structure = null;
        // Structure validation runs once for the whole file; if it throws, structure stays null,
        // so every signer gets a null PdfStructureValid and an empty error list instead of the
        // call failing.
        try { structure = PdfStructureValidator.Validate(pdfBytes, reader); } catch { }
        var acroFields = reader.AcroFields;
        var signatureNames = acroFields.GetSignatureNames();
        var signers = new List<DocSignerDetail>();

        foreach (var sigName in signatureNames)
        {
            try
            {
                // Any exception from here to the end of the try jumps to the catch at the bottom
                // of the loop, which still records an entry for this field.
                var pkcs7 = acroFields.VerifySignature(sigName);
                var isDocTs = false;
                string? sigFilter = null;
                string? sigAlgOid = null;
                try
                {
                    var sigDict = acroFields.GetSignatureDictionary(sigName);
                    var subFilter = sigDict?.GetAsName(PdfName.SUBFILTER);
                    // A SubFilter of ETSI.RFC3161 marks a document timestamp rather than a
                    // signer's signature; it is only flagged through IsDocumentTimestamp and is
                    // otherwise processed exactly like the other signatures.
                    isDocTs = PdfName.ETSI_RFC3161.Equals(subFilter);
                    // DecodeName undoes PDF name escaping; a missing SubFilter yields an empty
                    // string, which the next line turns into null.
                    sigFilter = PdfName.DecodeName(subFilter?.ToString() ?? "");
                    if (string.IsNullOrEmpty(sigFilter)) sigFilter = null;
                    var cmsRaw = sigDict?.GetAsString(PdfName.CONTENTS)?.GetOriginalBytes();
                    if (cmsRaw != null && cmsRaw.Length > 0)
                    {
                        // Đọc OID thuật toán ký trực tiếp từ CMS trong /Contents
                        var cms = new CmsSignedData(cmsRaw);
                        // Only the first SignerInfo's algorithm OID is taken, then the loop
                        // breaks.
                        foreach (SignerInformation si in cms.GetSignerInfos().GetSigners())
                        {
                            sigAlgOid = si.EncryptionAlgOid;
                            break;
                        }
                    }
                }
                catch { /* bỏ qua — PDF cũ có thể không có thông tin này */ }

                var cert = pkcs7.SigningCertificate;
                // Re-encodes the BouncyCastle certificate as a .NET certificate so the name,
                // serial, expiry and X509Chain APIs can be used on it.
                var dnCert = new X509Certificate2(cert.GetEncoded());

                var embeddedChain = new List<byte[]>();
                try
                {
                    foreach (var c in pkcs7.Certificates ?? Array.Empty<X509Certificate>())
                    {
                        var der = c.GetEncoded();
                        // The signing certificate itself is excluded by comparing DER bytes, so
                        // RawChainCerts holds only the other certificates shipped in the
                        // signature; any others are kept in their original order, repeats
                        // included.
                        if (!der.SequenceEqual(cert.GetEncoded()))
                            embeddedChain.Add(der);
                    }
                }
                catch { }

                // This is the cryptographic check of the signature alone; whether the signed range
                // spans the whole file is reported separately by coversWhole.
                var integrityOk = pkcs7.Verify();
                // Expiry is judged against the current UTC time, not against the signing or
                // timestamp time, so a signature made while the certificate was valid still
                // reports CertExpired once NotAfter has passed.
                var certExpired = DateTime.UtcNow > dnCert.NotAfter;
                var certValid = false;
                if (validateCertificateChain)
                {
                    // Revocation is checked online for the end certificate only, with a ten-second
                    // limit per URL fetch; no ExtraStore is set, so the certificates in
                    // embeddedChain are not offered to the chain builder.
                    using var chain = new X509Chain
                    {
                        ChainPolicy =
                        {
                            RevocationMode = X509RevocationMode.Online,
                            RevocationFlag = X509RevocationFlag.EndCertificateOnly,
                            UrlRetrievalTimeout = TimeSpan.FromSeconds(10)
                        }
                    };
                    // An exception from Build, as well as an untrusted or revoked chain, leaves
                    // certValid false.
                    try { certValid = chain.Build(dnCert); } catch { }
                }

                // Chuẩn hoá tên thuật toán băm
                var pdfHash = NormalizeHashAlgorithm(pkcs7.DigestAlgorithmOid);
                // Kiểm tra an toàn: vùng ByteRange của chữ ký có bao phủ toàn bộ file không.
                // Chữ ký hợp lệ nhưng chỉ phủ một phần thì nội dung ngoài vùng ByteRange
                // có thể đã bị thay đổi sau khi ký
                var coversWhole = false;
                // If the check throws, the field is reported as not covering the whole document.
                try { coversWhole = acroFields.SignatureCoversWholeDocument(sigName); } catch { }

                // DSS: tài liệu nhúng dữ liệu xác thực dài hạn / LTV (OCSP/CRL)
                bool? hasDss = null, dssRevEvidence = null;
                try
                {
                    // The DSS dictionary sits in the document catalog, so hasDss and
                    // dssRevEvidence come out the same for every signature in the file. Example: a
                    // DSS with an empty OCSPs array and one CRL gives true and true; no DSS gives
                    // false and null; an exception leaves whatever had been set, possibly both
                    // null.
                    var catalog = reader.Catalog?.GetAsDict(PdfName.DSS);
                    hasDss = catalog != null;
                    if (catalog != null)
                    {
                        var ocsps = catalog.GetAsArray(PdfName.OCSPS);
                        var crls = catalog.GetAsArray(PdfName.CRLS);
                        dssRevEvidence = (ocsps != null && ocsps.Size > 0) || (crls != null && crls.Size > 0);
                    }
                }
                catch { }

                // SigFlags AppendOnly và quyền sửa đổi DocMDP trong /Perms
                bool? sigFlagsAppendOnly = null, docMdpPerms = null;
                try
                {
                    var acroform = reader.Catalog?.GetAsDict(PdfName.ACROFORM);
                    // SigFlags defaults to 0 when AcroForm or the entry is missing, and the value
                    // 2 is the AppendOnly bit. Example: SigFlags 3 gives 3 & 2 = 2, so append-only
                    // is true; SigFlags 1 gives 0, so false.
                    int sigFlags = acroform?.GetAsNumber(PdfName.SIGFLAGS)?.IntValue ?? 0;
                    sigFlagsAppendOnly = (sigFlags & 2) != 0;
                    // DocMDP permissions are only examined when AppendOnly is set; otherwise
                    // docMdpPerms stays null, meaning not checked rather than absent.
                    if (sigFlagsAppendOnly == true)
                    {
                        var perms = reader.Catalog?.GetAsDict(PdfName.PERMS);
                        var docMdp = perms?.GetAsDict(PdfName.DOCMDP);
                        var refs = docMdp?.GetAsArray(PdfName.REFERENCE);
                        bool hasDocMdpRef = false;
                        if (refs != null)
                        {
                            // Scans the DocMDP signature's Reference array for an entry whose
                            // TransformMethod is DocMDP; the first match ends the scan.
                            for (int i = 0; i < refs.Size; i++)
                            {
                                var r = refs.GetAsDict(i)?.GetAsName(PdfName.TRANSFORMMETHOD);
                                if (r?.Equals(PdfName.DOCMDP) == true) { hasDocMdpRef = true; break; }
                            }
                        }
                        // True only when /Perms holds a DocMDP dictionary and one of its
                        // references uses the DocMDP transform.
                        docMdpPerms = docMdp != null && hasDocMdpRef;
                    }
                }
                catch { }

                // Timestamp RFC 3161 gắn với chữ ký (unsigned attribute id-aa-timeStampToken)
                var embeddedTimestamp = pkcs7.TimeStampToken != null;
                string? localTime = null, utcIso = null, embeddedHashAlg = null;
                bool? embeddedMatch = null;
                byte[]? embeddedTsaCert = null;
                try
                {
                    if (embeddedTimestamp)
                    {
                        // GenTime is normalised to UTC first, then formatted both as local display
                        // time and as round-trip ISO 8601 text from the same instant.
                        var genTimeUtc = AsUtc(pkcs7.TimeStampToken!.TimeStampInfo.GenTime);
                        localTime = genTimeUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
                        var info = pkcs7.TimeStampToken;
                        utcIso = genTimeUtc.ToString("o");
                        embeddedHashAlg = NormalizeHashAlgorithm(info.TimeStampInfo.MessageImprintAlgOid);
                        // An exception while checking the imprint gives null, meaning unknown,
                        // rather than false.
                        try { embeddedMatch = pkcs7.VerifyTimestampImprint(); } catch { embeddedMatch = null; }
                        try
                        {
                            // The TSA certificate is the first certificate in the token matching
                            // the token's SignerID; if none matches, TsaCertificateRaw stays null.
                            var matches = info.GetCertificates().EnumerateMatches(info.SignerID);
                            foreach (var c in matches) { embeddedTsaCert = c.GetEncoded(); break; }
                        }
                        catch { }
                    }
                }
                catch
                {
                    // A failure while reading the token clears HasTimestamp, but any timestamp
                    // fields filled before the failure are still reported.
                    embeddedTimestamp = false;
                }

                // SignedAt is formatted from SignDate without conversion to local time, unlike the
                // timestamp time above. The structure fields repeat the same file-level result on
                // every signer.
                signers.Add(new DocSignerDetail
                {
                    FieldName = sigName,
                    Name = dnCert.GetNameInfo(X509NameType.SimpleName, false),
                    Issuer = dnCert.GetNameInfo(X509NameType.SimpleName, true),
                    Serial = dnCert.SerialNumber,
                    SignedAt = pkcs7.SignDate.ToString("dd/MM/yyyy HH:mm:ss"),
                    Reason = pkcs7.Reason,
                    Location = pkcs7.Location,
                    IntegrityOk = integrityOk,
                    CertValid = certValid,
                    CertExpired = certExpired,
                    RawCert = dnCert.RawData,
                    RawChainCerts = embeddedChain,
                    HashAlgorithm = pdfHash,
                    IsWeakAlgorithm = IsWeakHash(pdfHash),
                    HasTimestamp = embeddedTimestamp,
                    TimestampSignedAt = localTime,
                    TimestampGenTimeUtc = utcIso,
                    TimestampMessageImprintAlgorithm = embeddedHashAlg,
                    TimestampMessageImprintMatch = embeddedMatch,
                    TsaCertificateRaw = embeddedTsaCert,
                    IsDocumentTimestamp = isDocTs,
                    SignatureAlgorithmOid = sigAlgOid,
                    SignatureAlgorithm = SignatureAlgorithms.Describe(sigAlgOid),
                    SignatureFormat = sigFilter,
                    ByteRangeCoversFull = coversWhole,
                    HasDss = hasDss,
                    DssHasRevocationEvidence = dssRevEvidence,
                    SigFlagsAppendOnly = sigFlagsAppendOnly,
                    HasValidDocMdpPerms = docMdpPerms,
                    PdfStructureValid = structure?.IsValid,
                    PdfStructureErrorCode = structure?.PrimaryViolation?.Code,
                    PdfStructureErrorMessage = structure?.PrimaryViolation?.Message,
                    PdfStructureErrors = structure?.Violations.Select(v => $"{v.Code}: {v.Message}").ToList() ?? new()
                });
            }
            catch (Exception ex)
            {
                // The error entry uses the field name as the signer name, puts the exception
                // message in Reason and still carries the file-level structure results.
                signers.Add(new DocSignerDetail { FieldName = sigName, Name = sigName, IntegrityOk = false, Reason = ex.Message,
                    PdfStructureValid = structure?.IsValid,
                    PdfStructureErrorCode = structure?.PrimaryViolation?.Code,
                    PdfStructureErrorMessage = structure?.PrimaryViolation?.Message,
                    PdfStructureErrors = structure?.Violations.Select(v => $"{v.Code}: {v.Message}").ToList() ?? new() });
            }
        }

        // Success is true even when there are no signatures; only the message tells zero apart
        // from some.
        var msg = signers.Count == 0 ? "Tài liệu PDF chưa có chữ ký số" : $"Tìm thấy {signers.Count} chữ ký số";
        return new DocVerifyResult { Success = true, Signers = signers, Message = msg };
    }

    /// <summary>
    /// Decodes the base64 as UTF-8 text and loads it with whitespace preserved, because
    /// canonicalisation and reference digests depend on the exact whitespace of the signed content.
    /// Invalid base64 or malformed XML throws out of the method.
    /// </summary>
    public static DocVerifyResult VerifyXml(string base64Data, bool validateCertificateChain = true)
    {
        var xmlBytes = Convert.FromBase64String(base64Data);
        var xmlStr = Encoding.UTF8.GetString(xmlBytes);
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xmlStr);
        
        var nsManager = new XmlNamespaceManager(doc.NameTable);
        // The xades prefix is bound to the 1.3.2 namespace only, so XAdES elements in any other
        // namespace version are not found by the xades queries below.
        nsManager.AddNamespace("ds", XadesBaseline.DsigNs);
        nsManager.AddNamespace("xades", XadesBaseline.XadesNs);
        
        // Every ds:Signature anywhere in the document is checked, including nested ones, each
        // against the same loaded document.
        var nodeList = doc.SelectNodes("//ds:Signature", nsManager);
        if (nodeList == null || nodeList.Count == 0)
        {
            // This early return leaves Signers at whatever DocVerifyResult initialises it to.
            return new DocVerifyResult { Success = true, Message = "Tài liệu XML chưa có chữ ký số" };
        }

        var signers = new List<DocSignerDetail>();

        foreach (XmlNode sigNode in nodeList)
        {
            try
            {
                var signedXml = new System.Security.Cryptography.Xml.SignedXml(doc);
                signedXml.LoadXml((XmlElement)sigNode);
                
                X509Certificate2? cert = null;
                // Only the first certificate of the first X509Data clause in KeyInfo is used;
                // other clause types, such as key values, are skipped.
                foreach (System.Security.Cryptography.Xml.KeyInfoClause clause in signedXml.KeyInfo)
                {
                    if (clause is System.Security.Cryptography.Xml.KeyInfoX509Data x509Data && x509Data.Certificates.Count > 0)
                    {
                        cert = (X509Certificate2)x509Data.Certificates[0]!;
                        break;
                    }
                }
                
                // Without an embedded certificate CheckSignature is never called and integrity is
                // reported as failed. The true argument makes CheckSignature verify only the
                // signature value and skip certificate validation, which the chain build below
                // handles separately.
                var integrityOk = cert != null && signedXml.CheckSignature(cert, true);
                var certExpired = cert != null && DateTime.UtcNow > cert.NotAfter;
                var certValid = false;
                // Same chain policy as the PDF path, skipped entirely when no certificate was
                // found.
                if (cert != null && validateCertificateChain)
                {
                    using var chain = new X509Chain
                    {
                        ChainPolicy =
                        {
                            RevocationMode = X509RevocationMode.Online,
                            RevocationFlag = X509RevocationFlag.EndCertificateOnly,
                            UrlRetrievalTimeout = TimeSpan.FromSeconds(10)
                        }
                    };
                    try { certValid = chain.Build(cert); } catch { }
                }
                
                // Try to extract signing time from XAdES properties
                string signedAt = "";
                try 
                {
                    var timeNode = sigNode.SelectSingleNode(".//xades:SigningTime", nsManager);
                    // RoundtripKind keeps an explicit Z or offset so ToLocalTime converts
                    // correctly; a value without zone information parses as Unspecified, which
                    // ToLocalTime treats as UTC.
                    if (timeNode != null && DateTime.TryParse(timeNode.InnerText.Trim(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)) 
                    {
                        signedAt = dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
                    }
                }
                catch {}
                // Falls back to the certificate's NotBefore, which is when the certificate became
                // valid rather than when the document was signed, or to an empty string when there
                // is no certificate.
                if (string.IsNullOrEmpty(signedAt)) signedAt = cert?.NotBefore.ToString("dd/MM/yyyy HH:mm:ss") ?? "";
                
                // Trích digest algorithm từ Reference đầu tiên (phần thực sự thể hiện "thuật toán hash")
                var hashAlg = "Unknown";
                try
                {
                    // Only the first Reference's DigestMethod is read, so a signature mixing
                    // digest algorithms reports just the first; a missing node keeps "Unknown".
                    var digestNode = sigNode.SelectSingleNode(".//ds:Reference[1]/ds:DigestMethod/@Algorithm", nsManager);
                    if (digestNode != null) hashAlg = NormalizeHashAlgorithm(digestNode.Value);
                }
                catch { }

                // OID/URI thuật toán chữ ký (SignatureMethod Algorithm)
                string? sigAlgOid = null;
                // For XML, SignatureAlgorithmOid holds the SignatureMethod URI rather than an OID.
                try { sigAlgOid = signedXml.SignedInfo?.SignatureMethod; } catch { }

                // Phát hiện XAdES (nếu có namespace XAdES thì xem là XAdES)
                var hasXades = sigNode.OuterXml.Contains("http://uri.etsi.org/01903/", StringComparison.Ordinal);

                // XAdES-T: SignatureTimeStamp RFC 3161 encapsulate trong UnsignedSignatureProperties
                bool embeddedTimestamp = false;
                EmbeddedTimestamp? xmlTs = null;
                try
                {
                    // A separate namespace manager with the same bindings is built for the
                    // timestamp lookups.
                    var tsNsMgr = new XmlNamespaceManager(doc.NameTable);
                    tsNsMgr.AddNamespace("xades", XadesBaseline.XadesNs);
                    tsNsMgr.AddNamespace("ds", XadesBaseline.DsigNs);
                    var sigTsNode = sigNode.SelectSingleNode(".//xades:SignatureTimeStamp", tsNsMgr);
                    // HasTimestamp is true whenever a SignatureTimeStamp element exists, even if
                    // it has no EncapsulatedTimeStamp or its token cannot be parsed; the timestamp
                    // detail fields then stay null.
                    embeddedTimestamp = sigTsNode != null;
                    var encTsNode = sigTsNode?.SelectSingleNode("xades:EncapsulatedTimeStamp", tsNsMgr);
                    if (encTsNode != null && sigNode.SelectSingleNode("ds:SignatureValue", tsNsMgr) is XmlElement sigValElem)
                    {
                        // Dữ liệu bị tem phải trùng messageImprint. Thử (1) giá trị SignatureValue
                        // đã giải mã và (2) phần tử SignatureValue đã chuẩn hoá C14N / Exc-C14N.
                        var candidateArtifacts = new List<byte[]>
                            { Convert.FromBase64String(sigValElem.InnerText.Trim()) };
                        // Each transform runs on a copy of SignatureValue imported as the root of
                        // an empty document; a transform that throws simply adds no candidate,
                        // leaving at least the decoded value.
                        foreach (var t in new System.Security.Cryptography.Xml.Transform[]
                                 { new System.Security.Cryptography.Xml.XmlDsigC14NTransform(),
                                   new System.Security.Cryptography.Xml.XmlDsigExcC14NTransform() })
                        {
                            try
                            {
                                var tdoc = new XmlDocument { PreserveWhitespace = true };
                                tdoc.AppendChild(tdoc.ImportNode(sigValElem, true));
                                t.LoadInput(tdoc);
                                using var outStream = (Stream)t.GetOutput(typeof(Stream));
                                using var buf = new MemoryStream();
                                outStream.CopyTo(buf);
                                candidateArtifacts.Add(buf.ToArray());
                            }
                            catch { }
                        }
                        // With mismatchIsFailure false, a token whose imprint matches none of the
                        // candidates reports ImprintMatch as null, unknown, rather than false; a
                        // base64 error here is caught below and leaves xmlTs null.
                        xmlTs = ReadTimestampToken(
                            Convert.FromBase64String(encTsNode.InnerText.Trim()),
                            candidateArtifacts,
                            mismatchIsFailure: false);
                    }
                }
                catch { }

                // Unlike the PDF path, FieldName and the PDF-only fields are not set on XML
                // entries.
                signers.Add(new DocSignerDetail
                {
                    Name = cert?.GetNameInfo(X509NameType.SimpleName, false) ?? "Unknown",
                    Issuer = cert?.GetNameInfo(X509NameType.SimpleName, true) ?? "",
                    Serial = cert?.SerialNumber ?? "",
                    SignedAt = signedAt,
                    IntegrityOk = integrityOk,
                    CertValid = certValid,
                    CertExpired = certExpired,
                    RawCert = cert?.RawData,
                    HashAlgorithm = hashAlg,
                    IsWeakAlgorithm = IsWeakHash(hashAlg),
                    SignatureAlgorithmOid = sigAlgOid,
                    SignatureAlgorithm = SignatureAlgorithms.Describe(sigAlgOid),
                    SignatureFormat = hasXades ? "XAdES" : "XMLDSig",
                    HasTimestamp = embeddedTimestamp,
                    TimestampSignedAt = xmlTs?.LocalTime,
                    TimestampGenTimeUtc = xmlTs?.GenTimeUtc,
                    TimestampMessageImprintAlgorithm = xmlTs?.ImprintAlgorithm,
                    TimestampMessageImprintMatch = xmlTs?.ImprintMatch,
                    TsaCertificateRaw = xmlTs?.TsaCertRaw
                });
            }
            catch (Exception ex)
            {
                // Any failure, such as SignedXml rejecting the element or an invalid cast, yields
                // an entry with a fixed error name and the exception message in Reason.
                signers.Add(new DocSignerDetail { Name = "Lỗi", IntegrityOk = false, Reason = ex.Message });
            }
        }
        // The count includes error entries.
        return new DocVerifyResult { Success = true, Signers = signers, Message = $"Tìm thấy {signers.Count} chữ ký số trong XML" };
    }

    /// <summary>
    /// Unlike the PDF and XML paths there is no per-signer try, so an exception from signature
    /// verification propagates to the caller instead of becoming an error entry. Base64 or CMS
    /// parsing errors also throw out of the method.
    /// </summary>
    public static DocVerifyResult VerifyCms(string base64Data, bool validateCertificateChain = true)
    {
        var p7mBytes = Convert.FromBase64String(base64Data);

        var parser = new CmsSignedDataParser(p7mBytes);
        var contentStream = parser.GetSignedContent();
        // The signed content must be read to the end before the signer infos are requested,
        // because the streaming parser computes content digests as the data passes through; a null
        // stream is skipped.
        contentStream?.Drain();

        var signerInfos = parser.GetSignerInfos();
        var certStore = parser.GetCertificates();
        var signers = new List<DocSignerDetail>();

        foreach (SignerInformation signer in signerInfos.GetSigners())
        {
            // The signer's certificate is looked up among the certificates embedded in the CMS by
            // SignerID and the first match is used; with no match, sigMatch is false, CertExpired
            // is false and the name fields fall back to "Unknown" or empty.
            var matches = certStore.EnumerateMatches(signer.SignerID);
            X509Certificate? bcCert = null;
            foreach (var match in matches)
            {
                bcCert = match;
                break;
            }

            bool sigMatch = bcCert != null && signer.Verify(bcCert);

            X509Certificate2? dnCert = bcCert != null
                ? new X509Certificate2(bcCert.GetEncoded())
                : null;

            // Thời gian ký từ CMS signing-time attribute (được bảo vệ bởi chữ ký).
            // Đây là giá trị khi signer gán; giá trị tin cậy hơn là timestamp (RFC 3161) bên dưới.
            var signedAtUtc = DateTime.UtcNow;
            // If the signing-time attribute is missing or unreadable, signedAtUtc keeps
            // DateTime.UtcNow, so SignedAt then shows the moment of verification.
            try
            {
                var st = signer.SignedAttributes?[Org.BouncyCastle.Asn1.Cms.CmsAttributes.SigningTime];
                if (st != null)
                {
                    try
                    {
                        // Thường là UTCTime (YYMMDD...)
                        var t = Org.BouncyCastle.Asn1.DerUtcTime.GetInstance(st.AttrValues[0]);
                        // UTCTime is tried first and GeneralizedTime on failure; a value that is
                        // neither throws to the outer catch and keeps the current time.
                        signedAtUtc = t.ToDateTime();
                    }
                    catch
                    {
                        // Nếu không phải UTCTime thì thử GeneralizedTime
                        var t = Org.BouncyCastle.Asn1.DerGeneralizedTime.GetInstance(st.AttrValues[0]);
                        signedAtUtc = t.ToDateTime();
                    }
                }
            }
            catch { }

            bool certValid = false;
            if (dnCert != null && validateCertificateChain)
            {
                using var chain = new X509Chain
                {
                    ChainPolicy =
                    {
                        RevocationMode = X509RevocationMode.Online,
                        RevocationFlag = X509RevocationFlag.EndCertificateOnly,
                        UrlRetrievalTimeout = TimeSpan.FromSeconds(10)
                    }
                };
                try { certValid = chain.Build(dnCert); } catch { }
            }

            // Thời điểm thực sự (RFC 3161) nếu có id-aa-timeStampToken trong unsignedAttrs
            var cmsTsBytes = GetCmsTimestampToken(signer);
            // The imprint is checked against the raw signature value bytes, which an RFC 3161
            // signature timestamp covers; mismatchIsFailure true turns a non-match into false
            // rather than null.
            var embTs = cmsTsBytes != null
                ? ReadTimestampToken(cmsTsBytes, new[] { signer.GetSignature() }, mismatchIsFailure: true)
                : null;

            // HasTimestamp re-reads the attribute, so it can be true while the timestamp fields
            // are null when the token is present but fails to parse.
            signers.Add(new DocSignerDetail
            {
                TimestampSignedAt = embTs?.LocalTime,
                TimestampGenTimeUtc = embTs?.GenTimeUtc,
                TimestampMessageImprintAlgorithm = embTs?.ImprintAlgorithm,
                TimestampMessageImprintMatch = embTs?.ImprintMatch,
                TsaCertificateRaw = embTs?.TsaCertRaw,
                Name = dnCert?.GetNameInfo(X509NameType.SimpleName, false) ?? "Unknown",
                Issuer = dnCert?.GetNameInfo(X509NameType.SimpleName, true) ?? "",
                Serial = dnCert?.SerialNumber ?? "",
                SignedAt = signedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"),
                IntegrityOk = sigMatch,
                CertValid = certValid,
                CertExpired = dnCert != null && DateTime.UtcNow > dnCert.NotAfter,
                RawCert = dnCert?.RawData,
                HashAlgorithm = NormalizeHashAlgorithm(signer.DigestAlgorithmID?.Algorithm?.Id),
                IsWeakAlgorithm = IsWeakHash(NormalizeHashAlgorithm(signer.DigestAlgorithmID?.Algorithm?.Id)),
                SignatureAlgorithmOid = signer.EncryptionAlgOid,
                SignatureAlgorithm = SignatureAlgorithms.Describe(signer.EncryptionAlgOid),
                SignatureFormat = "CMS/PKCS#7",
                HasTimestamp = HasCmsTimestamp(signer)
            });
        }

        return new DocVerifyResult { Success = true, Signers = signers, Message = $"Tìm thấy {signers.Count} chữ ký số" };
    }

    private static string NormalizeHashAlgorithm(string? oidOrName)
    {
        if (string.IsNullOrWhiteSpace(oidOrName)) return "Unknown";
        var raw = oidOrName.Trim();
        // Chuẩn hóa URI XMLDSig (vd. http://www.w3.org/2001/04/xmlenc#sha256) về token cuối sau '#'
        if (raw.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            var idx = raw.LastIndexOf('#');
            // A URI with no '#' or ending in '#' is kept whole and falls through to upper-casing.
            if (idx >= 0 && idx < raw.Length - 1) raw = raw[(idx + 1)..];
        }
        return raw switch
        {
            "1.3.14.3.2.26" => "SHA-1",
            "1.2.840.113549.2.5" => "MD5",
            "2.16.840.1.101.3.4.2.1" => "SHA-256",
            "2.16.840.1.101.3.4.2.2" => "SHA-384",
            "2.16.840.1.101.3.4.2.3" => "SHA-512",
            _ when raw.Equals("SHA1", StringComparison.OrdinalIgnoreCase) => "SHA-1",
            _ when raw.Equals("SHA256", StringComparison.OrdinalIgnoreCase) => "SHA-256",
            _ when raw.Equals("SHA384", StringComparison.OrdinalIgnoreCase) => "SHA-384",
            _ when raw.Equals("SHA512", StringComparison.OrdinalIgnoreCase) => "SHA-512",
            _ when raw.Equals("MD5", StringComparison.OrdinalIgnoreCase) => "MD5",
            _ => raw.ToUpperInvariant()
        };
    }
    /// <summary>
    /// Compares against normalised names; MD2 has no mapping in NormalizeHashAlgorithm, so only
    /// input that upper-cases to "MD2" matches it.
    /// </summary>
    private static bool IsWeakHash(string normalized) => normalized is "SHA-1" or "MD5" or "MD2";

    /// <summary>
    /// True whenever the attribute is present with at least one value, even if the token itself
    /// later fails to parse.
    /// </summary>
    private static bool HasCmsTimestamp(Org.BouncyCastle.Cms.SignerInformation signer)
        => GetCmsTimestampToken(signer) != null;

    /// <summary>DER của id-aa-timeStampToken (1.2.840.113549.1.9.16.2.14) nếu có.</summary>
    private static byte[]? GetCmsTimestampToken(Org.BouncyCastle.Cms.SignerInformation signer)
    {
        // Returns the first value of the attribute re-encoded as DER; no unsigned attributes, no
        // such attribute, an empty value set or any exception all give null.
        try
        {
            var attrs = signer.UnsignedAttributes;
            if (attrs == null) return null;
            var oid = new Org.BouncyCastle.Asn1.DerObjectIdentifier(CadesBaseline.SignatureTimeStampOid);
            var attr = attrs[oid];
            if (attr == null || attr.AttrValues.Count == 0) return null;
            return attr.AttrValues[0].ToAsn1Object().GetEncoded();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Thời điểm TSA ghi (UTC) + kiểm tra messageImprint so với từng ứng viên dữ liệu bị tem.</summary>
    private static EmbeddedTimestamp? ReadTimestampToken(
        byte[] tokenDer, IEnumerable<byte[]> imprintCandidates, bool mismatchIsFailure)
    {
        // Any failure to parse the token as a timestamp returns null, so callers show no timestamp
        // details at all.
        try
        {
            var parsed = new CmsSignedData(tokenDer);
            var tst = new Org.BouncyCastle.Tsp.TimeStampToken(parsed);
            var info = tst.TimeStampInfo;
            var imprint = info.GetMessageImprintDigest();
            bool? match = null;
            // An unsupported imprint algorithm gives a null hasher and leaves match null whatever
            // mismatchIsFailure says. Example: with three candidates and no hash equal to the
            // imprint, match is null when mismatchIsFailure is false and false when it is true;
            // one equal hash gives true.
            using (var h = CreateHashForOid(info.MessageImprintAlgOid))
            {
                if (h != null)
                {
                    // Any stops at the first candidate whose digest equals the imprint byte for
                    // byte; the same hasher instance is reused for each candidate.
                    var any = imprintCandidates.Any(c => h.ComputeHash(c).AsSpan().SequenceEqual(imprint));
                    match = any ? true : (mismatchIsFailure ? false : null);
                }
            }

            // Chứng chỉ của TSA đính trong token (dùng để kiểm chuỗi theo chính sách TSA)
            byte[]? tsaCertRaw = null;
            try
            {
                foreach (var c in tst.GetCertificates().EnumerateMatches(tst.SignerID))
                {
                    tsaCertRaw = c.GetEncoded();
                    break;
                }
            }
            catch { }

            // Both output strings derive from the same UTC value: the local one for display and
            // the "o" form for exact round-tripping.
            var genTimeUtc = AsUtc(info.GenTime);
            var local = genTimeUtc.ToLocalTime();
            return new EmbeddedTimestamp(
                local.ToString("dd/MM/yyyy HH:mm:ss"),
                genTimeUtc.ToString("o"),
                NormalizeHashAlgorithm(info.MessageImprintAlgOid),
                match, tsaCertRaw);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Chuẩn hoá thời gian về UTC; giá trị chưa rõ loại (Unspecified) được coi là UTC.</summary>
    internal static DateTime AsUtc(DateTime genTime)
        => genTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(genTime, DateTimeKind.Utc) : genTime.ToUniversalTime();

    /// <summary>
    /// Only SHA-256, SHA-384, SHA-512 and SHA-1 imprints can be recomputed; any other OID, MD5
    /// included, returns null and leaves the match undetermined. The caller disposes the returned
    /// instance.
    /// </summary>
    private static HashAlgorithm? CreateHashForOid(string? oid) => oid switch
    {
        "2.16.840.1.101.3.4.2.1" => SHA256.Create(),
        "2.16.840.1.101.3.4.2.2" => SHA384.Create(),
        "2.16.840.1.101.3.4.2.3" => SHA512.Create(),
        "1.3.14.3.2.26"          => SHA1.Create(),
        _ => null
    };

    /// <summary>
    /// Holds one parsed timestamp as display time, ISO UTC time, normalised imprint algorithm,
    /// match result with null meaning unknown, and TSA certificate DER, copied field by field into
    /// DocSignerDetail by the XML and CMS paths.
    /// </summary>
    private sealed record EmbeddedTimestamp(
        string? LocalTime, string? GenTimeUtc, string? ImprintAlgorithm, bool? ImprintMatch,
        byte[]? TsaCertRaw);
}
