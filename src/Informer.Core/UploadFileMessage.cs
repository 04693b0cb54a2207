/*
 * Internal upload description: file name, schema name and parent record id.
 */
using System;

namespace Informer.Core
{
    class UploadFileMessage
    {
        public string Name { get; set; }
        public string SchemaName { get; set; }
        public Guid ParentId { get; set; }
    }
}
