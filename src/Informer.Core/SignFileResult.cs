/*
 * Error report body with a result code, a success flag and message text.
 */
namespace Informer.Core
{
    public class SignFileResult
    {
        public SignFileResultCode Code { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
