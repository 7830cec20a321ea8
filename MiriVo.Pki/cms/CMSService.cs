/*
 * Signs raw data with a certificate selected by serial number and returns Base64 CMS text, taking
 * one of two paths by platform. On Windows the certificate comes from CertUtils.SelectCertificate
 * and CMSSigner builds the CMS. On other platforms the certificate and its token come from
 * CertUtils.GetP11Cert, the signed attributes are built and hashed locally, the token signs that
 * hash through HashSigner, and CmsSignerWithHash assembles the detached or attached CMS from the
 * parts. Both paths run CertUtils.checkCert before signing.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalvaRia.Models;

namespace MiriVo.Pki.cms
{
    public class CMSService
    {
        /// <summary>
        /// True only when options exist, IncludeRevocationRefs is set and CadesLevel is "C" in any
        /// letter case; the result is passed to checkCert.
        /// </summary>
        private static bool IsLtv(CmsOptions options)
        {
            return options != null
                && options.IncludeRevocationRefs
                && string.Equals(options.CadesLevel, "C", StringComparison.OrdinalIgnoreCase);
        }

        public string Sign(byte[] rawData, string serial, bool detached = true, CmsOptions cmsOptions = null)
        {
            string base64;
            if (Utils.isWindows())
            {
                X509Certificate2 cert = CertUtils.SelectCertificate(serial);
                if (cert == null)
                {
                    throw new CertificateException("Không tìm thấy chứng thư đã chọn trong kho chứng thư Windows (có thể USB token đã bị rút, hoặc chứng thư đã bị xoá). Hãy cắm lại token, bấm \"Làm mới\" danh sách chứng thư rồi chọn lại.");
                }

                // checkCert reports failure as -1 with a message, which is rethrown before any
                // signing starts.
                if (CertUtils.checkCert(cert, IsLtv(cmsOptions), out string errMsg) == CertUtils.ERROR)
                {
                    throw new CertificateException(errMsg);
                }
                CMSSigner signer = new CMSSigner();
                // Any non-null options select SignCades, and the detached argument is not passed
                // on in that case.
                if (cmsOptions != null)
                {
                    base64 = signer.SignCades(rawData, cert, cmsOptions);
                }
                else
                {
                    base64 = signer.Sign(rawData, cert, detached);
                }
            }
            else
            {
                P11CertExtend certExtend = CertUtils.GetP11Cert(serial);
                X509Certificate2 cert = certExtend.x509Cert;
                TkCert tk = certExtend.p11Cert;
                if (cert == null)
                {
                    throw new CertificateException("Không tìm thấy chứng thư đã chọn trong kho chứng thư Windows (có thể USB token đã bị rút, hoặc chứng thư đã bị xoá). Hãy cắm lại token, bấm \"Làm mới\" danh sách chứng thư rồi chọn lại.");
                }

                if (CertUtils.checkCert(cert, IsLtv(cmsOptions), out string errMsg) == CertUtils.ERROR)
                {
                    throw new CertificateException(errMsg);
                }
                // The content digest goes into the signed attributes, and the attribute DER is
                // hashed again so the token signs only the attribute digest. Both hashes are
                // SHA-256.
                byte[] contentHash = SHA256.HashData(rawData);
                byte[] authAttrDer = CmsSignerWithHash.GetAuthenticatedAttributes(contentHash);

                byte[] attrHash;
                using (var shaHash = SHA256.Create())
                {
                    attrHash = shaHash.ComputeHash(authAttrDer);
                }

                var hashSigner = new HashSigner();
                // The PKCS#11 library path is the TokenHandle folder combined with the token's DLL
                // name and the TokenHandle file suffix.
                string p11Path = System.IO.Path.Combine(TokenHandle._lib_folder, tk.tkInfo.DllName + TokenHandle._lib_type);
                var secPin = tk.tkPinSecure;
                // The serial passed to the token is read from the token's own certificate bytes.
                var tkSerial = new X509Certificate2(tk.cert).GetSerialNumberString();
                byte[] rawSignature = hashSigner.SignHash(p11Path, secPin, tkSerial, attrHash);
                var bouncyCert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.RawData);
                // The exact attribute bytes that were hashed are passed in, so the embedded
                // attributes match the signature that the token produced. The options' Detached
                // wins over the argument, as on Windows.
                base64 = Convert.ToBase64String((cmsOptions?.Detached ?? detached)
                    ? CmsSignerWithHash.CreateCmsComplete(contentHash, bouncyCert, rawSignature, authAttrDer)
                    : CmsSignerWithHash.CreateCmsAttached(rawData, contentHash, bouncyCert, rawSignature, authAttrDer));
            }
            return base64;
        }
    }
}
