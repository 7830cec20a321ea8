// Signed inputs made on this machine for the verify jobs: a CMS made by openssl with the test
// signer, an enveloped XML-DSig made with .NET's SignedXml, and a PDF signed (optionally with a
// timestamp from the local TSA) through the pdfitool stand-in as the project's PDF signer uses it.
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Security.Tests;

public static class TestFiles
{
    /// <summary>
    /// Runs openssl in a fresh temporary folder. -nodetach embeds the text in the CMS, and -binary
    /// signs the bytes as they are. If openssl writes no out.p7s, ReadAllBytes throws.
    /// </summary>
    public static byte[] SignedCms(string text)
    {
        var tmp = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(tmp, "in.txt"), text);
        var psi = new ProcessStartInfo("openssl", $"cms -sign -binary -nodetach -outform DER -in in.txt -out out.p7s -signer {Hosts.Dir}/signer.crt -inkey {Hosts.Dir}/signer.key -certfile {Hosts.Dir}/ca.crt") { WorkingDirectory = tmp };
        Process.Start(psi)!.WaitForExit();
        return File.ReadAllBytes(Path.Combine(tmp, "out.p7s"));
    }

    public static byte[] SignedXml()
    {
        // PreserveWhitespace keeps the serialized document identical to the one that was signed.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml("<invoice><id>42</id><total>100.00</total></invoice>");
        using var cert = Hosts.Signer();
        var signed = new System.Security.Cryptography.Xml.SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
        // An empty URI with the enveloped transform signs the whole document except the signature
        // element itself.
        var reference = new Reference("");
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signed.AddReference(reference);
        var keyInfo = new KeyInfo();
        // The certificate travels in KeyInfo, so a verifier can find the key without the store.
        keyInfo.AddClause(new KeyInfoX509Data(cert));
        signed.KeyInfo = keyInfo;
        signed.ComputeSignature();
        doc.DocumentElement!.AppendChild(doc.ImportNode(signed.GetXml(), true));
        return System.Text.Encoding.UTF8.GetBytes(doc.OuterXml);
    }

    public static byte[] Pdf(string text)
    {
        using var ms = new MemoryStream();
        var document = new iTextSharp.text.Document();
        iTextSharp.text.pdf.PdfWriter.GetInstance(document, ms);
        document.Open();
        document.Add(new iTextSharp.text.Paragraph(text));
        document.Close();
        // The bytes are read only after Close, once the document has been written out completely.
        return ms.ToArray();
    }

    public static byte[] SignedPdf(bool withTimestamp)
    {
        using var cert = Hosts.Signer();
        var chain = new[] { new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.RawData) };
        var reader = new iTextSharp.text.pdf.PdfReader(Pdf("Contract made on this machine"));
        using var os = new MemoryStream();
        // '\0' keeps the reader's PDF version, null uses no temporary file, and false writes a new
        // file instead of appending.
        var stamper = pdfitool.text.pdf.PdfStamper.CreateSignature(reader, os, '\0', null, false);
        var appearance = stamper.SignatureAppearance;
        appearance.Reason = "test";
        // A visible 200 by 80 field named sig1 goes on page 1. Reason "test" is the text
        // SignJobTests alters to break the signature.
        appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(36, 700, 236, 780), 1, "sig1");
        var tsa = withTimestamp ? new pdfitool.text.pdf.security.TSAClientBouncyCastle(Hosts.Get("MIRIVO_TSA_URL"), null, null, 16384, "SHA-256") : null;
        // A detached CMS signature is made with no CRL or OCSP sources. An estimated size of 0
        // lets the library pick the space to reserve.
        pdfitool.text.pdf.security.MakeSignature.SignDetached(appearance, new iTextSharp.text.pdf.security.X509Certificate2Signature(cert, "SHA-256"),
            chain, null, null, tsa, 0, pdfitool.text.pdf.security.CryptoStandard.CMS);
        return os.ToArray();
    }
}
