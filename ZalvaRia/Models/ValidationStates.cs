/*
 * String values for a validation conclusion's State. These controllers use MalformedFile for empty
 * uploads and ValidationError for oversize, timeout and unexpected failures.
 */
namespace ZalvaRia.Models;

public static class ValidationStates
{
    public const string Pass = "PASS";
    public const string Fail = "FAIL";
    public const string Indeterminate = "INDETERMINATE";
    public const string NoSignature = "NO_SIGNATURE";
    public const string UnsupportedFormat = "UNSUPPORTED_FORMAT";
    public const string MalformedFile = "MALFORMED_FILE";
    public const string ValidationError = "VALIDATION_ERROR";
}
