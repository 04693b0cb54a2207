/*
 * Converts scanned images to and from streams. One method JPEG-encodes a ScanImage into a rewound
 * memory stream for uploading. The other turns a completion message's image into a BitmapImage
 * with a new random id.
 */
using Informer.Core.Messages;
using System.IO;
using System.Windows.Media.Imaging;

namespace Informer.Core
{
    public static class ScanUtility
    {
        public static MemoryStream GetImageStream(ScanImage item)
        {
            var encoder = new JpegBitmapEncoder();
            encoder.QualityLevel = 90;
            encoder.Frames.Add(BitmapFrame.Create(item.Image));

            var scanImageStream = new MemoryStream();

            encoder.Save(scanImageStream);
            // Rewinds so readers such as the upload start at the first byte. The caller owns the
            // returned stream.
            scanImageStream.Position = 0;

            return scanImageStream;
        }

        public static ScanImage GetScanImage(ScanCompletedMessage message)
        {
            var liveImage = new BitmapImage();
            liveImage.BeginInit();

            MemoryStream memory = new MemoryStream();
            // Saves the image in its own raw format, then rewinds so the BitmapImage reads it from
            // the start between BeginInit and EndInit.
            message.Image.Save(memory, message.Image.RawFormat);
            memory.Seek(0, SeekOrigin.Begin);
            liveImage.StreamSource = memory;

            liveImage.EndInit();

            return new ScanImage() { Image = liveImage, Id = System.Guid.NewGuid() };
        }
    }
}
