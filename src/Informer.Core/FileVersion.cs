/*
 * Immutable pair of a file URL and a version number, both set once by the constructor.
 */
using Newtonsoft.Json;

namespace Informer.Core
{
    public class FileVersion
    {
        public FileVersion(string url, string number)
        {
            Url = url;
            Number = number;
        }

        public string Url { get; }
        public string Number { get; }
    }
}
