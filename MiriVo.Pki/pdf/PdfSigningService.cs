/*
 * Two static helpers each add one incremental update to an already signed PDF. AddDss verifies
 * every signature, collects the certificates, OCSP responses and CRLs that each signature needs
 * through ValidationDataCollector, merges them, and passes both the merged and the per-signature
 * sets to WriteDss, which writes a catalog /DSS with one /VRI entry per signature, keyed by
 * SignatureHashKey. AddDocumentTimestamp appends a timestamp signature obtained from a TSA client.
 * PdfSigningService.signPdf takes a certificate from PKCS#11 outside Windows or from the Windows
 * store on Windows, rejects it if CertUtils.checkCert returns -1, writes the base64 input to a
 * temp file, and returns PDFSigner.SignAdvanced's output as base64.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MiriVo.Pki.ades;
using pdfitool.text.pdf;
using pdfitool.text.pdf.security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;


namespace MiriVo.Pki.pdf
{
    /// <summary>
    /// Nâng cấp hồ sơ PDF đã ký lên PAdES-B-LT / B-LTA. Chỉ thêm một lần cập nhật
    /// (incremental update) bổ sung từ điển /DSS hoặc chữ ký /DocTimeStamp phía sau
    /// các chữ ký đã có, dùng trực tiếp PdfReader/PdfStamper.
    /// </summary>
    public static class PadesBaseline
    {
        /// <summary>
        /// Thu thập dữ liệu xác minh cho từng chữ ký (cả chữ ký tem thời gian) trong tài liệu
        /// đã ký rồi ghi thêm một lớp incremental update chứa từ điển /DSS ở cấp catalog.
        /// Nếu requireSignerRevocation bật mà không có thông tin thu hồi cho chứng thư người ký
        /// thì báo lỗi.
        /// </summary>
        public static byte[] AddDss(byte[] pdf, IRevocationSource source = null, bool requireSignerRevocation = true)
        {
            // The reader belongs to this method and is closed in the finally block, so it is also
            // closed when verification or the revocation check throws.
            PdfReader reader = new PdfReader(pdf);
            try
            {
                AcroFields fields = reader.AcroFields;
                List<string> names = fields.GetSignatureNames().ToList();
                if (names.Count == 0)
                    throw new InvalidOperationException("Tài liệu chưa có chữ ký để bổ sung dữ liệu LTV.");

                // perSignature pairs each signature's /VRI key with only that signature's data,
                // while all collects the union of every signature's data for the shared /DSS
                // arrays.
                List<(PdfName hashKey, ValidationData data)> perSignature = new List<(PdfName, ValidationData)>();
                ValidationData all = new ValidationData();
                // The loop overwrites these for every signature that is not a timestamp, so the
                // check below applies only to the last such signature in name order.
                X509Certificate signerCert = null;
                ValidationData signerData = null;
                foreach (string name in names)
                {
                    PdfPKCS7 pk = fields.VerifySignature(name);
                    // own holds the certificates that need revocation data; pool holds every
                    // certificate available for building their chains.
                    List<X509Certificate> own = new List<X509Certificate> { pk.SigningCertificate };
                    List<X509Certificate> pool = pk.Certificates.ToList();
                    if (pk.TimeStampToken != null)
                    {
                        // Chứng thư của TSA nằm trong token: đưa vào tập dựng chuỗi và thêm
                        // chứng thư ký token vào danh sách cần xác minh.
                        List<X509Certificate> stampCerts =
                            pk.TimeStampToken.GetCertificates().EnumerateMatches(null)
                            .Cast<X509Certificate>().ToList();
                        pool.AddRange(stampCerts);
                        // Matching on SignerID selects the certificate that signed the token; if
                        // none matches, the token's certificates are still added to the pool, but
                        // none is checked for revocation.
                        X509Certificate stampSigner = pk.TimeStampToken.GetCertificates().EnumerateMatches(pk.TimeStampToken.SignerID)
                            .Cast<X509Certificate>().FirstOrDefault();
                        if (stampSigner != null)
                            own.Add(stampSigner);
                    }
                    ValidationData data = ValidationDataCollector.Collect(own, pool, source);
                    perSignature.Add((SignatureHashKey(fields.GetSignatureDictionary(name)), data));
                    Merge(all, data);
                    // Document timestamps report IsTsp and so never become signerCert.
                    if (!pk.IsTsp)
                    {
                        signerCert = pk.SigningCertificate;
                        signerData = data;
                    }
                }

                // If every signature is a timestamp, signerCert stays null and the check is
                // skipped; signerData is always set together with signerCert, so it is non-null
                // here.
                if (requireSignerRevocation && signerCert != null && signerData.MissingRevocation.Contains(signerCert))
                    throw new CertificateException("Không lấy được thông tin thu hồi (OCSP/CRL) cho chứng thư người ký nên không tạo được mức PAdES-B-LT. Hãy kiểm tra kết nối Internet rồi thử lại, hoặc chọn mức B-T.");

                using (MemoryStream os = new MemoryStream())
                {
                    // Append mode (true) keeps the original bytes and existing signatures intact,
                    // and the null char keeps the PDF version unchanged.
                    PdfStamper stamper = new PdfStamper(reader, os, '\0', true);
                    WriteDss(stamper, reader, all, perSignature);
                    // Close writes the update into os, so it must come before ToArray.
                    stamper.Close();
                    return os.ToArray();
                }
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>Thêm chữ ký tài liệu (/Type /DocTimeStamp) bằng tem thời gian từ TSA.</summary>
        public static byte[] AddDocumentTimestamp(byte[] pdf, ITSAClient tsa)
        {
            PdfReader reader = new PdfReader(pdf);
            try
            {
                using (MemoryStream baos = new MemoryStream())
                {
                    // Append mode again, with no temp file, so the signed output is built in baos.
                    PdfStamper stp = PdfStamper.CreateSignature(reader, baos, '\0', null, true);
                    // stp is never closed here, so the returned bytes depend on Timestamp itself
                    // completing and closing the signature.
                    LtvTimestamp.Timestamp(stp.SignatureAppearance, tsa, null);
                    return baos.ToArray();
                }
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Copies each certificate, OCSP response and CRL into the merged set; duplicates across
        /// signatures are also merged later, because WriteDss stores identical bytes only once.
        /// </summary>
        private static void Merge(ValidationData into, ValidationData from)
        {
            foreach (X509Certificate c in from.Certificates)
                into.AddCertificate(c);
            foreach (byte[] b in from.OcspResponses)
                into.AddOcsp(b);
            foreach (byte[] b in from.Crls)
                into.AddCrl(b);
        }

        /// <summary>
        /// Ghi /DSS ở cấp catalog, giữ lại dữ liệu /DSS sẵn có, kèm một mục /VRI cho từng chữ ký.
        /// </summary>
        private static void WriteDss(PdfStamper stamper, PdfReader reader, ValidationData all,
            List<(PdfName hashKey, ValidationData data)> perSignature)
        {
            PdfWriter writer = stamper.Writer;
            PdfDictionary catalog = reader.Catalog;
            // Without MarkUsed, the change to catalog would not be written in the incremental
            // update and the new /DSS would not be linked.
            stamper.MarkUsed(catalog);

            // oldDss is null when the document has no /DSS yet; CopyArray then returns empty arrays.
            PdfDictionary oldDss = catalog.GetAsDict(PdfName.DSS);
            PdfArray certs = CopyArray(oldDss, PdfName.CERTS);
            PdfArray ocsps = CopyArray(oldDss, PdfName.OCSPS);
            PdfArray crls = CopyArray(oldDss, PdfName.CRLS);
            PdfDictionary oldVri = oldDss != null ? oldDss.GetAsDict(PdfName.VRI) : null;
            // Copying keeps earlier /VRI entries; a later Put under the same key replaces that
            // entry.
            PdfDictionary vri = oldVri != null ? CopyDict(oldVri) : new PdfDictionary();

            // Một stream nội dung dùng chung cho dữ liệu giống hệt nhau.
            Dictionary<string, PdfIndirectReference> refs = new Dictionary<string, PdfIndirectReference>();
            // Deduplicates by the SHA-256 of the bytes: the first call for those bytes adds a
            // Flate-compressed stream to the body and its reference to target, and later calls
            // return the cached reference without adding it again. For example, a CA certificate
            // shared by two signatures becomes one stream, one /Certs entry, and appears in both
            // /VRI /Cert arrays.
            PdfIndirectReference Stream(byte[] bytes, PdfArray target)
            {
                string key = Convert.ToHexString(SHA256.HashData(bytes));
                if (refs.TryGetValue(key, out PdfIndirectReference cached))
                    return cached;
                PdfStream stream = new PdfStream(bytes);
                stream.FlateCompress();
                PdfIndirectReference reference = writer.AddToBody(stream, false).IndirectReference;
                refs[key] = reference;
                target.Add(reference);
                return reference;
            }

            // Filling the shared arrays first means the per-signature loop below only reuses
            // cached references.
            foreach (X509Certificate c in all.Certificates)
                Stream(c.GetEncoded(), certs);
            foreach (byte[] b in all.OcspResponses)
                Stream(b, ocsps);
            foreach (byte[] b in all.Crls)
                Stream(b, crls);

            foreach ((PdfName hashKey, ValidationData data) in perSignature)
            {
                PdfDictionary entry = new PdfDictionary();
                PdfArray vriCerts = new PdfArray();
                foreach (X509Certificate c in data.Certificates)
                    vriCerts.Add(Stream(c.GetEncoded(), certs));
                PdfArray vriOcsps = new PdfArray();
                foreach (byte[] b in data.OcspResponses)
                    vriOcsps.Add(Stream(b, ocsps));
                PdfArray vriCrls = new PdfArray();
                foreach (byte[] b in data.Crls)
                    vriCrls.Add(Stream(b, crls));
                // Empty per-signature arrays are left out of the /VRI entry instead of being
                // written empty.
                if (vriCerts.Size > 0) entry.Put(PdfName.CERT, writer.AddToBody(vriCerts, false).IndirectReference);
                if (vriOcsps.Size > 0) entry.Put(PdfName.OCSP, writer.AddToBody(vriOcsps, false).IndirectReference);
                if (vriCrls.Size > 0) entry.Put(PdfName.CRL, writer.AddToBody(vriCrls, false).IndirectReference);
                vri.Put(hashKey, writer.AddToBody(entry, false).IndirectReference);
            }

            PdfDictionary dict = new PdfDictionary();
            // /VRI is always written, even if it is empty; the three arrays are written only when
            // they have entries.
            dict.Put(PdfName.VRI, writer.AddToBody(vri, false).IndirectReference);
            if (certs.Size > 0) dict.Put(PdfName.CERTS, writer.AddToBody(certs, false).IndirectReference);
            if (ocsps.Size > 0) dict.Put(PdfName.OCSPS, writer.AddToBody(ocsps, false).IndirectReference);
            if (crls.Size > 0) dict.Put(PdfName.CRLS, writer.AddToBody(crls, false).IndirectReference);
            // The catalog's /DSS is replaced by the new dictionary, which holds the old entries
            // plus the new ones.
            catalog.Put(PdfName.DSS, writer.AddToBody(dict, false).IndirectReference);

            // Chỉ khai báo extension ESIC khi thực sự có dữ liệu thu hồi.
            if (all.OcspResponses.Count > 0 || all.Crls.Count > 0)
                writer.AddDeveloperExtension(PdfDeveloperExtension.ESIC_1_7_EXTENSIONLEVEL5);
        }

        /// <summary>
        /// Builds a new array holding the old elements, so the reader's existing array is not
        /// modified; a null dictionary or a missing key gives an empty array.
        /// </summary>
        private static PdfArray CopyArray(PdfDictionary dict, PdfName key)
        {
            PdfArray arr = new PdfArray();
            PdfArray old = dict != null ? dict.GetAsArray(key) : null;
            if (old != null)
                for (int i = 0; i < old.Size; i++)
                    arr.Add(old[i]);
            return arr;
        }

        /// <summary>
        /// Shallow copy: the values are the same objects, only the dictionary is new.
        /// </summary>
        private static PdfDictionary CopyDict(PdfDictionary d)
        {
            PdfDictionary c = new PdfDictionary();
            foreach (PdfName k in d.Keys)
                c.Put(k, d.Get(k));
            return c;
        }

        /// <summary>
        /// Khoá /VRI: SHA-1 (hex) của giá trị Contents trong từ điển chữ ký; với ETSI.RFC3161
        /// lấy DER của đối tượng ASN.1 đọc từ Contents (bỏ phần đệm).
        /// </summary>
        private static PdfName SignatureHashKey(PdfDictionary sigDict)
        {
            // GetOriginalBytes returns the raw Contents, including any trailing zero padding.
            PdfString contents = sigDict.GetAsString(PdfName.CONTENTS);
            byte[] bytes = contents.GetOriginalBytes();
            // For an RFC 3161 timestamp, reading the first ASN.1 object and re-encoding it drops
            // the padding, so the hash covers only the token.
            if (PdfName.ETSI_RFC3161.Equals(PdfReader.GetPdfObject(sigDict.Get(PdfName.SUBFILTER))))
            {
                using (Asn1InputStream ain = new Asn1InputStream(bytes))
                    bytes = ain.ReadObject().GetEncoded();
            }
            // SHA-1 gives 20 bytes, so the key is 40 uppercase hex characters.
            return new PdfName(Convert.ToHexString(SHA1.HashData(bytes)));
        }
    }

    public class PdfSigningService
    {
        /// <summary>
        /// For example, "pdf" becomes ".pdf" and is appended to a random name with its extension
        /// removed. Only the path is returned; no file is created.
        /// </summary>
        public static string GetTempFileWithExtension(string extension)
        {
            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }

            string tempPath = Path.GetTempPath();
            string fileName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + extension;

            return Path.Combine(tempPath, fileName);
        }

        /// <summary>
        /// pdfInput is the PDF encoded as base64.
        /// </summary>
        public static string signPdf(string pdfInput, PDFSignatureAP pdfSig)
        {
            // Ngoài Windows lấy chứng thư qua PKCS#11, trên Windows lấy từ kho chứng thư.
            X509Certificate2 x509Cert = null;
            TkCert p11Cert = null;

            if (!Utils.isWindows())
            {
                P11CertExtend certExtend = CertUtils.GetP11Cert(pdfSig.CertSerial);
                p11Cert = certExtend.p11Cert;
                x509Cert = certExtend.x509Cert;
                // The user PIN travels with the token certificate to SignAdvanced.
                p11Cert.tkPinSecure = certExtend.userPin;
            }
            else
            {
                x509Cert = CertUtils.SelectCertificate(pdfSig.CertSerial);
                if (x509Cert == null)
                {
                    throw new CertificateException("Không tìm thấy chứng thư đã chọn trong kho chứng thư Windows (có thể USB token đã bị rút, hoặc chứng thư đã bị xoá). Hãy cắm lại token, bấm \"Làm mới\" danh sách chứng thư rồi chọn lại.");
                }
            }

            // On the PKCS#11 path, an x509Cert that comes back null is caught here.
            if (x509Cert == null)
            {
                throw new CertificateException("Không tìm thấy chứng thư đã chọn trong kho chứng thư Windows (có thể USB token đã bị rút, hoặc chứng thư đã bị xoá). Hãy cắm lại token, bấm \"Làm mới\" danh sách chứng thư rồi chọn lại.");
            }

            string err = null;
            // Only ERROR rejects the certificate; any other value lets signing continue.
            int iValid = CertUtils.checkCert(x509Cert, pdfSig.IncludeRevocationStatus, out err);
            if (iValid == CertUtils.ERROR)
            {
                throw new CertificateException(err);
            }

            PDFSigner pdfSigner = new PDFSigner();

            X509CertificateParser parser = new X509CertificateParser();
            // The chain contains only the signer's certificate, with no intermediates.
            Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[]{parser.ReadCertificate(x509Cert.RawData)};

            String tempPath = GetTempFileWithExtension(".pdf");
            // The temp file is deleted once the signer has read it, whatever the outcome.
            byte[] signed;
            try
            {
                File.WriteAllBytes(tempPath, Convert.FromBase64String(pdfInput));
                signed = pdfSigner.SignAdvanced(tempPath, pdfSig, x509Cert, chain, pdfSig.listPages, p11Cert, false);
            }
            finally
            {
                try { File.Delete(tempPath); } catch { /* best-effort cleanup */ }
            }

            // SignAdvanced reports failure by returning null.
            if (signed == null)
            {
                throw new Exception("Ký PDF thất bại: không tạo được file đã ký. Hãy thử lại; nếu vẫn lỗi, kiểm tra file PDF có bị hỏng hoặc đang được bảo vệ bằng mật khẩu.");
            }

            return Convert.ToBase64String(signed);
        }
    }
}
