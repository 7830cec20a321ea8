/*
 * Turns PIN text into a read-only SecureString and lends a SecureString's contents to a callback
 * as an ANSI byte array, which is zeroed along with the unmanaged copy once the callback returns
 * or throws.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace MiriVo.Pki.Security;

public static class SafePIN
{
    public static T WithSafeByteArray<T>(SecureString? securePin, Func<byte[]?, T> action)
    {
        // A null PIN reaches the callback as null without any conversion.
        if (securePin == null) return action(null);

        var bstr = IntPtr.Zero;
        byte[]? ansiBytes = null;

        try
        {
            // Convert SecureString to a null-terminated ANSI byte string
            bstr = Marshal.SecureStringToGlobalAllocAnsi(securePin);
            // One byte is copied per character, so the terminating null byte is left out of the
            // array.
            var length = securePin.Length;
            ansiBytes = new byte[length];

            for (var i = 0; i < length; i++)
                ansiBytes[i] = Marshal.ReadByte(bstr, i);

            return action(ansiBytes);
        }
        finally
        {
            // MANDATORY: Zero out the unmanaged memory immediately
            if (ansiBytes != null) CryptographicOperations.ZeroMemory(ansiBytes);
            if (bstr != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocAnsi(bstr);
        }
    }

    public static SecureString? ToSecureString(string? pin)
    {
        // Null or empty text gives null, so an empty PIN reaches WithSafeByteArray as null.
        if (string.IsNullOrEmpty(pin)) return null;

        var secure = new SecureString();
        foreach (var c in pin) secure.AppendChar(c);

        // Lock the SecureString so it cannot be modified later
        secure.MakeReadOnly();
        return secure;
    }
}
