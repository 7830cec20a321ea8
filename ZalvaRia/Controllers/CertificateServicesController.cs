using System.Security.Cryptography.X509Certificates;
using MiriVo.Pki;
using ZalvaRia.Filters;
using ZalvaRia.Models;
using ZalvaRia.Services;
using Microsoft.AspNetCore.Mvc;

namespace ZalvaRia.Controllers;

/// <summary>
/// Cảnh báo hết hạn chứng thư (AlertConfigService), sửa chain chứng thư (ChainFixService) và đổi thư mục ký tự động (FileWatcherService).
/// </summary>
[ApiController]
public class CertificateServicesController : ControllerBase
{
    private readonly AlertConfigService _alerts;
    private readonly ChainFixService _chainFix;
    private readonly FileWatcherService _watcher;

    public CertificateServicesController(AlertConfigService alerts, ChainFixService chainFix, FileWatcherService watcher)
    {
        _alerts = alerts;
        _chainFix = chainFix;
        _watcher = watcher;
    }

    /// <summary>GET /diagnostics/alert-config — cấu hình cảnh báo đã lưu.</summary>
    [HttpGet]
    [Route("diagnostics/alert-config")]
    public IActionResult LoadAlertConfig() => Ok(_alerts.LoadConfig());

    /// <summary>POST /diagnostics/alert-config — lưu cấu hình cảnh báo.</summary>
    [HttpPost]
    [Route("diagnostics/alert-config")]
    public IActionResult SaveAlertConfig([FromBody] AlertConfig? config)
    {
        if (config == null)
            return BadRequest(new { status = 0, message = "Thiếu cấu hình cảnh báo." });
        return Ok(new { status = 1, path = _alerts.SaveConfig(config) });
    }

    /// <summary>GET /diagnostics/alert-config/new-certs — chứng thư trong kho chưa có trong cấu hình cảnh báo.</summary>
    [HttpGet]
    [Route("diagnostics/alert-config/new-certs")]
    public IActionResult ScanNewCerts() => Ok(_alerts.ScanNewCerts(_alerts.LoadConfig().Certs.Select(c => c.Serial)));

    /// <summary>POST /diagnostics/chain-fix/{thumbprint} — tải và cài chứng thư CA còn thiếu của chứng thư trong kho.</summary>
    [HttpPost]
    [Route("diagnostics/chain-fix/{thumbprint}")]
    public async Task<IActionResult> FixChain(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var cert = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).FirstOrDefault();
        if (cert == null)
            return NotFound(new { status = 0, message = "Không tìm thấy chứng thư trong kho." });
        return Ok(await _chainFix.FixChainAsync(cert));
    }

    /// <summary>POST /diagnostics/watch-path — đổi thư mục mà dịch vụ theo dõi để ký tự động.</summary>
    [HttpPost]
    [Route("diagnostics/watch-path")]
    public IActionResult UpdateWatchPath([FromBody] WatchPathRequest? request)
    {
        if (string.IsNullOrWhiteSpace(request?.Path))
            return BadRequest(new { status = 0, message = "Thiếu đường dẫn thư mục." });
        _watcher.UpdatePath(request.Path);
        return Ok(new { status = 1, path = request.Path });
    }

    public sealed class WatchPathRequest
    {
        public string? Path { get; set; }
    }
}

/// <summary>
/// POST /api/v2/verify-doc và /api/v2/verify-cert-detail — báo cáo kiểm tra chi tiết (VerifyDocService).
/// </summary>
[ApiController]
[Route("api/v2")]
[TypeFilter(typeof(InternalApiKeyFilter))]
public sealed class VerifyDocController : ControllerBase
{
    [HttpPost("verify-doc")]
    [Consumes("multipart/form-data")]
    public async Task<ActionResult<DocVerifyReport>> VerifyDoc(IFormFile? file, [FromForm] string? docType)
    {
        if (file == null || file.Length == 0)
            return Ok(new DocVerifyReport { Status = 0, Message = "Không có file để kiểm tra.", DocType = docType });
        return Ok(VerifyDocService.VerifyDocDetailed(await ToolsController.ReadAllBytesAsync(file, HttpContext.RequestAborted), docType ?? "pdf", file.FileName));
    }

    [HttpPost("verify-cert-detail")]
    [Consumes("multipart/form-data")]
    public async Task<ActionResult<CertVerifyReport>> VerifyCertDetail(IFormFile? file, [FromForm] string? method)
    {
        if (file == null || file.Length == 0)
            return Ok(new CertVerifyReport { Status = 0, Message = "Không có file để kiểm tra." });
        return Ok(await VerifyDocService.VerifyCertDetailedAsync(await ToolsController.ReadAllBytesAsync(file, HttpContext.RequestAborted), method ?? "both"));
    }
}
