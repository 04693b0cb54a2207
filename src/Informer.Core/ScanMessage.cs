/*
 * Scan request naming the target document and whether uploads use the document schema or the
 * temporary one.
 */
using System;

namespace Informer.Core
{
    public class ScanMessage
    {
        public Guid DocumentId { get; set; }
        public bool IsDirect { get; set; }
    }
}
