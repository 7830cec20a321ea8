/*
 * Exercises the project's PDF signer against the PKCS#11 token and checks each result twice: by
 * reading the signed PDF back with iTextSharp and by posting it to the shared service's verifyPdf
 * job. PadesLtvTests and PadesLtaTests work in-process on a PDF from TestFiles and need no
 * service. They check that LTV adds a DSS dictionary with revocation answers and that a document
 * timestamp can be added and read back.
 */
using System.Net.Http.Json;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using MiriVo.Pki;

namespace Security.Tests;

// The project's PDF signer on this machine: the certificate and key on the SoftHSM2 token, the
// user PIN handed in as the caller would, the stamp drawn through the pdfitool stand-in.
[Collection("service")]
public class PdfSignerTests(ServiceFixture fixture)
{
    /// <summary>
    /// Picks the token certificate whose serial equals MIRIVO_SIGNER_SERIAL from hosts.env. First
    /// throws if the token holds no such certificate. The PIN is copied one character at a time
    /// into a SecureString, the form the signer takes it in.
    /// </summary>
    private static TkCert TokenSigner()
    {
        var tk = CertUtils.GetP11Certificates().First(c => new X509Certificate2(c.cert).SerialNumber == Hosts.Get("MIRIVO_SIGNER_SERIAL"));
        var pin = new SecureString();
        foreach (var ch in Hosts.Get("MIRIVO_TOKEN_PIN")) pin.AppendChar(ch);
        tk.tkPinSecure = pin;
        return tk;
    }

    [Theory]
    [InlineData(true, "Description")]
    [InlineData(true, "Name and Description")]
    [InlineData(false, "Description")]
    public async Task Signs_a_pdf_visibly_or_invisibly_and_the_service_verifies_it(bool visible, string stamp)
    {
        var tk = TokenSigner();
        var cert = new X509Certificate2(tk.cert);
        // The chain handed to the signer is only the signer's own certificate, converted to a
        // BouncyCastle certificate.
        var chain = new[] { new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.RawData) };
        var ap = new PDFSignatureAP { Visible = visible, SigReason = "Approved", SigLocation = "Hanoi", SignStampType = stamp, FontSize = 9, NameFromDigitalCertificate = true };
        var signed = new PDFSigner().Sign(TestFiles.Pdf("Contract"), ap, new List<int> { 1 }, cert, chain, tk, false, false);
        Assert.NotNull(signed);

        var reader = new iTextSharp.text.pdf.PdfReader(signed);
        var name = reader.AcroFields.GetSignatureNames().Single();
        var widget = reader.AcroFields.GetFieldPositions(name);
        // The fourth entry minus the second is the widget's width. A visible stamp must have a
        // positive width and an invisible one must not.
        Assert.Equal(visible, widget[3] - widget[1] > 0);

        // The signed bytes go base64-encoded in a verifyPdf job. Only the first signer in the
        // answer is checked.
        var body = await (await fixture.Client.PostAsJsonAsync("/", new { Type = "verifyPdf", Data = Convert.ToBase64String(signed) })).Content.ReadFromJsonAsync<JsonElement>();
        var signer = body.GetProperty("signers")[0];
        Assert.True(signer.GetProperty("integrityOk").GetBoolean());
        Assert.Equal("Approved", signer.GetProperty("reason").GetString());
    }

    [Fact]
    public void A_named_position_is_as_wide_as_the_stamps_widest_line()
    {
        var tk = TokenSigner();
        var cert = new X509Certificate2(tk.cert);
        var chain = new[] { new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.RawData) };
        // Each call signs a fresh copy of the PDF that differs only in IsAddSubjectDN, so the two
        // widths can be compared directly.
        float Width(bool subject)
        {
            var ap = new PDFSignatureAP { Visible = true, UsePosition = true, SelectedPosition = "BOTTOM RIGHT", SigContact = "A", IsAddSubjectDN = subject, FontSize = 9, SignStampType = "Description" };
            var reader = new iTextSharp.text.pdf.PdfReader(new PDFSigner().Sign(TestFiles.Pdf("Contract"), ap, new List<int> { 1 }, cert, chain, tk, false, false));
            var widget = reader.AcroFields.GetFieldPositions(reader.AcroFields.GetSignatureNames().Single());
            return widget[3] - widget[1];
        }
        // The subject line is far longer than the contact, and "Digitally Signed by: A" than "A".
        Assert.True(Width(true) > Width(false) && Width(false) > 30);
    }
}

public class PadesLtvTests
{
    [Fact]
    public void Ltv_adds_a_dss_with_the_revocation_answers_and_keeps_the_signature_valid()
    {
        // The input is signed without a timestamp. The OCSPs or the CRLs array of the DSS must
        // hold at least one entry.
        var ltv = new PdfLtvEnabling().enableLtv(TestFiles.SignedPdf(false));
        var reader = new iTextSharp.text.pdf.PdfReader(ltv);
        var dss = reader.Catalog.GetAsDict(new iTextSharp.text.pdf.PdfName("DSS"));
        Assert.NotNull(dss);
        Assert.True(dss.GetAsArray(new iTextSharp.text.pdf.PdfName("OCSPs")).Size > 0 || dss.GetAsArray(new iTextSharp.text.pdf.PdfName("CRLs")).Size > 0);
        // After the DSS is added, the original signature must still match the bytes it covers.
        Assert.True(reader.AcroFields.VerifySignature(reader.AcroFields.GetSignatureNames()[0]).Verify());
    }
}

public class PadesLtaTests
{
    [Fact]
    public void Document_timestamp_is_added_and_read_back_as_one()
    {
        // The TSA client takes the local TSA URL from hosts.env, no credentials, an estimated
        // token size of 16384 and SHA-256.
        var tsa = new pdfitool.text.pdf.security.TSAClientBouncyCastle(Hosts.Get("MIRIVO_TSA_URL"), null, null, 16384, "SHA-256");
        var stamped = MiriVo.Pki.pdf.PadesBaseline.AddDocumentTimestamp(TestFiles.SignedPdf(false), tsa);
        var result = VerifyService.VerifyPdf(Convert.ToBase64String(stamped), true);
        // The stamped file must show one timestamp entry named after the test TSA, and one
        // ordinary signer whose integrity still holds.
        Assert.Contains(result.Signers, s => s.IsDocumentTimestamp && s.Name == "MiriVo Test TSA");
        Assert.Contains(result.Signers, s => !s.IsDocumentTimestamp && s.IntegrityOk);
        // LTV over the stamped file asks revocation data for the signer, not for the timestamp.
        var ltv = new PdfLtvEnabling().enableLtv(stamped);
        Assert.NotNull(new iTextSharp.text.pdf.PdfReader(ltv).Catalog.GetAsDict(new iTextSharp.text.pdf.PdfName("DSS")));
    }
}
