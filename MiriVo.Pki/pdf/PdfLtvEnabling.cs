/*
 * Makes a signed PDF long-term verifiable for the folder auto-signer: it hands the signed bytes
 * to PadesBaseline.AddDss, which adds the certificates and OCSP/CRL answers of every signature
 * in a /DSS dictionary as an incremental update.
 */
namespace MiriVo.Pki
{
    public class PdfLtvEnabling
    {
        public byte[] enableLtv(byte[] signedPdf) => MiriVo.Pki.pdf.PadesBaseline.AddDss(signedPdf);
    }
}
