/*
 * Opens a server file for editing in a locally installed Word and reports progress back to the
 * browser. Edit downloads the file into the temp folder after checking that the name stays inside
 * it, opens the file in a visible Word instance and reports success. It then watches the temp
 * folder so that the first rename of a matching file is reported as a save. Each status goes out
 * either over the web socket channel or through the HTTP client, depending on the mode flag stored
 * by the most recent Edit call.
 */
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Informer.Core
{
    /// <summary>
    /// Payload of an edit request: the file name to use in the temp folder and the URL to download
    /// it from.
    /// </summary>
    public class EditFileMessage 
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class EditFileService
    {
        private readonly BpmClient _bpmClient;
        private readonly WebSocketChannel _webSocketChannel;
        /// <summary>
        /// Set on each Edit call and read later by the rename handler, so a late save notice
        /// follows the most recent call's mode.
        /// </summary>
        private bool _isNetFramework;
        private const string InformerEditFileVersionMessageHeader = "Informer_EditFileVersion";

        public EditFileService(WebSocketChannel webSocketChannel, BpmClient bpmClient)
        {
            _bpmClient = bpmClient;
            _webSocketChannel = webSocketChannel;
        }

        /// <summary>
        /// Reports WordNotInstalled when no Word COM class is registered. Otherwise it downloads
        /// the file, opens it with every optional Open argument left as Type.Missing, makes Word
        /// visible and reports SuccessRunning. An IOException, for example when the target file is
        /// in use, is reported as ErrorAlreadyOpen. Any other failure, including a rejected file
        /// name, is reported as Error.
        /// </summary>
        public void Edit(string name, string url, bool isNetFramework)
        {
            _isNetFramework = isNetFramework;
            if (Type.GetTypeFromProgID("Word.Application")==null)
            {
                SendMessageToBrowser(FileActionsStatus.WordNotInstalled);
                return;
            }

            try
            {
                var localFilePath = DownloadFile(url, name);

                var wordApplication = new ApplicationClass();
                var documents = wordApplication.Documents;
                object fileName = localFilePath;
                object confirmConversions = Type.Missing;
                object readOnly = Type.Missing;
                object addToRecentFiles = Type.Missing;
                object passwordDocument = Type.Missing;
                object passwordTemplate = Type.Missing;
                object revert = Type.Missing;
                object writePasswordDocument = Type.Missing;
                object writePasswordTemplate = Type.Missing;
                object format = Type.Missing;
                object encoding = Type.Missing;
                object visible = Type.Missing;
                object openAndRepair = Type.Missing;
                object documentDirection = Type.Missing;
                object noEncodingDialog = Type.Missing;
                object xmlTransform = Type.Missing;

                documents.Open(
                    ref fileName,
                    ref confirmConversions,
                    ref readOnly,
                    ref addToRecentFiles,
                    ref passwordDocument,
                    ref passwordTemplate,
                    ref revert,
                    ref writePasswordDocument,
                    ref writePasswordTemplate,
                    ref format,
                    ref encoding,
                    ref visible,
                    ref openAndRepair,
                    ref documentDirection,
                    ref noEncodingDialog,
                    ref xmlTransform);
                
                wordApplication.Visible = true;
                SendMessageToBrowser(FileActionsStatus.SuccessRunning);

                // The filter is the exact file name, so only renames involving that name in the
                // temp folder raise the event.
                var fileSystemWatcher = new FileSystemWatcher(Path.GetTempPath(), name) { EnableRaisingEvents = true };
                fileSystemWatcher.Renamed += FileSystemWatcherOnRenamed;
                fileSystemWatcher.EnableRaisingEvents = true;
            }
            catch (IOException)
            {
                SendMessageToBrowser(FileActionsStatus.ErrorAlreadyOpen);
            }
            catch (Exception)
            {
                SendMessageToBrowser(FileActionsStatus.Error);
            }
        }

        /// <summary>
        /// Reports FileSaved once and then unsubscribes, so later renames of the same file send
        /// nothing.
        /// </summary>
        private void FileSystemWatcherOnRenamed(object sender, RenamedEventArgs e)
        {
            SendMessageToBrowser(FileActionsStatus.FileSaved);
            ((FileSystemWatcher) sender).Renamed -= FileSystemWatcherOnRenamed;
        }

        /// <summary>
        /// The body is JSON with the integer value of the status. In the web socket mode the whole
        /// Message is serialized; otherwise only the body and sender header are sent as a Msg
        /// through the HTTP client.
        /// </summary>
        private void SendMessageToBrowser(FileActionsStatus status)
        {
            var message = new Message
            {
                Id = Guid.NewGuid().ToString(),
                Header = new MessageHeader{Sender = InformerEditFileVersionMessageHeader},
                Body = $"{{ \"Status\": {(int) status} }}"
            };
            if (_isNetFramework)
            {
                string text = JsonConvert.SerializeObject(message);
                _webSocketChannel.SendMessage(text);
            }
            else
            {
                var query = JsonConvert.SerializeObject(new Msg()
                {
                    body = message.Body,
                    header = message.Header.Sender
                });
                _bpmClient.SendWebSocketMessage(query);
            }
        }

        /// <summary>
        /// Rejects an empty name, or one that resolves to the temp folder itself or outside it,
        /// with ArgumentException before downloading. The returned path is the temp folder joined
        /// with the name as given.
        /// </summary>
        private string DownloadFile(string url, string filename)
        {
            var path = Path.GetTempPath();
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentException("Invalid file name.", nameof(filename));
            }
            var basePath = Path.GetFullPath(path);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, filename));
            if (fullPath.Length <= basePath.Length || !fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid file name.", nameof(filename));
            }
            _bpmClient.DownloadFile(url,filename, path);
            return Path.Combine(path, filename);
        }
    }
}
