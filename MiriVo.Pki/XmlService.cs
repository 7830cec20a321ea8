/*
 * Signs XML with a certificate chosen by serial after validating it and throwing
 * CertificateException with the checker's message on failure. On Windows it signs the whole
 * document with the store certificate; elsewhere it finds the certificate on a PKCS#11 token,
 * signs only the computed hash there and completes the XML signature from that raw value.
 */
using System.Security.Cryptography.X509Certificates;
using MiriVo.Pki.ades;
using MiriVo.Pki.utils;
using MiriVo.Pki.xml;
using ZalvaRia.Models;

namespace MiriVo.Pki;

public class XmlService
{
    /// <summary>Chỉ kiểm tra thông tin thu hồi của chứng thư khi ký XAdES-C có kèm tham chiếu thu hồi.</summary>
    private static bool IsLtv(XmlSigOptions? o)
        => o is { IncludeRevocationRefs: true }
           && string.Equals(o.XadesLevel, "C", StringComparison.OrdinalIgnoreCase);

    public string Sign(byte[] rawData, string serial, XmlSigOptions? options = null)
    {
        string? signedString = null;
        if (Utils.isWindows())
        {
            var signer = new XMLSigner();
            var cert = CertUtils.SelectCertificate(serial)
                       ?? throw new CertificateException(
                           "Không tìm thấy chứng thư đã chọn trong kho chứng thư Windows (có thể USB token đã bị rút, " +
                           "hoặc chứng thư đã bị xoá). Hãy cắm lại token, bấm \"Làm mới\" danh sách chứng thư rồi chọn lại.");

            if (CertUtils.checkCert(cert, IsLtv(options), out var checkError) == CertUtils.ERROR)
                throw new CertificateException(checkError);

            signedString = signer.Sign(rawData, cert, options);
        }
        else
        {
            var certs = CertUtils.GetP11Cert(serial);
            var x509Cert = certs.x509Cert;
            var tkCert = certs.p11Cert;

            if (x509Cert == null)
                throw new CertificateException(
                    "Không tìm thấy chứng thư đã chọn trong kho chứng thư Windows (có thể USB token đã bị rút, " +
                    "hoặc chứng thư đã bị xoá). Hãy cắm lại token, bấm \"Làm mới\" danh sách chứng thư rồi chọn lại.");

            if (CertUtils.checkCert(x509Cert, IsLtv(options), out var checkError) == CertUtils.ERROR)
                throw new CertificateException(checkError);

            var hashSigner = new XmlHashSigner();
            // Init must run before GetDataToSign, and SignExternal is called on this same instance
            // afterwards.
            hashSigner.Init(rawData, x509Cert);

            // Get hash base64
            var dataToHash = hashSigner.GetDataToSign();

            var signer = new HashSigner();
            // The PKCS#11 library path is the library folder joined with the token's DLL name plus
            // the platform extension.
            var tkLibPath = Path.Combine(TokenHandle._lib_folder, tkCert.tkInfo.DllName + TokenHandle._lib_type);
            var tkPin = tkCert.tkPinSecure;
            var certSerial = new X509Certificate2(tkCert.cert).GetSerialNumberString();

            var signatureBytes = signer.SignHash(tkLibPath, tkPin, certSerial, Convert.FromBase64String(dataToHash));
            // Here the result is base64 of the bytes from SignExternal, while the Windows path
            // returns signer.Sign's result unchanged.
            signedString = Convert.ToBase64String(hashSigner.SignExternal(Convert.ToBase64String(signatureBytes)));
        }

        return signedString;
    }
}
