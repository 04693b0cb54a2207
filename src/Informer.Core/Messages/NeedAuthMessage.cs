/*
 * Defines three messages published to subscribers. The first is the websocket connection state,
 * which WebSocketChannel publishes on open and on close. The second is a data-free authentication
 * request. The third is a finished scan carrying its image and ScanDevice.
 */
namespace Informer.Core.Messages
{
    public class WebSocketConnectionStateMessage
    {
        public bool Connected { get; }

        public WebSocketConnectionStateMessage(bool connected) => Connected = connected;       
    }

    public class NeedAuthMessage
    {

    }

    public class ScanCompletedMessage
    {
        public System.Drawing.Image Image { get; }
        public ScanDevice CurrentScanner { get; }

        public ScanCompletedMessage(System.Drawing.Image image, ScanDevice currentScanner)
        {
            Image = image;
            CurrentScanner = currentScanner;
        }
    }
}
