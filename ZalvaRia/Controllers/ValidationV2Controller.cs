/*
 * Validates an uploaded signed PDF or X.509 certificate, and renders a PDF report from a result
 * JSON the client posts back. Verify rejects empty and oversized files itself, then runs the
 * service under a 20-second deadline linked to client disconnect. Every outcome, including timeout
 * and unexpected exceptions, returns status 200 with a ValidationV2Response whose Overall.State
 * comes from ValidationStates.
 */
using ZalvaRia.Filters;
using ZalvaRia.Models;
using ZalvaRia.Services;
using Microsoft.AspNetCore.Mvc;

namespace ZalvaRia.Controllers;

[ApiController]
[Route("api/v2")]
[TypeFilter(typeof(InternalApiKeyFilter))]
public sealed class ValidationV2Controller : ControllerBase
{
    private const long MaxUploadBytes = 25L * 1024L * 1024L;

    [HttpPost("verify")]
    [Consumes("multipart/form-data")]
    [RequestSizeLimit(MaxUploadBytes)]
    [ProducesResponseType(typeof(ValidationV2Response), 200)]
    public async Task<ActionResult<ValidationV2Response>> Verify(IFormFile? file)
    {
        if (file == null || file.Length == 0)
        {
            return Ok(new ValidationV2Response
            {
                Overall = new ValidationConclusion
                {
                    State = ValidationStates.MalformedFile,
                    ReasonCode = "EMPTY_FILE",
                    Headline = "Không có file để kiểm tra",
                    Summary = "Hãy chọn một PDF đã ký hoặc chứng thư X.509.",
                }
            });
        }
        // Gives the caller a structured FILE_TOO_LARGE result. The summary divides the limit down:
        // 26,214,400 / 1024 / 1024 = 25, so it reads "tối đa 25 MB".
        if (file.Length > MaxUploadBytes)
        {
            return Ok(new ValidationV2Response
            {
                Document = new ValidationDocumentInfo { FileName = file.FileName, Size = file.Length },
                Overall = new ValidationConclusion
                {
                    State = ValidationStates.ValidationError,
                    ReasonCode = "FILE_TOO_LARGE",
                    Headline = "Tệp vượt quá dung lượng cho phép",
                    Summary = $"Chỉ kiểm tra được tệp tối đa {MaxUploadBytes / 1024 / 1024} MB.",
                }
            });
        }

        // Deadline toàn cục 20s.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The linked token fires when either the client aborts or the 20-second timer expires; the
        // copy and the validation both observe it.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(HttpContext.RequestAborted, timeoutCts.Token);
        // The copy sits inside the try so that a cancellation while reading is also caught. For
        // any other exception, only the first line of its message, trimmed, is put into the
        // Summary.
        try
        {
            await using var ms = new MemoryStream();
            await file.CopyToAsync(ms, linkedCts.Token);
            var response = await ValidationV2Service.ValidateAsync(ms.ToArray(), file.FileName, linkedCts.Token);
            return Ok(response);
        }
        catch (OperationCanceledException)
        {
            // Both cancellation sources, client abort and deadline, end here and are both reported
            // as VALIDATION_TIMEOUT; the code does not tell them apart.
            return Ok(new ValidationV2Response
            {
                Overall = new ValidationConclusion
                {
                    State = ValidationStates.ValidationError,
                    ReasonCode = "VALIDATION_TIMEOUT",
                    Headline = "Quá trình kiểm tra bị gián đoạn",
                    Summary = "Việc kiểm tra bị hủy hoặc chạy quá thời gian cho phép (thường do máy chủ kiểm tra thu hồi OCSP/CRL phản hồi chậm). Hãy thử lại sau.",
                }
            });
        }
        catch (Exception e)
        {
            // Lưới an toàn cuối cùng.
            return Ok(new ValidationV2Response
            {
                Overall = new ValidationConclusion
                {
                    State = ValidationStates.ValidationError,
                    ReasonCode = "SYSTEM_ERROR",
                    Headline = "Không thể hoàn tất kiểm tra",
                    Summary = e.Message.Split('\n')[0].Trim(),
                }
            });
        }
    }

    /// <summary>Tạo báo cáo PDF — nhận kết quả JSON (đã kiểm tra) và trả PDF, không tải lại tệp gốc.</summary>
    [HttpPost("report/pdf")]
    [ProducesResponseType(typeof(FileContentResult), 200)]
    public IActionResult RenderReportPdf([FromBody] ValidationV2Response report)
    {
        // The PDF is built only from the posted result; no file is uploaded or validated again.
        byte[] bytes = PdfReportService.Render(report);
        // ReportId is concatenated into the download name. For example, "abc" gives
        // "mirivo-verify-abc.pdf", and a null id gives "mirivo-verify-.pdf".
        return File(bytes, "application/pdf", "mirivo-verify-" + report.ReportId + ".pdf");
    }
}
