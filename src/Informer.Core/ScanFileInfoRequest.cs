/*
 * Wraps a JSON string under the fileInfo key; FromJson rebuilds the wrapper from JSON text.
 */
using Newtonsoft.Json;

namespace Informer.Core
{
    public class ScanFileInfoRequest
    {
        [JsonProperty("fileInfo")]
        public string Internal { get; set; }

        public static ScanFileInfoRequest FromJson(string json) => JsonConvert.DeserializeObject<ScanFileInfoRequest>(json);
    }


}
