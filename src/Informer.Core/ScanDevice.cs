/*
 * One scanner source: its TWAIN index and its product name.
 */
namespace Informer.Core
{
    public class ScanDevice
    {
        public int Index { get; set; }
        public string Name { get; set; }
    }
}
