using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;

namespace Informer.Core
{
    public class VerificationResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Newtonsoft skips this property. CertificateData below writes only its raw bytes under
        /// the same JSON name, and null when unset.
        /// </summary>
        [JsonIgnore]
        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        /// Сертификат в JSON так же, как в .NET Framework ({"RawData": ...}): в Mono сертификат не сериализуется
        /// </summary>
        [JsonProperty(nameof(Certificate))]
        private object CertificateData => Certificate == null ? null : new { Certificate.RawData };
    }
}
