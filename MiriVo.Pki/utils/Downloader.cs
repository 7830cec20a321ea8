/*
 * Downloads a URL to a file by running curl on Windows or wget on Linux, and obtains RFC 3161
 * timestamp tokens from a TSA over HTTP. The TSA client hashes the data with SHA-256, posts a
 * request with a random nonce that asks for the TSA certificate, and returns the encoded token
 * only when the status is granted or granted with modifications and the token answers the request.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;

namespace MiriVo.Pki.utils;

public class Downloader
{
    public static void DownloadFile(string url, string outputPath)
    {
        var fileName = "";
        string[] arguments;

        // Detect OS
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            fileName = "curl.exe";
            // -L follows redirects; arguments go through ArgumentList, so URLs and paths
            // containing spaces stay single arguments with no shell quoting.
            arguments = ["-L", url, "-o", outputPath];
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            fileName = "wget";
            arguments = [url, "-O", outputPath];
        }
        else
        {
            throw new PlatformNotSupportedException("OS Not supported.");
        }

        RunProcess(fileName, arguments);
    }

    private static void RunProcess(string fileName, IEnumerable<string> arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo);

        // Both streams are read asynchronously before waiting, so a full output pipe cannot stall
        // the child; standard output is discarded.
        _ = process!.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();

        // A non-zero exit code throws with the captured error text, so the caller does not go on
        // with a missing or partial file.
        if (process.ExitCode == 0)
            Console.WriteLine("Done!");
        else
            throw new Exception("Download error: " + error.Result);
    }
}

/// <summary>
/// Xin dấu thời gian RFC 3161 từ TSA — dùng cho chữ ký dài hạn (B-T/B-LT).
/// Gửi yêu cầu bằng HTTP POST và trả về TimeStampToken đã mã hoá.
/// </summary>
public static class TsaClient
{
    /// <summary>
    /// One shared client with a 10-second timeout; a timeout surfaces as the wrapped "not
    /// responding" exception.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static byte[] GetTimestampToken(
        byte[] dataToHash,
        string tsaUrl,
        string? user, string? pass)
    {
        if (string.IsNullOrWhiteSpace(tsaUrl))
            throw new ArgumentException("TSA URL không được để trống.");

        var hash = SHA256.HashData(dataToHash);
        var query = BuildTsQuery(hash);

        using var req = new HttpRequestMessage(HttpMethod.Post, tsaUrl) { Content = new ByteArrayContent(query.GetEncoded()) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");

        // Basic authentication is added only when a user name is given; a null password becomes
        // empty text after the colon.
        if (!string.IsNullOrEmpty(user))
        {
            var authBytes = System.Text.Encoding.ASCII.GetBytes($"{user}:{pass}");
            req.Headers.Authorization =
                new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
        }

        HttpResponseMessage resp;
        try
        {
            resp = _http.Send(req);
        }
        catch (Exception ex)
        {
            throw new Exception("TSA server không phản hồi: " + tsaUrl + " — " + ex.Message);
        }

        if (!resp.IsSuccessStatusCode)
            throw new Exception($"TSA trả về HTTP {(int)resp.StatusCode}: {tsaUrl}");

        var content = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();

        var tsr = new TimeStampResponse(content);
        var status = tsr.Status;
        // status 0 = granted, 1 = grantedWithMods — cả hai đều OK
        if (status != 0 && status != 1)
            throw new Exception(
                $"TSA từ chối yêu cầu, status={status}: {tsr.GetStatusString()}");

        var tst = tsr.TimeStampToken;
        if (tst is null)
            throw new Exception("TSA response không chứa TimeStampToken.");
        // The token must answer this request: same imprint, hash algorithm and nonce.
        try
        {
            tsr.Validate(query);
        }
        catch (TspValidationException ex)
        {
            throw new Exception("TSA response không khớp với yêu cầu: " + ex.Message);
        }
        return tst.GetEncoded();
    }

    private static TimeStampRequest BuildTsQuery(byte[] sha256Hash)
    {
        var nonceValue = new byte[8];
        RandomNumberGenerator.Fill(nonceValue);
        // Sign 1 makes the 8 random bytes a non-negative 64-bit nonce.
        var nonce = new BigInteger(1, nonceValue);

        var generator = new TimeStampRequestGenerator();
        // Asks the TSA to include its signing certificate in the token.
        generator.SetCertReq(true);
        return generator.Generate(TspAlgorithms.Sha256, sha256Hash, nonce);
    }
}
