/*
 * Pairs a response result code with downloaded bytes; it has no logic.
 */
namespace Informer.Core
{
    public class DownloadFileResult
    {
        public ResponseResultCode Code { get; set; }
        public byte[] Content { get; set; }
    }
}
