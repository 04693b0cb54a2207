// Stand-in for Saraff.Twain, which is not served and needs a TWAIN scanner: a scanner with one source whose feeder
// is the folder named by TWAIN_STANDIN_FEEDER; each image file there, sorted by name, is a page (one blank page where none is set).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Saraff.Twain
{
    public class Twain32 : IDisposable
    {
        private readonly List<Image> _images = new List<Image>();

        public event EventHandler AcquireCompleted;

        public event EventHandler<AcquireErrorEventArgs> AcquireError;

        public bool ShowUI { get; set; }

        public bool IsTwain2Enable { get; set; }

        public int SourceIndex { get; set; }

        public int SourcesCount => 1;

        public int ImageCount => _images.Count;

        public void OpenDSM()
        {
        }

        public string GetSourceProductName(int index) => "TWAIN stand-in feeder";

        public Image GetImage(int index) => _images[index];

        public void CloseDataSource()
        {
        }

        public void Acquire()
        {
            Clear();
            var feeder = Environment.GetEnvironmentVariable("TWAIN_STANDIN_FEEDER");
            try
            {
                if (string.IsNullOrEmpty(feeder))
                {
                    _images.Add(new Bitmap(850, 1100));
                }
                else
                {
                    foreach (var file in Directory.GetFiles(feeder).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        _images.Add(Image.FromFile(file));
                    }
                }
            }
            catch (Exception)
            {
                AcquireError?.Invoke(this, new AcquireErrorEventArgs());
                return;
            }
            AcquireCompleted?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose() => Clear();

        private void Clear()
        {
            _images.ForEach(i => i.Dispose());
            _images.Clear();
        }

        public class AcquireErrorEventArgs : EventArgs
        {
        }
    }
}
