// Stand-in for Microsoft.Office.Interop.Word, which is not served, and for Word itself, which runs only on Windows:
// the members that EditFileService and CompareVersionsService call; it writes what Word would do to standard output.
using System;

namespace Microsoft.Office.Interop.Word
{
    public class Document
    {
        public Document(string fullName) => FullName = fullName;

        public string FullName { get; }
    }

    public class Documents
    {
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            Console.WriteLine($"Word: open {FileName}");
            return new Document(FileName.ToString());
        }
    }

    public class ApplicationClass
    {
        private bool _visible;

        public Documents Documents { get; } = new Documents();

        public bool Visible
        {
            get => _visible;
            set
            {
                _visible = value;
                Console.WriteLine($"Word: visible {value}");
            }
        }

        public Document CompareDocuments(Document OriginalDocument, Document RevisedDocument)
        {
            Console.WriteLine($"Word: compare {OriginalDocument.FullName} with {RevisedDocument.FullName}");
            return new Document("Comparison");
        }
    }
}
