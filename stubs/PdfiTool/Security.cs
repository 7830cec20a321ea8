/*
 * Stand-in for the unserved `pdfitool` PDF library, pdfitool.text.pdf.security: detached PDF
 * signing through an external signature (handed on to iTextSharp.LGPLv2.Core's MakeSignature),
 * document timestamps, and the TSA, OCSP and CRL clients, written on BouncyCastle.
 */
using System.Net.Http.Headers;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using ITextPdf = iTextSharp.text.pdf;

namespace pdfitool.text.pdf.security
{
    public enum CryptoStandard { CMS, CADES }

    public static class MakeSignature
    {
        public static void SignDetached(PdfSignatureAppearance sap, iTextSharp.text.pdf.security.IExternalSignature externalSignature,
            ICollection<X509Certificate> chain, ICollection<iTextSharp.text.pdf.security.ICrlClient> crlList, ITextPdf.IOcspClient ocspClient,
            ITextPdf.ITsaClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            sap.ApplyRendering();
            iTextSharp.text.pdf.security.MakeSignature.SignDetached(sap.Inner, externalSignature, chain, crlList, ocspClient, tsaClient,
                estimatedSize, sigtype == CryptoStandard.CADES ? iTextSharp.text.pdf.security.CryptoStandard.Cades : iTextSharp.text.pdf.security.CryptoStandard.Cms);
        }
    }

    /// <summary>Adds a document timestamp (/Type /DocTimeStamp, /SubFilter /ETSI.RFC3161) over the whole revision.</summary>
    public static class LtvTimestamp
    {
        public static void Timestamp(PdfSignatureAppearance sap, ITextPdf.ITsaClient tsa, string signatureName)
        {
            var inner = sap.Inner;
            if (!string.IsNullOrEmpty(signatureName))
                inner.SetVisibleSignature(signatureName);
            var dic = new ITextPdf.PdfDictionary(new ITextPdf.PdfName("DocTimeStamp"));
            dic.Put(ITextPdf.PdfName.Filter, ITextPdf.PdfName.AdobePpklite);
            dic.Put(ITextPdf.PdfName.Subfilter, new ITextPdf.PdfName("ETSI.RFC3161"));
            inner.CryptoDictionary = dic;

            int contentEstimated = tsa.GetTokenSizeEstimate();
            var exclusion = new System.util.NullValueDictionary<ITextPdf.PdfName, int>();
            exclusion[ITextPdf.PdfName.Contents] = contentEstimated * 2 + 2;
            inner.PreClose(exclusion);

            byte[] digest;
            // The range is always hashed with SHA-256 in this stub. The library's LtvTimestamp
            // instead hashes with the digest that the TSA client provides.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var range = inner.RangeStream)
                digest = sha.ComputeHash(range);
            byte[] token = tsa.GetTimeStampToken(null, digest);
            if (token.Length + 2 > contentEstimated)
                throw new IOException("Not enough space for the timestamp token");

            var paddedSig = new byte[contentEstimated];
            Array.Copy(token, 0, paddedSig, 0, token.Length);
            var update = new ITextPdf.PdfDictionary();
            update.Put(ITextPdf.PdfName.Contents, new ITextPdf.PdfString(paddedSig).SetHexWriting(true));
            inner.Close(update);
        }
    }

    /// <summary>RFC 3161 client: asks the TSA for a token over the given imprint, whose length tells its digest.</summary>
    public class TSAClientBouncyCastle : ITextPdf.ITsaClient
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
        private readonly string _url, _user, _pass;
        private readonly int _tokenSizeEstimate;

        /// <summary>
        /// In this stub the digestAlgorithm argument is ignored. The request's hash OID follows the
        /// imprint length instead (20 bytes SHA-1, 48 SHA-384, 64 SHA-512, anything else SHA-256).
        /// The library's TSAClientBouncyCastle instead builds its request with the algorithm named
        /// here.
        /// </summary>
        public TSAClientBouncyCastle(string url, string username, string password, int tokSzEstimate, string digestAlgorithm)
        {
            _url = url;
            _user = username;
            _pass = password;
            _tokenSizeEstimate = tokSzEstimate;
        }

        public int GetTokenSizeEstimate() => _tokenSizeEstimate;

        public byte[] GetTimeStampToken(ITextPdf.PdfPkcs7 caller, byte[] imprint)
        {
            string oid = imprint.Length switch
            {
                20 => TspAlgorithms.Sha1,
                48 => TspAlgorithms.Sha384,
                64 => TspAlgorithms.Sha512,
                _ => TspAlgorithms.Sha256,
            };
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            var nonce = BigInteger.ValueOf(DateTime.Now.Ticks);
            var request = generator.Generate(oid, imprint, nonce);

            using var message = new HttpRequestMessage(HttpMethod.Post, _url) { Content = new ByteArrayContent(request.GetEncoded()) };
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
            if (!string.IsNullOrEmpty(_user))
                message.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(_user + ":" + _pass)));
            using var response = Http.Send(message);
            response.EnsureSuccessStatusCode();
            var body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();

            var tsResponse = new TimeStampResponse(body);
            tsResponse.Validate(request);
            if (tsResponse.Status != 0 && tsResponse.Status != 1 || tsResponse.TimeStampToken == null)
                throw new IOException("TSA refused the request: " + tsResponse.GetStatusString());
            return tsResponse.TimeStampToken.GetEncoded();
        }
    }

    /// <summary>Asks an OCSP responder about a certificate and returns the BasicOCSPResponse DER, or null.</summary>
    public class OcspClientBouncyCastle
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// The verifier is discarded in this stub, so a successful response is returned as soon as
        /// one of its single responses matches the certificate's serial. The library's
        /// OcspClientBouncyCastle instead also validates the response with the verifier when one is
        /// given.
        /// </summary>
        public OcspClientBouncyCastle(object verifier) { }

        public byte[] GetEncoded(X509Certificate checkCert, X509Certificate rootCert, string url)
        {
            if (checkCert == null || rootCert == null) return null;
            url ??= iTextSharp.text.pdf.security.CertificateUtil.GetOcspUrl(checkCert);
            if (string.IsNullOrEmpty(url)) return null;

            var generator = new OcspReqGenerator();
            generator.AddRequest(new CertificateID(CertificateID.DigestSha1, rootCert, checkCert.SerialNumber));
            var content = new ByteArrayContent(generator.Generate().GetEncoded());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/ocsp-request");
            using var response = Http.PostAsync(url, content).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode) return null;
            var ocspResponse = new OcspResp(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
            if (ocspResponse.Status != OcspRespStatus.Successful) return null;
            var basic = (BasicOcspResp)ocspResponse.GetResponseObject();
            foreach (var single in basic.Responses)
                if (single.GetCertID().SerialNumber.Equals(checkCert.SerialNumber))
                    return basic.GetEncoded();
            return null;
        }
    }

    /// <summary>Downloads the CRL named by the certificate (or the given URL) over HTTP.</summary>
    public class CrlClientOnline : iTextSharp.text.pdf.security.ICrlClient
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        public ICollection<byte[]> GetEncoded(X509Certificate checkCert, string url)
        {
            url ??= checkCert == null ? null : iTextSharp.text.pdf.security.CertificateUtil.GetCrlUrl(checkCert);
            if (string.IsNullOrEmpty(url)) return null;
            var bytes = Http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            new X509CrlParser().ReadCrl(bytes);
            return new List<byte[]> { bytes };
        }
    }
}
