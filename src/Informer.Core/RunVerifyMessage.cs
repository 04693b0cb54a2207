/*
 * Verification request: a schema id, a file id and base64 signature text read by VerifySign.
 */
namespace Informer.Core
{
    public class RunVerifyMessage
    {
        public string EntitySchemaUId { get; set; }
        public string FileId { get; set; }
        public string DataString { get; set; }
    }
}
