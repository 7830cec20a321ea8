/*
 * Carries the outcome of a PIN operation as a success flag plus a message; Ok and Fail set the
 * flag for the caller.
 */
namespace MiriVo.Pki
{
    public class PinOpResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        public static PinOpResult Ok(string message)
        {
            return new PinOpResult { Success = true, Message = message };
        }

        public static PinOpResult Fail(string message)
        {
            return new PinOpResult { Success = false, Message = message };
        }
    }
}
