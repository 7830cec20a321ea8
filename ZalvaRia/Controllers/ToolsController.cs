/*
 * Certificate and signature tools under api/v2, all behind InternalApiKeyFilter. Each upload
 * action reads one multipart file into memory and passes the bytes and file name to a static
 * ValidationV2Service method: full certificate validation, OCSP-only, CRL-only, embedded-timestamp
 * inspection, or a two-file comparison. A missing or zero-length upload never reaches the service.
 * It gets a response of the action's own declared type with an explanatory state or warning
 * instead of an HTTP error. The request's cancellation token flows into both the read and the
 * service call, except for the comparison, which is synchronous.
 */
using ZalvaRia.Filters;
using ZalvaRia.Models;
using ZalvaRia.Services;
using Microsoft.AspNetCore.Mvc;

namespace ZalvaRia.Controllers;

[ApiController]
[Route("api/v2")]
[TypeFilter(typeof(InternalApiKeyFilter))]
public sealed class ToolsController : ControllerBase
{
    /// <summary>
    /// 25 × 1024 × 1024 = 26,214,400 bytes. The `L` suffixes keep the product in 64-bit. It must be
    /// a constant because attributes below take it as an argument.
    /// </summary>
    private const long MaxUploadBytes = 25L * 1024L * 1024L;

    [HttpPost("verify-cert")]
    [Consumes("multipart/form-data")]
    [RequestSizeLimit(MaxUploadBytes)]
    [ProducesResponseType(typeof(ValidationV2Response), 200)]
    public async Task<ActionResult<ValidationV2Response>> VerifyCert(IFormFile? file, CancellationToken cancellationToken)
    {
        // Null means the form had no part bound to `file`; a zero length means an empty part.
        // Either one yields MALFORMED_FILE / EMPTY_FILE without reading anything.
        if (file == null || file.Length == 0)
        {
            return Ok(new ValidationV2Response
            {
                Overall = new ValidationConclusion
                {
                    State = ValidationStates.MalformedFile,
                    ReasonCode = "EMPTY_FILE",
                    Headline = "Không có file để kiểm tra",
                    Summary = "Hãy chọn một chứng thư X.509 (DER/PEM/P7B).",
                }
            });
        }

        // The whole upload is buffered before validation, so memory use per request grows with
        // file size up to the size limit.
        var bytes = await ReadAllBytesAsync(file, cancellationToken);
        var response = await ValidationV2Service.ValidateCertificateFileAsync(bytes, file.FileName, cancellationToken);
        return Ok(response);
    }

    [HttpPost("check-ocsp")]
    [Consumes("multipart/form-data")]
    [RequestSizeLimit(MaxUploadBytes)]
    [ProducesResponseType(typeof(RevocationCheckResponse), 200)]
    public async Task<ActionResult<RevocationCheckResponse>> CheckOcsp(IFormFile? file, CancellationToken cancellationToken)
    {
        // Unlike verify-cert, the empty case returns a RevocationCheckResponse carrying a warning
        // rather than an Overall state, because that is this action's response type.
        if (file == null || file.Length == 0)
            return Ok(EmptyRevocationResponse(file));

        var bytes = await ReadAllBytesAsync(file, cancellationToken);
        var response = await ValidationV2Service.CheckOcspOnlyAsync(bytes, file.FileName, cancellationToken);
        return Ok(response);
    }

    [HttpPost("check-crl")]
    [Consumes("multipart/form-data")]
    [RequestSizeLimit(MaxUploadBytes)]
    [ProducesResponseType(typeof(RevocationCheckResponse), 200)]
    public async Task<ActionResult<RevocationCheckResponse>> CheckCrl(IFormFile? file, CancellationToken cancellationToken)
    {
        if (file == null || file.Length == 0)
            return Ok(EmptyRevocationResponse(file));

        var bytes = await ReadAllBytesAsync(file, cancellationToken);
        var response = await ValidationV2Service.CheckCrlOnlyAsync(bytes, file.FileName, cancellationToken);
        return Ok(response);
    }

    [HttpPost("inspect-timestamp")]
    [Consumes("multipart/form-data")]
    [RequestSizeLimit(MaxUploadBytes)]
    [ProducesResponseType(typeof(ValidationV2Response), 200)]
    public async Task<ActionResult<ValidationV2Response>> InspectTimestamp(IFormFile? file, CancellationToken cancellationToken)
    {
        // Same empty-file answer as verify-cert, but the summary asks for a signed PDF with an
        // embedded timestamp instead of a certificate.
        if (file == null || file.Length == 0)
        {
            return Ok(new ValidationV2Response
            {
                Overall = new ValidationConclusion
                {
                    State = ValidationStates.MalformedFile,
                    ReasonCode = "EMPTY_FILE",
                    Headline = "Không có file để kiểm tra",
                    Summary = "Hãy chọn một PDF đã ký có timestamp nhúng.",
                }
            });
        }

        var bytes = await ReadAllBytesAsync(file, cancellationToken);
        var response = await ValidationV2Service.InspectTimestampAsync(bytes, file.FileName, cancellationToken);
        return Ok(response);
    }

    [HttpPost("compare-certs")]
    [Consumes("multipart/form-data")]
    [RequestSizeLimit(MaxUploadBytes)]
    [ProducesResponseType(typeof(CertificateCompareResponse), 200)]
    public async Task<ActionResult<CertificateCompareResponse>> CompareCerts(IFormFile? fileA, IFormFile? fileB, CancellationToken cancellationToken)
    {
        // The two files are checked separately so that both warnings are added when both are
        // missing; with only A missing the response holds just the "file A" warning.
        var response = new CertificateCompareResponse();
        if (fileA == null || fileA.Length == 0)
            response.Warnings.Add("Thiếu file A.");
        if (fileB == null || fileB.Length == 0)
            response.Warnings.Add("Thiếu file B.");
        // Returns the warnings-only response if either file is absent, so the comparison only ever
        // runs with two non-empty inputs.
        if (fileA == null || fileA.Length == 0 || fileB == null || fileB.Length == 0)
            return Ok(response);

        var bytesA = await ReadAllBytesAsync(fileA, cancellationToken);
        var bytesB = await ReadAllBytesAsync(fileB, cancellationToken);
        // CompareCertificates takes no cancellation token; only the two reads above can be
        // cancelled.
        return Ok(ValidationV2Service.CompareCertificates(bytesA, fileA.FileName, bytesB, fileB.FileName));
    }

    /// <summary>
    /// Records whatever is known about the empty upload. For a null file, FileName is null and Size
    /// falls back to 0. For an empty part, the name is kept and the size is 0.
    /// </summary>
    private static RevocationCheckResponse EmptyRevocationResponse(IFormFile? file)
    {
        var response = new RevocationCheckResponse
        {
            Document = new ValidationDocumentInfo
            {
                FileName = file?.FileName,
                Size = file?.Length ?? 0
            }
        };
        response.Warnings.Add("Không có file để kiểm tra. Hãy chọn một chứng thư X.509 (DER/PEM/P7B).");
        return response;
    }

    [HttpGet("trust-store")]
    [ProducesResponseType(typeof(TrustStoreResponse), 200)]
    public ActionResult<TrustStoreResponse> TrustStore()
    {
        // No input and no cancellation token; the service's trust-store listing is returned as is.
        return Ok(ValidationV2Service.ListTrustStore());
    }

    /// <summary>
    /// MemoryStream.ToArray returns a new array of exactly the copied length. The token lets a
    /// client disconnect stop a large copy partway.
    /// </summary>
    internal static async Task<byte[]> ReadAllBytesAsync(IFormFile file, CancellationToken cancellationToken)
    {
        await using var ms = new MemoryStream();
        await file.CopyToAsync(ms, cancellationToken);
        return ms.ToArray();
    }
}
