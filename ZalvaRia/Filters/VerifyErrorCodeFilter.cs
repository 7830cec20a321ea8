/*
 * Runs after the action but before the result is written. It passes ValidationV2Response and
 * RevocationCheckResponse payloads to VerifyErrorCatalog.Annotate, so any changes made there
 * appear in the serialized JSON.
 */
using ZalvaRia.Models;
using ZalvaRia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ZalvaRia.Filters
{
    /// <summary>
    /// Ensures verify-era responses never omit verifyState / verifyErrorCode (v1/v2 compat).
    /// </summary>
    public sealed class VerifyErrorCodeFilter : IResultFilter
    {
        public void OnResultExecuting(ResultExecutingContext context)
        {
            // Only an ObjectResult with a non-null value is inspected. JsonResult, NotFoundResult,
            // other result types and any other payload type go out unchanged.
            if (context.Result is not ObjectResult { Value: { } value })
                return;

            switch (value)
            {
                case ValidationV2Response v2:
                    VerifyErrorCatalog.Annotate(v2);
                    break;
                case RevocationCheckResponse rev:
                    VerifyErrorCatalog.Annotate(rev);
                    break;
            }
        }

        public void OnResultExecuted(ResultExecutedContext context)
        {
        }
    }
}
