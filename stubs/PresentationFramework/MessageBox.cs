// Stand-in for WPF's PresentationFramework.dll, which Mono lacks: System.Windows.MessageBox writes the box to standard output.
// Informer.Core compiles against the real reference assembly; this one is copied beside the program and the tests to run them.

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0
    }

    public enum MessageBoxImage
    {
        None = 0,
        Error = 16
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            Console.WriteLine($"MessageBox [{caption}] {messageBoxText}");
            return defaultResult;
        }
    }
}
