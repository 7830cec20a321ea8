/*
 * Signs a short test text with the private key of a store certificate and checks the signature
 * with the certificate's public key, so the software check can tell whether the key really signs.
 * A certificate without a reachable private key fails in layer 2 (the store-to-token bridge), a
 * key that refuses to sign in layer 1 (token or driver), and a signature that does not verify
 * against the certificate in layer 3 (the certificate).
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalvaRia.Models;

namespace ZalvaRia.Services
{
    public static class TestSignService
    {
        public static TestSignResult Run(X509Certificate2 cert)
        {
            var data = System.Text.Encoding.UTF8.GetBytes("MiriVo test signature " + DateTime.UtcNow.ToString("o"));
            AsymmetricAlgorithm? key;
            try
            {
                key = (AsymmetricAlgorithm?)cert.GetRSAPrivateKey() ?? cert.GetECDsaPrivateKey();
            }
            catch (Exception ex)
            {
                return new TestSignResult { Performed = true, Layer = 2, Explanation = "Không mở được khóa bí mật: " + ex.Message };
            }
            if (key == null)
                return new TestSignResult { Performed = true, Layer = 2, Explanation = "Chứng thư không gắn với khóa bí mật." };

            byte[] signature;
            try
            {
                using (key)
                    signature = key is RSA rsa
                        ? rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                        : ((ECDsa)key).SignData(data, HashAlgorithmName.SHA256);
            }
            catch (Exception ex)
            {
                return new TestSignResult { Performed = true, Layer = 1, Explanation = "Khóa bí mật từ chối ký: " + ex.Message };
            }

            bool valid;
            using (var rsaPub = cert.GetRSAPublicKey())
            using (var ecPub = cert.GetECDsaPublicKey())
                valid = rsaPub != null
                    ? rsaPub.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    : ecPub != null && ecPub.VerifyData(data, signature, HashAlgorithmName.SHA256);
            return valid
                ? new TestSignResult { Performed = true, Success = true, Explanation = "Ký thử thành công." }
                : new TestSignResult { Performed = true, Layer = 3, Explanation = "Chữ ký thử không khớp với khóa công khai của chứng thư." };
        }
    }
}
