/*
 * Builds a PDF in memory with iTextSharp and returns its bytes, placing one image per Letter-sized
 * page. Each image is scaled to fit the page and drawn with a black border. The input streams are
 * read here but never disposed, so the caller keeps ownership of them.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.IO;

namespace Informer.Core.Utils
{
    public static class PdfConverter
    {
        public static byte[] Convert(IEnumerable<Stream> images)
        {
            using (var mem = new MemoryStream())
            {
                var doc = new Document(PageSize.Letter);
                using (var pdfWriter = PdfWriter.GetInstance(doc, mem))
                {
                    doc.Open();

                    foreach (var stream in images)
                    {
                        var img = iTextSharp.text.Image.GetInstance(stream);

                        // To place the image as to fit in the available width of the page
                        if (img.Height > img.Width)
                        {
                            // Portrait images are scaled so that their height becomes 700 points.
                            // For example, an image 1400 high gives 700/1400 = 0.5, which is
                            // passed as 50 percent.
                            var percentage = 700f / img.Height;
                            img.ScalePercent(percentage * 100f);
                        }
                        else
                        {
                            // Landscape and square images are scaled to 540 points wide. For
                            // example, an image 1080 wide gives 0.5, or 50 percent.
                            var percentage = 540f / img.Width;
                            img.ScalePercent(percentage * 100f);
                        }

                        // The value 15 combines the top, bottom, left and right border flags, so a
                        // box is drawn on all four sides.
                        img.Border = 15;
                        img.BorderColor = BaseColor.Black;
                        img.BorderWidth = 3f;

                        doc.Add(img);
                        // Starting a new page after every image keeps each page to one image.
                        doc.NewPage();
                    }
                    // Closing the document inside the writer's using block writes the finished PDF
                    // into mem, so the later ToArray call returns the complete file.
                    doc.Close();
                }
                return mem.ToArray();
            }
        }
    }
}
