/*
 * A scanned page as a WPF bitmap with its own id.
 */
using System;
using System.Windows.Media.Imaging;

namespace Informer.Core
{
    public class ScanImage
    {
        public BitmapImage Image { get; set; }
        public Guid Id { get; set; }
    }
}
