/*
 * Lists the files uploaded for one document, each with its generated id and name. They serialize
 * with keys such as documentId, files, fileId and fileName.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Informer.Core
{
    public class ScanFileInfoClass
    {
        [JsonProperty("documentId")]
        public Guid DocumentId { get; set; }

        [JsonProperty("files")]
        public List<ScanFileInfo> Files { get; set; }
        /// <summary>
        /// Starts with an empty list so uploads can add entries without a null check.
        /// </summary>
        public ScanFileInfoClass()
        {
            Files = new List<ScanFileInfo>();
        }
        public static ScanFileInfoClass FromJson(string json) => JsonConvert.DeserializeObject<ScanFileInfoClass>(json);
    }
    public class ScanFileInfo
    {
        [JsonProperty("fileId")]
        public Guid Id { get; set; }

        [JsonProperty("fileName")]
        public string Name { get; set; }
    }
}
