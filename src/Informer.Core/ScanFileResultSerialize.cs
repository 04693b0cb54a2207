/*
 * Extension methods that serialize both scan file info types to JSON with default Newtonsoft
 * settings.
 */
using Newtonsoft.Json;

namespace Informer.Core
{
    public static class Serialize
    {
        public static string ToJson(this ScanFileInfoRequest self) => JsonConvert.SerializeObject(self);
        public static string ToJson(this ScanFileInfoClass self) => JsonConvert.SerializeObject(self);
    }
}
