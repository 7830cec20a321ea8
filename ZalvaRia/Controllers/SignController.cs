/*
 * Dispatches POST "/" to a SigningService method chosen by the request's Type. healCheck answers
 * without touching signing. SigningApiAvailabilityFilter applies to both actions, and unknown or
 * missing Types come back as 400 with Status -1.
 */
using MiriVo.Pki;
using ZalvaRia.Filters;
using ZalvaRia.Models;
using ZalvaRia.Services;
using Microsoft.AspNetCore.Mvc;

namespace ZalvaRia.Controllers;

/// <summary>
/// POST / — ký/kiểm tra theo Type của yêu cầu (SigningService); healCheck luôn trả lời để biết dịch vụ còn chạy.
/// </summary>
[ApiController]
[TypeFilter(typeof(SigningApiAvailabilityFilter))]
public class SignController : ControllerBase
{
    [HttpGet]
    [Route("healCheck")]
    public IActionResult healCheck()
    {
        // This is a constant reply, so success shows only that the process answers, not that
        // signing works.
        return Ok(new { status = 1, message = "OK" });
    }

    [HttpPost]
    [Route("")]
    public IActionResult Sign([FromBody] SigningRequest? request)
    {
        // A null body or blank Type gives 400. RequestID is echoed only when a body arrived.
        if (request == null || string.IsNullOrWhiteSpace(request.Type))
            return BadRequest(new SigningResponse { RequestID = request?.RequestID, Status = -1, Message = "Thiếu Type của yêu cầu." });

        // Type is lowercased first, so "SignPdf" and "SIGNPDF" both match, and "singhash" is
        // accepted alongside "signhash". The verify types pass only Data, and ignore CertSerial
        // and the options.
        object result = request.Type.ToLowerInvariant() switch
        {
            "signhash" or "singhash" => SigningService.signHash(request),
            "signcms" => SigningService.signCms(request),
            "signxml" => SigningService.signXml(request),
            "signpdf" => SigningService.signPdf(request),
            "signtext" => SigningService.signText(request),
            "verifypdf" => SigningService.verifyPdf(request.Data),
            "verifyxml" => SigningService.verifyXml(request.Data),
            "verifycms" => SigningService.verifyCms(request.Data),
            _ => null!,
        };
        // The null default arm marks an unsupported Type. A SigningService method that returns
        // null would also end here as a 400.
        if (result == null)
            return BadRequest(new SigningResponse { RequestID = request.RequestID, Type = request.Type, Status = -1, Message = "Type không được hỗ trợ: " + request.Type });
        return Ok(result);
    }
}
