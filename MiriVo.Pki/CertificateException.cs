/*
 * Exception carrying a certificate validation message, optionally wrapping its cause, with nothing
 * beyond the two base constructors.
 */
using System;

namespace MiriVo.Pki {
    /// <summary>
    /// Lỗi xác thực chứng thư, có kèm lý do rõ ràng.
    /// </summary>
    public class CertificateException : Exception {
        public CertificateException(string message) : base(message) {
        }

        public CertificateException(string message, Exception inner) : base(message, inner) {
        }
    }
}
