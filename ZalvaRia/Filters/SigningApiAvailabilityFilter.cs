/*
 * Short-circuits requests to the actions it covers with a 404 so they appear absent. The
 * exceptions are an action route value of exactly "healCheck", or MIRIVO_ENABLE_SIGNING_API set to
 * "true" in any letter case.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ZalvaRia.Filters
{
    /// <summary>
    /// Gates HSM/signing endpoints behind MIRIVO_ENABLE_SIGNING_API=true so deployments that only
    /// need stateless verify + revocation-check do not expose the signing surface. The healCheck
    /// action is exempted; everything else returns 404 while the flag is off.
    /// </summary>
    public sealed class SigningApiAvailabilityFilter : IResourceFilter
    {
        private const string EnvVarName = "MIRIVO_ENABLE_SIGNING_API";
        private const string ExemptActionName = "healCheck";

        public void OnResourceExecuting(ResourceExecutingContext context)
        {
            // The action name match is case-sensitive, so "HealCheck" is not exempt.
            if (context.ActionDescriptor.RouteValues.TryGetValue("action", out var action)
                && string.Equals(action, ExemptActionName, StringComparison.Ordinal))
            {
                return;
            }

            // The flag is read per request. Values such as "1" or "yes" count as off.
            var flag = Environment.GetEnvironmentVariable(EnvVarName);
            if (string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            context.Result = new NotFoundResult();
        }

        public void OnResourceExecuted(ResourceExecutedContext context)
        {
        }
    }
}
