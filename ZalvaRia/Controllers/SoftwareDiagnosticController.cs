/*
 * Serves software inventory, configured profiles and Windows signing certificates straight from
 * two injected services, and runs a diagnostic check on request. The three GET actions turn any
 * exception into a logged HTTP 500 whose body carries the message in an `error` field. The POST
 * check answers with status 200 even when it fails, putting the error into a SoftwareCheckResponse
 * so the caller always reads the same shape.
 */
using ZalvaRia.Models;
using ZalvaRia.Services;
using MiriVo.Pki;
using Microsoft.AspNetCore.Mvc;

namespace ZalvaRia.Controllers;

/// <summary>
/// API chẩn đoán phần mềm ký số + CKS.
/// </summary>
[ApiController]
public class SoftwareDiagnosticController : ControllerBase
{
    private readonly SoftwareInventoryService _inventory;
    private readonly SoftwareDiagnosticService _diagnostic;

    /// <summary>
    /// Both services come from dependency injection and are kept for the controller's lifetime; no
    /// action creates its own instance.
    /// </summary>
    public SoftwareDiagnosticController(SoftwareInventoryService inventory, SoftwareDiagnosticService diagnostic)
    {
        _inventory = inventory;
        _diagnostic = diagnostic;
    }

    /// <summary>GET /diagnostics/software — list tất cả phần mềm đã cài (raw inventory).</summary>
    [HttpGet]
    [Route("diagnostics/software")]
    public IActionResult ListSoftware([FromQuery] bool refresh = false)
    {
        try
        {
            // `refresh` defaults to false when the query string omits it and is passed on
            // unchanged; what it changes is up to GetInstalled.
            return Ok(_inventory.GetInstalled(refresh));
        }
        catch (Exception e)
        {
            LogFactory.Error(e.Message);
            return StatusCode(500, new { error = e.Message });
        }
    }

    /// <summary>GET /diagnostics/software-profiles — list profile đã cấu hình.</summary>
    [HttpGet]
    [Route("diagnostics/software-profiles")]
    public IActionResult ListProfiles()
    {
        try
        {
            return Ok(_diagnostic.GetProfiles());
        }
        catch (Exception e)
        {
            LogFactory.Error(e.Message);
            return StatusCode(500, new { error = e.Message });
        }
    }

    /// <summary>GET /diagnostics/signing-certs — chứng thư số hiện có trên Windows.</summary>
    [HttpGet]
    [Route("diagnostics/signing-certs")]
    public IActionResult ListSigningCerts()
    {
        try
        {
            return Ok(_diagnostic.ListSigningCerts());
        }
        catch (Exception e)
        {
            LogFactory.Error(e.Message);
            return StatusCode(500, new { error = e.Message });
        }
    }

    /// <summary>POST /diagnostics/software-check — chạy chẩn đoán.</summary>
    [HttpPost]
    [Route("diagnostics/software-check")]
    public async Task<IActionResult> Run([FromBody] SoftwareCheckRequest? req)
    {
        try
        {
            // A missing or JSON-null body binds to null and is swapped for a default request, so
            // RunAsync never receives null.
            var result = await _diagnostic.RunAsync(req ?? new SoftwareCheckRequest());
            return Ok(result);
        }
        catch (Exception e)
        {
            // Logs the full exception text including the stack trace, where the GET actions log
            // only the message.
            LogFactory.Error(e.ToString());
            // The failure response echoes the requested ProfileId, or "" when the request or its
            // id is null, and stamps local time in round-trip ISO 8601 form ("o").
            return Ok(new SoftwareCheckResponse
            {
                ProfileId = req?.ProfileId ?? "",
                Error = e.Message,
                CheckedAt = DateTime.Now.ToString("o"),
            });
        }
    }
}
