/*
 * Plain data holder pairing a URL and a number for each of two versions.
 */
namespace Informer.Core
{
    public class CompareMessage
    {
        public string Version1Url { get; set; }
        public string Version1Number { get; set; }
        public string Version2Url { get; set; }
        public string Version2Number { get; set; }
    }
}
