using System.Security.Cryptography.X509Certificates;
using MiriVo.Pki;
using ZalvaRia.Filters;
using ZalvaRia.Models;
using ZalvaRia.Services;
using Microsoft.AspNetCore.Mvc;

namespace ZalvaRia.Controllers;

/// <summary>
/// API chẩn đoán token USB ký số: dò thư viện PKCS#11, đếm slot, đối chiếu chứng thư công khai ↔ objects trên thẻ.
/// </summary>
[ApiController]
[TypeFilter(typeof(InternalApiKeyFilter))]
public class TokenDiagnosticController : ControllerBase
{
    private readonly TokenDiagnosticService _service;

    public TokenDiagnosticController(TokenDiagnosticService service)
    {
        _service = service;
    }

    /// <summary>GET /diagnostics/tokens — dò thư viện + slot + chứng thư.</summary>
    [HttpGet]
    [Route("diagnostics/tokens")]
    public async Task<IActionResult> ScanTokens()
    {
        try
        {
            var result = await _service.ScanTokensAsync();
            return Ok(result);
        }
        catch (Exception e)
        {
            LogFactory.Error(e.Message);
            return Ok(new TokenScanResponse { ReaderError = e.Message });
        }
    }

    /// <summary>POST /diagnostics/tokens/{serial}/objects/private — dump chứng thư + khóa bí mật (login user PIN).</summary>
    [HttpPost]
    [Route("diagnostics/tokens/{serial}/objects/private")]
    public IActionResult ListPrivateObjects(string serial, [FromBody] PrivateObjectsRequest req)
    {
        try
        {
            return Ok(_service.ListPrivateObjects(serial, req.DllName, req.Pin));
        }
        catch (Exception e)
        {
            LogFactory.Error(e.Message);
            return Ok(new ObjectsResponse { Error = e.Message });
        }
    }

    /// <summary>POST /diagnostics/tokens/{serial}/pin/change — đổi User pin (login với OldPin trước).</summary>
    [HttpPost]
    [Route("diagnostics/tokens/{serial}/pin/change")]
    public IActionResult ChangePin(string serial, [FromBody] ChangePinRequest req)
    {
        try
        {
            return Ok(_service.ChangePin(serial, req.DllName, req.OldPin, req.NewPin));
        }
        catch (Exception e)
        {
            LogFactory.Error(e.Message);
            return Ok(PinOpResult.Fail(e.Message));
        }
    }

    /// <summary>POST /diagnostics/tokens/{serial}/pin/unlock — mở khóa PIN bằng SO PIN, đặt User PIN mới.</summary>
    [HttpPost]
    [Route("diagnostics/tokens/{serial}/pin/unlock")]
    public IActionResult UnlockPin(string serial, [FromBody] UnlockPinRequest req)
    {
        try
        {
            return Ok(_service.UnlockPin(serial, req.DllName, req.SoPin, req.NewUserPin));
        }
        catch (Exception e)
        {
            LogFactory.Error(e.Message);
            return Ok(PinOpResult.Fail(e.Message));
        }
    }

    /// <summary>
    /// GET /diagnostics/token-store — chứng thư của USB token trong kho Windows, kèm chứng thư mồ côi.
    /// </summary>
    [HttpGet]
    [Route("diagnostics/token-store")]
    public async Task<IActionResult> TokenStore()
    {
        if (!Utils.isWindows())
            return Ok(new { status = 0, message = "Chỉ hỗ trợ trên Windows." });

        var (disc, error) = await IsolatedTokenProbe.DiscoverTokenStoreAsync();
        if (disc == null)
            return Ok(new { status = 0, message = "Không đọc được USB token qua driver Windows: " + error });
        return Ok(new { status = 1, data = disc });
    }

    /// <summary>
    /// POST /diagnostics/token-store/{thumbprint}/install — cài chứng thư của USB token vào kho Windows.
    /// </summary>
    [HttpPost]
    [Route("diagnostics/token-store/{thumbprint}/install")]
    public async Task<IActionResult> InstallTokenCert(string thumbprint)
    {
        if (!Utils.isWindows())
            return Ok(new { status = 0, message = "Chỉ hỗ trợ trên Windows." });

        var (result, error) = await IsolatedTokenProbe.InstallTokenCertAsync(thumbprint);
        if (result == null)
            return Ok(new { status = 0, message = error });
        return Ok(new
        {
            status = result.Status == "installed" ? 1 : 0,
            message = result.Error,
            data = result
        });
    }

    /// <summary>
    /// DELETE /diagnostics/token-store/{thumbprint} — GỠ chứng thư của USB token khỏi CurrentUser\My. Chỉ gỡ khi
    /// token đó KHÔNG cắm vào (là chứng thư mồ côi); token đang cắm thì từ chối
    /// để phần mềm ký còn dùng khóa được.
    /// </summary>
    [HttpDelete]
    [Route("diagnostics/token-store/{thumbprint}")]
    public async Task<IActionResult> RemoveOrphan(string thumbprint)
    {
        if (!Utils.isWindows())
            return Ok(new { status = 0, message = "Chỉ hỗ trợ trên Windows." });

        var (disc, error) = await IsolatedTokenProbe.DiscoverTokenStoreAsync();
        if (disc == null)
            return Ok(new { status = 0, message = "Không đọc được USB token qua driver Windows: " + error });

        if (!disc.Orphans.Exists(o => string.Equals(o.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)))
            return Ok(new { status = 0, message = "Chỉ gỡ được chứng thư của USB token đang không cắm vào máy." });

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        foreach (var cert in found)
            store.Remove(cert);
        LogFactory.Info("Removed orphaned token certificate " + thumbprint + " from CurrentUser\\My");

        return Ok(new
        {
            status = found.Count > 0 ? 1 : 0,
            message = found.Count > 0 ? null : "Không tìm thấy chứng thư trong kho Windows."
        });
    }

    /// <summary>GET /diagnostics/tokens/{serial}/objects/public — list cert + key metadata, không cần PIN.</summary>
    [HttpGet]
    [Route("diagnostics/tokens/{serial}/objects/public")]
    public IActionResult ListPublicObjects(string serial, [FromQuery] string dllName)
    {
        try
        {
            return Ok(_service.ListPublicObjects(serial, dllName));
        }
        catch (Exception e)
        {
            LogFactory.Error(e.Message);
            return Ok(new ObjectsResponse { Error = e.Message });
        }
    }
}
