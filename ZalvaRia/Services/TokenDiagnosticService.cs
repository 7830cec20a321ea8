/*
 * Wraps token diagnostics behind string-based calls. Each list or PIN operation builds a TkInfo
 * from a serial and library name, turns PIN strings into read-only SecureStrings and hands both to
 * one shared TokenHandle. Scanning goes through IsolatedTokenProbe instead.
 */
using System.Security;
using MiriVo.Pki;
using ZalvaRia.Models;

namespace ZalvaRia.Services;

public class TokenDiagnosticService
{
    /// <summary>
    /// One TokenHandle instance serves every list and PIN call on this service.
    /// </summary>
    private readonly TokenHandle _tokenHandle = new();

    public Task<TokenScanResponse> ScanTokensAsync()
    {
        return IsolatedTokenProbe.ScanAsync();
    }

    /// <summary>
    /// Builds the descriptor straight from the caller's values, with no lookup or check against
    /// scanned tokens.
    /// </summary>
    private TkInfo ResolveToken(string serial, string dllName)
    {
        return new TkInfo
        {
            DllName = dllName,
            SerialNumber = serial
        };
    }

    public ObjectsResponse ListPublicObjects(string serial, string dllName)
    {
        var tk = ResolveToken(serial, dllName);
        var objects = _tokenHandle.ListPublicObjects(tk);
        return new ObjectsResponse { Objects = objects };
    }

    public ObjectsResponse ListPrivateObjects(string serial, string dllName, string pin)
    {
        var tk = ResolveToken(serial, dllName);
        // The using declaration disposes the SecureString when the method exits, including on an
        // exception.
        using var securePin = ToSecureString(pin);
        var objects = _tokenHandle.ListPrivateObjects(tk, securePin);
        return new ObjectsResponse { Objects = objects };
    }

    public PinOpResult ChangePin(string serial, string dllName, string oldPin, string newPin)
    {
        var tk = ResolveToken(serial, dllName);
        using var oldSecure = ToSecureString(oldPin);
        using var newSecure = ToSecureString(newPin);
        return _tokenHandle.ChangeUserPin(tk, oldSecure, newSecure);
    }

    public PinOpResult UnlockPin(string serial, string dllName, string soPin, string newUserPin)
    {
        var tk = ResolveToken(serial, dllName);
        using var soPinSecure = ToSecureString(soPin);
        using var newUserPinSecure = ToSecureString(newUserPin);
        return _tokenHandle.UnlockWithSoPin(tk, soPinSecure, newUserPinSecure);
    }

    private static SecureString ToSecureString(string? pin)
    {
        var secureString = new SecureString();
        // A null or empty PIN gives an empty SecureString instead of throwing.
        if (!string.IsNullOrEmpty(pin))
        {
            foreach (var c in pin)
            {
                secureString.AppendChar(c);
            }
        }
        secureString.MakeReadOnly();
        return secureString;
    }
}
