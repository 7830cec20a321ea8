/*
 * Extends an already signed XML signature with XAdES unsigned properties: a signature timestamp
 * over the canonical SignatureValue, certificate and revocation values, and an archive timestamp.
 * Timestamp tokens come from a caller-supplied callback that turns input bytes into an encoded
 * token. All three operations append under UnsignedSignatureProperties, which is created on
 * demand. The intended call order is signature timestamp, then validation data, which reads the
 * TSA certificate out of that timestamp, then archive timestamp, which covers everything appended
 * before it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using MiriVo.Pki.ades;
using MiriVo.Pki.cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.X509;

namespace MiriVo.Pki.xml;

/// <summary>
/// Mức nền XAdES B-T / B-LT / LTA: thêm dấu thời gian chữ ký, dữ liệu xác thực và
/// archive timestamp vào phần UnsignedSignatureProperties của chữ ký XML đã ký.
/// </summary>
public static class XadesBaseline
{
    public const string XadesNs = "http://uri.etsi.org/01903/v1.3.2#";
    public const string Xades141Ns = "http://uri.etsi.org/01903/v1.4.1#";
    public const string DsigNs = "http://www.w3.org/2000/09/xmldsig#";
    public const string ExcC14n = "http://www.w3.org/2001/10/xml-exc-c14n#";

    /// <summary>Thêm xades:SignatureTimestamp trên SignatureValue đã xuất hiện.</summary>
    public static void AddSignatureTimestamp(XmlElement signature, Func<byte[], byte[]> timestamp)
    {
        // Throws if the signature has no direct ds:SignatureValue child; the callback receives its
        // exc-c14n bytes, the same algorithm that TimeStampElement names in
        // CanonicalizationMethod.
        var sigValue = Child(signature, DsigNs, "SignatureValue");
        var token = timestamp(ExcCanonicalize(sigValue));
        UnsignedSignatureProperties(signature).AppendChild(
            TimeStampElement(signature.OwnerDocument!, XadesNs, "SignatureTimeStamp", token));
    }

    /// <summary>Thêm CertificateValues/RevocationValues; lỗi nếu thiếu bằng chứng LT.</summary>
    public static void AddValidationData(XmlElement signature, X509Certificate signer)
    {
        var doc = signature.OwnerDocument!;
        var unsigned = UnsignedSignatureProperties(signature);
        // The signer goes first and each TSA certificate is added after it; certificates embedded
        // in the tokens go to a separate list passed to the collector.
        var chain = new List<X509Certificate> { signer };
        var tokenChain = new List<X509Certificate>();
        // Searches every descendant, so an ArchiveTimeStamp's EncapsulatedTimeStamp is also found
        // and must be skipped by the parent check.
        foreach (XmlElement t in unsigned.GetElementsByTagName("EncapsulatedTimeStamp", XadesNs))
        {
            if (t.ParentNode is not XmlElement parent || parent.LocalName != "SignatureTimeStamp")
                continue; // Chỉ lấy chứng thư TSA từ SignatureTimeStamp.
            var token = ContentInfo.GetInstance(
                Asn1Object.FromByteArray(Convert.FromBase64String(t.InnerText.Trim())));
            var tsaCert = CadesBaseline.TsaCertificate(token, out var embedded);
            tokenChain.AddRange(embedded);
            if (tsaCert is not null) chain.Add(tsaCert);
        }
        var data = ValidationDataCollector.Collect(chain, tokenChain);
        // Only missing revocation data for the signer aborts, and it does so before anything is
        // appended; missing data for a TSA certificate is tolerated.
        if (data.MissingRevocation.Contains(signer))
            throw new CertificateException(
                "Không lấy được thông tin thu hồi (OCSP/CRL) cho chứng thư người ký nên không tạo được mức B-LT. " +
                "Hãy kiểm tra kết nối Internet rồi thử lại, hoặc chọn mức B-T.");
        var certValues = doc.CreateElement("xades", "CertificateValues", XadesNs);
        foreach (var cert in data.Certificates)
            certValues.AppendChild(TextElement(doc, "EncapsulatedX509Certificate",
                Convert.ToBase64String(cert.GetEncoded())));
        unsigned.AppendChild(certValues);

        // RevocationValues is appended even when both lists are empty; CRLValues and OCSPValues
        // appear only when they have content.
        var revocation = doc.CreateElement("xades", "RevocationValues", XadesNs);
        if (data.Crls.Count > 0)
        {
            var crls = doc.CreateElement("xades", "CRLValues", XadesNs);
            foreach (var crl in data.Crls)
                crls.AppendChild(TextElement(doc, "EncapsulatedCRLValue", Convert.ToBase64String(crl)));
            revocation.AppendChild(crls);
        }
        if (data.OcspResponses.Count > 0)
        {
            var ocsps = doc.CreateElement("xades", "OCSPValues", XadesNs);
            foreach (var ocsp in data.OcspResponses)
                ocsps.AppendChild(TextElement(doc, "EncapsulatedOCSPValue", Convert.ToBase64String(ocsp)));
            revocation.AppendChild(ocsps);
        }
        unsigned.AppendChild(revocation);
    }

    /// <summary>
    /// Thêm xades141:ArchiveTimeStamp trên dữ liệu các ds:Reference, SignedInfo, SignatureValue,
    /// KeyInfo và các thuộc tính không ký đã có.
    /// </summary>
    public static void AddArchiveTimestamp(XmlElement signature, Func<byte[], byte[]> timestamp)
    {
        // The input reflects the current state, so validation data must already be appended to be
        // covered; a second archive timestamp would also cover the first.
        var data = ArchiveTimestampInput(signature);
        var token = timestamp(data);
        var ts = TimeStampElement(signature.OwnerDocument!, Xades141Ns, "ArchiveTimeStamp", token, "xades141");
        UnsignedSignatureProperties(signature).AppendChild(ts);
    }

    /// <summary>
    /// Dữ liệu cho archive timestamp: octets của từng ds:Reference, rồi SignedInfo, SignatureValue,
    /// KeyInfo (nếu có) và từng phần tử trong UnsignedSignatureProperties, đều qua exc-c14n.
    /// </summary>
    internal static byte[] ArchiveTimestampInput(XmlElement signature)
    {
        using var ms = new MemoryStream();
        void Write(byte[] data) => ms.Write(data, 0, data.Length);

        // Reference octets come first, then SignedInfo, SignatureValue, optional KeyInfo, then
        // each unsigned property element in document order; text and whitespace nodes between
        // properties are skipped.
        foreach (var octets in ReferenceOctets(signature))
            Write(octets);
        Write(ExcCanonicalize(Child(signature, DsigNs, "SignedInfo")));
        Write(ExcCanonicalize(Child(signature, DsigNs, "SignatureValue")));
        if (signature.SelectSingleNode(
                "*[local-name()='KeyInfo' and namespace-uri()='http://www.w3.org/2000/09/xmldsig#']")
            is XmlElement keyInfo)
            Write(ExcCanonicalize(keyInfo));
        foreach (XmlNode node in UnsignedSignatureProperties(signature).ChildNodes)
            if (node is XmlElement element)
                Write(ExcCanonicalize(element));

        return ms.ToArray();
    }

    /// <summary>
    /// Lấy đúng octets từng ds:Reference của chữ ký hiện có: SignedXml tính lại các tham chiếu
    /// với một digest ghi lại dữ liệu, rồi octets được đối chiếu với DigestValue gốc.
    /// </summary>
    internal static List<byte[]> ReferenceOctets(XmlElement signature)
    {
        // Works on a SignedXml object loaded from the element; nothing it recomputes is written
        // back into the document.
        var signed = new SignedXml(signature.OwnerDocument);
        signed.LoadXml(signature);
        var original = new List<(byte[] Digest, string Method)>();
        foreach (Reference reference in signed.SignedInfo.References)
        {
            original.Add((reference.DigestValue, reference.DigestMethod!));
            // Pointing every reference at the recording digest makes SignedXml hand each
            // reference's transformed bytes to RecordingDigest.HashFinal.
            reference.DigestMethod = RecordingDigest.Uri;
        }

        // Start must precede ComputeSignature so this thread's sink exists when the digests
        // finish; the random RSA key only lets ComputeSignature run.
        RecordingDigest.Start();
        using var key = RSA.Create(2048);
        signed.SigningKey = key;
        signed.ComputeSignature();
        var octets = RecordingDigest.Stop();
        // Each reference should yield exactly one recorded buffer; any other count means buffers
        // cannot be matched to references by index.
        if (octets.Count != original.Count)
            throw new InvalidOperationException("Không tính lại được dữ liệu của các ds:Reference để tạo archive timestamp.");
        for (var i = 0; i < octets.Count; i++)
        {
            // Each buffer is hashed with its reference's original algorithm and compared with the
            // original DigestValue, e.g. a SHA-384 reference must reproduce its stored 48-byte
            // value; a mismatch aborts rather than timestamp the wrong data.
            using var original_hash = DigestFor(original[i].Method);
            if (!original_hash.ComputeHash(octets[i]).AsSpan().SequenceEqual(original[i].Digest))
                throw new InvalidOperationException(
                    $"Dữ liệu ds:Reference thứ {i + 1} không khớp DigestValue; không tạo archive timestamp.");
        }

        return octets;
    }

    internal static byte[] ExcCanonicalize(XmlElement element)
    {
        // Reloads the element as the root of a standalone document with whitespace preserved, so
        // the canonical bytes keep the whitespace as it appears in OuterXml.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(element.OuterXml);
        var transform = new XmlDsigExcC14NTransform();
        transform.LoadInput(doc);
        using var output = (Stream)transform.GetOutput(typeof(Stream))!;
        using var ms = new MemoryStream();
        output.CopyTo(ms);
        return ms.ToArray();
    }

    internal static XmlElement UnsignedSignatureProperties(XmlElement signature)
    {
        // Takes the first QualifyingProperties anywhere below the signature, then creates
        // UnsignedProperties and UnsignedSignatureProperties if either is missing.
        var qp = signature.GetElementsByTagName("QualifyingProperties", XadesNs)
            .Cast<XmlElement>().FirstOrDefault()
            ?? throw new InvalidOperationException("QualifyingProperties không có trong chữ ký.");
        var up = Child(qp, XadesNs, "UnsignedProperties", create: true);
        return Child(up, XadesNs, "UnsignedSignatureProperties", create: true);
    }

    private static XmlElement TimeStampElement(XmlDocument doc, string ns, string name, byte[] token,
        string prefix = "xades")
    {
        var element = doc.CreateElement(prefix, name, ns);
        if (prefix == "xades141")
            element.SetAttribute("xmlns:xades141", Xades141Ns);
        var method = doc.CreateElement("ds", "CanonicalizationMethod", DsigNs);
        method.SetAttribute("Algorithm", ExcC14n);
        element.AppendChild(method);
        element.AppendChild(TextElement(doc, "EncapsulatedTimeStamp", Convert.ToBase64String(token)));
        return element;
    }

    private static XmlElement TextElement(XmlDocument doc, string name, string text)
    {
        var element = doc.CreateElement("xades", name, XadesNs);
        element.InnerText = text;
        return element;
    }

    /// <summary>
    /// Checks direct children only, by local name and namespace; without create a missing child
    /// throws, otherwise a new one is appended with prefix ds for the signature namespace and xades
    /// for anything else.
    /// </summary>
    private static XmlElement Child(XmlElement parent, string ns, string name, bool create = false)
    {
        foreach (var child in parent.ChildNodes)
            if (child is XmlElement e && e.LocalName == name && e.NamespaceURI == ns)
                return e;
        if (!create)
            throw new InvalidOperationException($"Thiếu phần tử {name} trong chữ ký.");
        return (XmlElement)parent.AppendChild(parent.OwnerDocument!.CreateElement(
            ns == DsigNs ? "ds" : "xades", name, ns))!;
    }

    /// <summary>
    /// Any URI not listed, null included, falls back to SHA-256; if that is not the reference's
    /// real algorithm, the comparison in ReferenceOctets fails and throws.
    /// </summary>
    private static HashAlgorithm DigestFor(string? uri) => uri switch
    {
        "http://www.w3.org/2001/04/xmlenc#sha512" => SHA512.Create(),
        "http://www.w3.org/2001/04/xmldsig-more#sha384" => SHA384.Create(),
        "http://www.w3.org/2000/09/xmldsig#sha1" => SHA1.Create(),
        _ => SHA256.Create(),
    };

    /// <summary>Digest ghi lại dữ liệu được băm để lấy octets của các ds:Reference;
    /// kết quả trả về là SHA-256 của dữ liệu đó.</summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public sealed class RecordingDigest : HashAlgorithm
    {
        public const string Uri = "urn:mirivo:recording-digest";
        /// <summary>
        /// Thread-static so recordings on concurrent threads do not mix; outside a Start/Stop pair
        /// it is null and HashFinal records nothing.
        /// </summary>
        [ThreadStatic] private static List<byte[]>? _sink;
        static RecordingDigest() => CryptoConfig.AddAlgorithm(typeof(RecordingDigest), Uri);

        public static void Start()
        {
            // Creating an instance runs the static constructor, so the CryptoConfig registration
            // exists before SignedXml resolves Uri.
            _ = new RecordingDigest();
            _sink = [];
        }

        public static List<byte[]> Stop()
        {
            // Returns an empty list if Start was not called on this thread, and clears the sink so
            // later digests are not recorded.
            var result = _sink ?? [];
            _sink = null;
            return result;
        }

        private MemoryStream _buffer = new();
        public RecordingDigest() => HashSizeValue = 256;
        public override void Initialize() => _buffer = new MemoryStream();
        protected override void HashCore(byte[] array, int ibStart, int cbSize)
            => _buffer.Write(array, ibStart, cbSize);
        protected override byte[] HashFinal()
        {
            var data = _buffer.ToArray();
            _sink?.Add(data);
            _buffer = new MemoryStream();
            // A real 32-byte hash matches the declared 256-bit size; ReferenceOctets uses the
            // recorded bytes, not this value.
            return SHA256.HashData(data);
        }
    }
}
