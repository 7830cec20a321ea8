/*
 * Logs one line as each request enters the pipeline and one as it leaves: method, path, client IP,
 * content type and length going in, and status code plus elapsed milliseconds coming out. Request
 * and response bodies are never read. The stopwatch starts before the downstream call, so the
 * timing covers every later middleware, filter and action.
 */
using System.Diagnostics;

namespace ZalvaRia.Middleware
{
    /// <summary>
    /// Logs method/path/origin + response status/timing only. NEVER logs request or response bodies —
    /// verify/sign carry base64 PDF payloads (potentially PHI). AC-13.5.
    /// </summary>
    public class RequestResponseLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<RequestResponseLoggingMiddleware> _logger;

        public RequestResponseLoggingMiddleware(RequestDelegate next, ILogger<RequestResponseLoggingMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // RemoteIpAddress can be null, in which case a dash is logged in its place.
            var remote = context.Connection.RemoteIpAddress?.ToString() ?? "-";
            var sw = Stopwatch.StartNew();

            _logger.LogInformation(
                "→ REQ  {Method} {Path} | IP: {IP} | ContentType: {ContentType} | ContentLength: {ContentLength} | Body: [NOT_LOGGED]",
                context.Request.Method,
                context.Request.Path,
                remote,
                context.Request.ContentType,
                context.Request.ContentLength);

            try
            {
                await _next(context);
                sw.Stop();

                _logger.LogInformation(
                    "← RESP {StatusCode} | {ElapsedMs}ms | Body: [NOT_LOGGED]",
                    context.Response.StatusCode,
                    sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message or stack trace. The
                // rethrow leaves the exception for outer handlers. The status logged is whatever
                // the response held when the throw happened.
                sw.Stop();
                _logger.LogError(
                    "← ERR  {StatusCode} | {ElapsedMs}ms | {ExceptionType}",
                    context.Response.StatusCode,
                    sw.ElapsedMilliseconds,
                    ex.GetType().Name);
                throw;
            }
        }
    }
}
