/*
 * Compares the X-Internal-Api-Key header with the key held in the environment. When they differ,
 * it short-circuits the pipeline with a 401 JSON body of error "unauthorized", and the action
 * never runs. The key is read on every request, so a changed variable is seen on the next call.
 * When the key is absent, DeploymentSecurity.IsServerMode alone decides between passing and
 * rejecting.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ZalvaRia.Filters
{
    /// <summary>
    /// Resource filter that rejects requests missing a matching X-Internal-Api-Key header
    /// with HTTP 401. AC-13.1, AC-13.2.
    /// The key is read from the MIRIVO_INTERNAL_API_KEY env var.
    ///
    /// When no key is configured, requests pass in desktop mode and are rejected in server mode.
    /// </summary>
    public sealed class InternalApiKeyFilter : IResourceFilter
    {
        private const string EnvVarName = "MIRIVO_INTERNAL_API_KEY";
        private const string HeaderName = "X-Internal-Api-Key";

        public void OnResourceExecuting(ResourceExecutingContext context)
        {
            var requiredKey = Environment.GetEnvironmentVariable(EnvVarName);

            // An empty value counts the same as an unset variable.
            if (string.IsNullOrEmpty(requiredKey))
            {
                if (DeploymentSecurity.IsServerMode())
                {
                    context.Result = new JsonResult(new { error = "unauthorized" })
                    {
                        StatusCode = StatusCodes.Status401Unauthorized,
                    };
                }
                return;
            }

            // A missing header becomes an empty string. A header sent more than once is joined
            // with commas, which then fails the comparison.
            var provided = context.HttpContext.Request.Headers[HeaderName].ToString();

            if (string.IsNullOrEmpty(provided) || !KeysEqual(provided, requiredKey))
            {
                context.Result = new JsonResult(new { error = "unauthorized" })
                {
                    StatusCode = StatusCodes.Status401Unauthorized,
                };
            }
        }

        /// <summary>
        /// Both sides are first hashed to 32-byte SHA-256 digests. FixedTimeEquals therefore always
        /// compares equal lengths, and its running time does not depend on the provided key's
        /// length or on how many leading characters match.
        /// </summary>
        private static bool KeysEqual(string provided, string required)
        {
            return CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(Encoding.UTF8.GetBytes(provided)),
                SHA256.HashData(Encoding.UTF8.GetBytes(required)));
        }

        public void OnResourceExecuted(ResourceExecutedContext context)
        {
            // No post-processing needed for authentication
        }
    }
}
