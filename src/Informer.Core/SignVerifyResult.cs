/*
 * Pairs a verification result with the file id and signature data, both kept as strings.
 */
using System.Security.Cryptography.X509Certificates;

namespace Informer.Core
{
    public class SignVerifyResult
    {
        public VerificationResult verifyResult { get; set; }
        public string fileId { get; set; }
        public string signatureData { get; set; }
    }
}
