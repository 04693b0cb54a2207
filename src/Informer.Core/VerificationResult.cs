using System.Security.Cryptography.X509Certificates;

namespace Informer.Core
{
    public class VerificationResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public X509Certificate2 Certificate { get; set; }
    }
}
