/*
 * Lists signing certificates by merging the Windows store list with the token list from
 * IsolatedTokenProbe. Store entries come first, and a token certificate is added only when its
 * serial is not already present. Get re-runs the full listing and picks one entry by serial.
 */
using MiriVo.Pki;
using ZalvaRia.Models;
using ZalvaRia.Services;
using Microsoft.AspNetCore.Mvc;

namespace ZalvaRia.Controllers;

/// <summary>
/// GET /certificates — chứng thư ký số trong kho Windows/người dùng và trên token; GET /certificates/{serial} — một chứng thư.
/// </summary>
[ApiController]
public class CertificatesController : ControllerBase
{
    [HttpGet]
    [Route("certificates")]
    public async Task<IActionResult> List()
    {
        return Ok(await ListCertificatesAsync());
    }

    [HttpGet]
    [Route("certificates/{serial}")]
    public async Task<IActionResult> Get(string serial)
    {
        // The serial comparison ignores case, so "0a1b" finds "0A1B". Every call queries both the
        // store and the token again.
        var cert = (await ListCertificatesAsync())
            .FirstOrDefault(c => string.Equals(c.serialNumber, serial, StringComparison.OrdinalIgnoreCase));
        if (cert == null)
            return NotFound(new { status = 0, message = "Không tìm thấy chứng thư có số hiệu " + serial + "." });
        return Ok(cert);
    }

    private static async Task<List<CertificateInfo>> ListCertificatesAsync()
    {
        var list = await IsolatedTokenProbe.GetStoreCertsAsync();
        foreach (var tokenCert in CertUtils.ConvertFromP11Cert(await IsolatedTokenProbe.GetCertsSharedAsync()))
        {
            // This check is an exact, case-sensitive match. A store entry takes precedence over a
            // token entry with the same serial.
            if (!list.Any(c => c.serialNumber == tokenCert.serialNumber))
                list.Add(tokenCert);
        }
        return list;
    }
}
