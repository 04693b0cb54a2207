/*
 * Signing request: the file id, the download URL and the certificate thumbprint.
 */
using System;

namespace Informer.Core
{
    public class SignFileMessage
    {
        public Guid FileId { get; set; }
        public string Url { get; set; }
        public string Thumbprint { get; set; }
    }
}
