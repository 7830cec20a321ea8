/*
 * Static entry points that turn a SigningRequest into a SigningResponse, or base64 input into a
 * VerifyResponse, by handing the work to the MiriVo.Pki hash, CMS, XML, PDF and verify services.
 * Each signing method returns Status 1 with the request's RequestID and Type on success. On any
 * exception it logs the message and returns Status -1 with that message, plus ErrorCode
 * "CERTIFICATE" when CertErrorCode recognises a certificate exception. PDF signing first runs
 * MapToSignatureAP to turn SigOptions into the SDK's appearance object. The three verify methods
 * share MapVerifyResult and report failure as Status 0; no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiriVo.Pki;
using ZalvaRia.Models;
using MiriVo.Pki.pdf;
using MiriVo.Pki.cms;
using MiriVo.Pki.xml;

namespace ZalvaRia.Services
{
    /// <summary>
    /// All members are static, so callers use the class without creating an instance and nothing
    /// carries over between requests.
    /// </summary>
    public class SigningService
    {
        /// <summary>
        /// Maps certificate errors into a stable string code the UI can
        /// tell apart from other signing failures. Checks the exception and its
        /// inner exception.
        /// </summary>
        private static string? CertErrorCode(Exception ex)
        {
            // Only the exception itself and its direct InnerException are checked; a
            // CertificateException nested two levels deep gives null.
            if (ex is MiriVo.Pki.CertificateException || ex.InnerException is MiriVo.Pki.CertificateException)
                return "CERTIFICATE";
            return null;
        }

        /// <summary>
        /// Data must be the base64 of an already computed hash; the certificate is found by
        /// CertSerial before anything is signed.
        /// </summary>
        public static SigningResponse signHash(SigningRequest request)
        {
            try
            {
                HashSigner signer = new HashSigner();
                var cert = CertUtils.SelectCertificate(request.CertSerial);
                // A plain Exception rather than a CertificateException, so CertErrorCode returns
                // null and the caller gets only the message, with no ErrorCode.
                if (cert == null) throw new Exception("Không tìm thấy chứng thư đã chọn trong kho chứng thư Windows (có thể USB token đã bị rút, hoặc chứng thư đã bị xoá). Hãy cắm lại token, bấm \"Làm mới\" danh sách chứng thư rồi chọn lại.");
                // Invalid base64 makes Convert.FromBase64String throw a FormatException, which the
                // catch below turns into a Status -1 response.
                string result = signer.SignHash(Convert.FromBase64String(request.Data), cert);
                return new SigningResponse()
                {
                    RequestID = request.RequestID,
                    Type = request.Type,
                    Status = 1,
                    Message = "Success",
                    Data = result,
                };
            }
            catch (Exception e)
            {
                LogFactory.Error(e.Message);
                // Error responses leave RequestID and Type at their defaults, so callers can match
                // them only by the call they made.
                return new SigningResponse()
                {
                    Status = -1,
                    Message = e.Message,
                    ErrorCode = CertErrorCode(e),
                };
            }
        }
        public static SigningResponse signCms(SigningRequest request)
        {
            try
            {
                CMSService service = new MiriVo.Pki.cms.CMSService();
                // With no CmsOptions the signature is detached, and Sign then receives null as its
                // options argument.
                bool detached = request.CmsOptions?.Detached ?? true;
                string signatureStr = service.Sign(Convert.FromBase64String(request.Data), request.CertSerial, detached, request.CmsOptions);
                return new SigningResponse()
                {
                    RequestID = request.RequestID,
                    Type = request.Type,
                    Status = 1,
                    Message = "Success",
                    Data = signatureStr,
                };
            }
            catch (Exception e)
            {
                LogFactory.Error(e.Message);
                return new SigningResponse()
                {
                    Status = -1,
                    Message = e.Message,
                    ErrorCode = CertErrorCode(e),
                };
            }
        }
        public static SigningResponse signXml(SigningRequest request)
        {
            try
            {
                XmlService xmlService = new XmlService();
                // XmlOptions is passed unchanged and may be null.
                string result = xmlService.Sign(Convert.FromBase64String(request.Data), request.CertSerial, request.XmlOptions);
                return new SigningResponse()
                {
                    RequestID = request.RequestID,
                    Type = request.Type,
                    Status = 1,
                    Message = "Success",
                    Data = result,
                };
            }
            catch (Exception e)
            {
                LogFactory.Error(e.Message);
                return new SigningResponse()
                {
                    Status = -1,
                    Message = e.Message,
                    ErrorCode = CertErrorCode(e),
                };
            }
        }

        public static SigningResponse signPdf(SigningRequest request)
        {
            try
            {
                PDFSignatureAP ap = MapToSignatureAP(request);
                // The SDK receives the base64 string itself, while MapToSignatureAP has also
                // decoded the same Data into ap.RawData.
                string signedB64 = MiriVo.Pki.pdf.PdfSigningService.signPdf(request.Data!, ap);
                return new SigningResponse()
                {
                    RequestID = request.RequestID,
                    Type = request.Type,
                    Status = 1,
                    Message = "Success",
                    Data = signedB64
                };
            }
            catch (Exception e)
            {
                LogFactory.Error(e.Message);
                return new SigningResponse()
                {
                    Status = -1,
                    Message = e.Message,
                    ErrorCode = CertErrorCode(e),
                };
            }
        }

        /// <summary>
        /// Converts the request's SigOptions payload into the SDK's PDFSignatureAP. Handles
        /// PAdES level, banner type coercion, coordinates, page ranges, and source bytes.
        /// </summary>
        public static PDFSignatureAP MapToSignatureAP(SigningRequest request)
        {
            // Without SigOptions only CertSerial is carried over, so RawData, coordinates and
            // pages keep the SDK defaults; request?.CertSerial keeps a null request from throwing
            // here.
            if (request == null || request.SigOptions == null)
                return new PDFSignatureAP() { CertSerial = request?.CertSerial };

            var opt = request.SigOptions;
            var ap = new PDFSignatureAP();

            // Carry the token serial through so the requested certificate is used.
            ap.CertSerial = request.CertSerial;

            ap.NameFromDigitalCertificate = opt.NameFromDigitalCertificate;
            // A blank DateFormat leaves the PDFSignatureAP default in place instead of overwriting
            // it with an empty value.
            if (!string.IsNullOrWhiteSpace(opt.DateFormat)) ap.DateFormat = opt.DateFormat;
            ap.SigReason = opt.Reason;
            ap.SigLocation = opt.Location;
            ap.CustomText = opt.CustomTextValue;
            ap.FontSize = opt.FontSize;
            ap.FontName = opt.FontName;
            ap.Visible = opt.VisibleSignatureStamp;
            ap.EnableGreenTicked = opt.EnableGreenTicked;
            ap.tsaSet = opt.EnableTimeStamp;
            ap.tsaUrl = opt.TsaUrl;
            ap.tsaUser = opt.TsaUser;
            ap.tsaPass = opt.TsaPass;
            ap.UseSigningDate = opt.ShowTime;
            ap.SigAllPages = opt.IsAllPagesSelected;

            ap.IncludeRevocationStatus = opt.IncludeRevocationStatus;
            // Only a non-blank level replaces the default, and this must happen before
            // EffectivePadesLevel is read on the next statement.
            if (!string.IsNullOrWhiteSpace(opt.PadesLevel)) ap.PadesLevel = MiriVo.Pki.ades.AdesLevels.Parse(opt.PadesLevel);
            // Derive include_revocation_status from the effective PAdES level.
            ap.IncludeRevocationStatus = MiriVo.Pki.ades.AdesLevels.NeedsValidationData(ap.EffectivePadesLevel());
            if (!string.IsNullOrWhiteSpace(opt.Language)) ap.Language = opt.Language;
            // Example: "text_image" becomes "Graphic and Description", and null becomes
            // "Description". Any other value, such as "Graphic", passes through unchanged, so
            // callers may also send the SDK names directly.
            ap.SignStampType = opt.SignStampType switch
            {
                "text" => "Description",
                "image" => "Graphic",
                "text_image" => "Graphic and Description",
                null => "Description",
                _ => opt.SignStampType,
            };
            if (!string.IsNullOrEmpty(opt.SignatureLogo))
            {
                try
                {
                    // A FormatException here is swallowed without logging, and SigImage keeps its
                    // default.
                    ap.SigImage = Convert.FromBase64String(opt.SignatureLogo);
                }
                catch
                {
                    // Preserve signing even if the caller handed us a non-base64 value.
                }
            }

            // SigLocation arrives as "x1,y1,x2,y2"; the SDK wants (x, y, width, height).
            if (!string.IsNullOrEmpty(opt.SigLocation))
            {
                // Example: "100,200,300,260" gives SigX 100, SigY 200, SigW 200 and SigH 60. If
                // the count is not four or any part fails to parse, the whole value is ignored and
                // the coordinate, position and page fields stay untouched. InvariantCulture means
                // a dot is always the decimal separator, whatever the machine locale.
                string[] parts = opt.SigLocation.Split(',');
                if (parts.Length == 4
                    && float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x1)
                    && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y1)
                    && float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x2)
                    && float.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y2))
                {
                    ap.SigX = x1;
                    ap.SigY = y1;
                    ap.SigW = x2 - x1;
                    ap.SigH = y2 - y1;
                    ap.UseCoordinate = true;
                    ap.UsePosition = false;
                    // SigPage 0 or below falls back to page 1; Page is set only when valid
                    // coordinates were parsed.
                    ap.Page = opt.SigPage > 0 ? opt.SigPage : 1;
                }
            }

            if (!string.IsNullOrEmpty(opt.PageRange))
            {
                try
                {
                    LogFactory.Info("Parsing page range: " + opt.PageRange);
                    // Example: "1, 3,5" yields [1, 3, 5], since each entry is trimmed. An entry
                    // that is not a number, such as "2-4" or the empty one in "1,,2", is logged and
                    // fails the request, so no document is signed on a partial page list.
                    string[] splitPages = opt.PageRange.Split(",");
                    ap.listPages = new List<int>();
                    foreach (int item in splitPages.Select(p => int.Parse(p.Trim())))
                    {
                        ap.listPages.Add(item);
                    }
                }
                catch (Exception)
                {
                    LogFactory.Error("Invalid page range format: " + opt.PageRange);
                    throw new ArgumentException("Invalid page range format: " + opt.PageRange);
                }
            }

            // Unlike the logo, invalid base64 here throws out of this method and into signPdf's
            // catch.
            if (!string.IsNullOrEmpty(request.Data))
                ap.RawData = Convert.FromBase64String(request.Data);

            return ap;
        }

        /// <summary>
        /// Signs an arbitrary text payload as CMS. Detached by default when the
        /// caller sends no CmsOptions.
        /// </summary>
        public static SigningResponse signText(SigningRequest request)
        {
            try
            {
                // Data is the text already encoded as base64; the decoded bytes are signed as they
                // are, and no text encoding is applied here.
                byte[] textBytes = Convert.FromBase64String(request.Data);
                CMSService cmsService = new CMSService();
                // Default to detached when no CMS options are given.
                CmsOptions cmsOptions = request.CmsOptions ?? new CmsOptions { Detached = true };
                var certId = request.CertSerial;
                // certId is the serial from the request; the CMS service resolves the certificate
                // itself.
                string signatureStr = cmsService.Sign(textBytes, certId, cmsOptions.Detached, cmsOptions);
                return new SigningResponse()
                {
                    RequestID = request.RequestID,
                    Type = request.Type,
                    Status = 1,
                    Message = "Ký text thành công",
                    Data = signatureStr,
                };
            }
            catch (Exception e)
            {
                LogFactory.Error(e.Message);
                return new SigningResponse()
                {
                    Status = -1,
                    Message = e.Message,
                    ErrorCode = CertErrorCode(e),
                };
            }
        }

        /// <summary>
        /// Verifies the signatures in a PDF and returns per-signer details.
        /// </summary>
        public static VerifyResponse verifyPdf(string base64Data)
        {
            try
            {
                // validateCertificateChain is true so that Signers carry the chain checks for MapVerifyResult to
                // copy.
                var result = VerifyService.VerifyPdf(base64Data, validateCertificateChain: true);
                return MapVerifyResult(result, "pdf");
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex.Message);
                // Verify failures use Status 0, not the -1 of signing failures; DocType, TotalSigs
                // and Signers stay unset.
                return new VerifyResponse { Status = 0, Message = ex.Message };
            }
        }

        /// <summary>
        /// Verifies the signatures embedded in an XML document.
        /// </summary>
        public static VerifyResponse verifyXml(string base64Data)
        {
            try
            {
                var result = VerifyService.VerifyXml(base64Data, validateCertificateChain: true);
                return MapVerifyResult(result, "xml");
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex.Message);
                return new VerifyResponse { Status = 0, Message = ex.Message };
            }
        }

        /// <summary>
        /// Verifies a CMS / PKCS#7 blob.
        /// </summary>
        public static VerifyResponse verifyCms(string base64Data)
        {
            try
            {
                var result = VerifyService.VerifyCms(base64Data, validateCertificateChain: true);
                return MapVerifyResult(result, "cms");
            }
            catch (Exception ex)
            {
                LogFactory.Error(ex.Message);
                return new VerifyResponse { Status = 0, Message = ex.Message };
            }
        }

        /// <summary>
        /// Status is 0 only when Success is false; any other value, including null if the type
        /// allows it, gives 1. TotalSigs is the signer count, and each signer's fields are copied
        /// one to one. A null Signers list would throw, and the calling verify method's catch would
        /// handle it.
        /// </summary>
        private static VerifyResponse MapVerifyResult(MiriVo.Pki.DocVerifyResult result, string docType)
        {
            return new VerifyResponse
            {
                Status = result.Success != false ? 1 : 0,
                DocType = docType,
                TotalSigs = result.Signers.Count,
                Message = result.Message,
                Signers = result.Signers.Select(s => new VerifySignerInfo
                {
                    Name = s.Name,
                    Issuer = s.Issuer,
                    Serial = s.Serial,
                    SignedAt = s.SignedAt,
                    Reason = s.Reason,
                    Location = s.Location,
                    IntegrityOk = s.IntegrityOk,
                    CertValid = s.CertValid,
                    CertExpired = s.CertExpired,
                    FieldName = s.FieldName,
                }).ToList(),
            };
        }
    }
}
